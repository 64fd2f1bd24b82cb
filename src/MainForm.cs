/*
 * Shows a window that moves the top-level items of a chosen source folder into category folders
 * and can move them back. The disclaimer must be accepted during construction, before any controls
 * are built. A run goes through GetFilesToOrganize, which picks items from the ticked checkboxes,
 * then OrganizeFiles, which moves each item to the folder chosen by GetDestinationPath and gives
 * it a free name through GetUniqueFilePath, and then ShowResults, which reports the outcome. Each
 * successful move is logged in movedFiles as a destination-to-original pair, and BtnUndo_Click
 * replays that log backwards and then clears it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Orderly
{
    public class MainForm : Form
    {
        private CheckBox chkDocuments, chkImages, chkVideos, chkAudio, chkCompressed, chkOthers, chkFolders;
        private CheckBox chkSelectAll;
        private Button btnSelectFolder, btnOrganize, btnUndo;
        private TextBox txtSelectedFolder;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusLabel;
        private LinkLabel lnkCredits;
        private Button btnDestinationFolder;
        private TextBox txtDestinationFolder;
        /// <summary>
        /// Stays null until the user picks a destination. While it is null or empty,
        /// GetDestinationPath puts compressed files, unknown files and folders under the source
        /// folder and known categories in the user's standard folders, and GetFilesToOrganize
        /// leaves the tool's own output folders in place.
        /// </summary>
        private string customDestinationPath = null;

        // Aggiunta di campi privati per le estensioni
        private readonly string[] documentsExtensions = { ".doc", ".docx", ".dot", ".dotx", ".odt", ".ott", ".rtf", ".pdf", ".txt", ".wps", ".xls", ".xlsx", ".ods", ".ots", ".csv" };
        /// <summary>
        /// Lookups use exact matches, so every entry must be lowercase and start with a dot, the
        /// same form that Extension.ToLowerInvariant() produces.
        /// </summary>
        private readonly string[] imageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".tif", ".svg", ".webp", ".ico", ".heic", ".heif", ".raw", ".nef", ".cr2", ".orf", ".sr2" };
        private readonly string[] videoExtensions = { ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".mpeg", ".mpg", ".m4v", ".3gp", ".3g2", ".ts", ".vob" };
        private readonly string[] audioExtensions = { ".mp3", ".wav", ".aac", ".flac", ".ogg", ".wma", ".m4a", ".alac", ".aiff", ".opus", ".amr" };
        private readonly string[] compressedExtensions = { ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".iso", ".z", ".tgz", ".tbz", ".txz", ".lzma", ".cab", ".arj", ".jar", ".apk" };

        // Aggiunta di campi privati per i percorsi
        private readonly string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        /// <summary>
        /// Resolved once when the form is created; GetDestinationPath uses them as targets for
        /// known categories only when no custom destination is set.
        /// </summary>
        private readonly string picturesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        private readonly string videosPath = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        private readonly string musicPath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        private readonly string downloadPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "\\Downloads";

        /// <summary>
        /// Keys are the paths where items ended up and values are their original full paths. The
        /// map grows across organize runs until an undo clears it; an entry is written only after
        /// its move has succeeded.
        /// </summary>
        private Dictionary<string, string> movedFiles = new Dictionary<string, string>();

        /// <summary>
        /// ShowDisclaimer runs before InitializeUI, so if the user declines, the process ends
        /// before any main-window controls are created.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            ShowDisclaimer();
            InitializeUI();
        }

        private void ShowDisclaimer()
        {
            using (DisclaimerForm disclaimerForm = new DisclaimerForm())
            {
                // Any result other than OK, including closing the dialog from the title bar,
                // counts as refusal.
                if (disclaimerForm.ShowDialog() != DialogResult.OK)
                {
                    // L'utente non ha accettato il disclaimer, chiudi l'app
                    Application.Exit();
                    // Environment.Exit ends the process immediately, so the constructor never goes
                    // on to InitializeUI and the main window is never shown.
                    Environment.Exit(0);
                }
            }
        }

        private void InitializeUI()
        {
            // Configurazione del form principale
            this.Text = "Orderly";
            // InitializeUI runs after InitializeComponent, so this outer size replaces the
            // ClientSize set there.
            this.Size = new Size(600, 500);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;

            // Pulsante per selezionare la cartella da organizzare
            btnSelectFolder = new Button
            {
                Text = "Origine",
                Location = new Point(12, 12),
                Size = new Size(120, 30)
            };
            btnSelectFolder.Click += BtnSelectFolder_Click;

            // TextBox per visualizzare il percorso selezionato
            txtSelectedFolder = new TextBox
            {
                Location = new Point(138, 16),
                Size = new Size(434, 23),
                ReadOnly = true
            };

            // Nuovo pulsante per selezionare la cartella di destinazione
            btnDestinationFolder = new Button
            {
                Text = "Destinazione",
                Location = new Point(12, 48),
                Size = new Size(120, 30)
            };
            btnDestinationFolder.Click += BtnDestinationFolder_Click;

            // TextBox per visualizzare la cartella di destinazione
            txtDestinationFolder = new TextBox
            {
                Location = new Point(138, 52),
                Size = new Size(434, 23),
                ReadOnly = true
            };

            // Gruppo di checkbox per le categorie
            GroupBox grpCategories = new GroupBox
            {
                Text = "Categorie di file da organizzare",
                Location = new Point(12, 91),
                Size = new Size(560, 200)
            };

            // Coordinates are relative to the group box. The left column holds the five
            // extension-based categories, and the right column holds the catch-all and folder
            // options.
            chkDocuments = CreateCheckBox("Documenti", 20, 30);
            chkImages = CreateCheckBox("Immagini", 20, 60);
            chkVideos = CreateCheckBox("Video", 20, 90);
            chkAudio = CreateCheckBox("Audio", 20, 120);
            chkCompressed = CreateCheckBox("File compressi", 20, 150);
            chkOthers = CreateCheckBox("Altri file", 280, 30);
            chkFolders = CreateCheckBox("Cartelle", 280, 60);

            // This box sits in the same group but is not a category: AnyCategorySelected ignores
            // it, and ticking or unticking it overwrites all seven category boxes.
            chkSelectAll = CreateCheckBox("Seleziona/Deseleziona tutto", 280, 150);
            chkSelectAll.CheckedChanged += ChkSelectAll_CheckedChanged;

            grpCategories.Controls.AddRange(new Control[] {
                chkDocuments, chkImages, chkVideos, chkAudio, chkCompressed,
                chkOthers, chkFolders, chkSelectAll
            });

            // Pulsante organizza
            btnOrganize = new Button
            {
                Text = "Riordina",
                Location = new Point(12, 320),
                Size = new Size(120, 30)
            };
            btnOrganize.Click += BtnOrganize_Click;

            // Pulsante annulla
            btnUndo = new Button
            {
                Text = "Annulla",
                Location = new Point(138, 320),
                Size = new Size(120, 30),
                Enabled = false
            };
            btnUndo.Click += BtnUndo_Click;

            // Barra di stato
            statusStrip = new StatusStrip();
            statusLabel = new ToolStripStatusLabel("Pronto");
            statusStrip.Items.Add(statusLabel);

            // Link ai crediti
            lnkCredits = new LinkLabel
            {
                Text = "Software a cura di Studio Esempio www.studioesempio.example",
                Location = new Point(12, 410),
                Size = new Size(560, 20),
                TextAlign = ContentAlignment.MiddleCenter
            };
            // Opens the page in the default browser.
            lnkCredits.Click += LnkCredits_Click;

            // Aggiunta di tutti i controlli al form
            this.Controls.AddRange(new Control[] {
                btnSelectFolder, txtSelectedFolder,
                btnDestinationFolder, txtDestinationFolder,
                grpCategories,
                btnOrganize, btnUndo,
                lnkCredits
            });
            // Added on its own; a StatusStrip docks to the bottom of the form by default.
            this.Controls.Add(statusStrip);
        }

        private CheckBox CreateCheckBox(string text, int x, int y)
        {
            return new CheckBox
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(200, 24)
            };
        }

        private void BtnSelectFolder_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog folderDialog = new FolderBrowserDialog())
            {
                if (folderDialog.ShowDialog() == DialogResult.OK)
                {
                    // The source folder is held only in this textbox's Text, which
                    // BtnOrganize_Click and GetFilesToOrganize read back.
                    txtSelectedFolder.Text = folderDialog.SelectedPath;
                    statusLabel.Text = $"Cartella selezionata: {folderDialog.SelectedPath}";
                }
            }
        }

        // Nuovo metodo per selezionare la cartella di destinazione
        private void BtnDestinationFolder_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog folderDialog = new FolderBrowserDialog())
            {
                if (folderDialog.ShowDialog() == DialogResult.OK)
                {
                    txtDestinationFolder.Text = folderDialog.SelectedPath;
                    // Kept both in the textbox for display and in the field that the logic checks.
                    // Nothing in this form resets the field to null, so every later run uses
                    // custom-destination mode.
                    customDestinationPath = folderDialog.SelectedPath;
                    statusLabel.Text = $"Cartella di destinazione selezionata: {folderDialog.SelectedPath}";
                }
            }
        }

        private void ChkSelectAll_CheckedChanged(object sender, EventArgs e)
        {
            // Setting each box raises its own CheckedChanged, but only chkSelectAll has a handler,
            // so there is no recursion.
            bool isChecked = chkSelectAll.Checked;
            chkDocuments.Checked = chkImages.Checked = chkVideos.Checked =
            chkAudio.Checked = chkCompressed.Checked = chkOthers.Checked =
            chkFolders.Checked = isChecked;
        }

        private void LnkCredits_Click(object sender, EventArgs e)
        {
            const string url = "https://www.studioesempio.example";
            try
            {
                // UseShellExecute true lets the operating system open the URL with the default
                // handler instead of treating it as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            // Mono on Linux finds xdg-open but never starts it for a URL, so it is called directly.
            catch (Win32Exception) when (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // The exception filter means this fallback runs only on Unix; on any other
                // platform the Win32Exception propagates out of the handler.
                Process.Start(new ProcessStartInfo("xdg-open", url) { UseShellExecute = false });
            }
        }

        /// <summary>
        /// Checks run in order: source folder first, then at least one category. After that the
        /// work runs synchronously on the UI thread.
        /// </summary>
        private void BtnOrganize_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(txtSelectedFolder.Text))
            {
                MessageBox.Show("Seleziona prima una cartella da organizzare.", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!AnyCategorySelected())
            {
                MessageBox.Show("Seleziona almeno una categoria di file da organizzare.", "Attenzione", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                statusLabel.Text = "Organizzazione file in corso...";
                btnOrganize.Enabled = false;
                btnSelectFolder.Enabled = false;
                // Lets the status text and the disabled buttons repaint before the blocking file
                // work starts.
                Application.DoEvents();

                List<FileInfo> filesToOrganize = GetFilesToOrganize();

                if (filesToOrganize.Count == 0)
                {
                    MessageBox.Show("Nessun file da organizzare trovato nella cartella selezionata.", "Informazione", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Returning inside the try still runs the finally block, so both buttons are
                    // enabled again.
                    return;
                }

                Dictionary<string, string> results = OrganizeFiles(filesToOrganize);
                ShowResults(results);

                // Counts moves from earlier runs too, so undo stays available even if this run
                // moved nothing.
                btnUndo.Enabled = movedFiles.Count > 0;
                statusLabel.Text = "Organizzazione completata";
            }
            catch (Exception ex)
            {
                // Per-item failures are caught inside OrganizeFiles. This catch handles the errors
                // around them, such as listing a source folder that no longer exists or cannot be
                // read.
                MessageBox.Show($"Si è verificato un errore durante l'organizzazione dei file:\n{ex.Message}", "Errore", MessageBoxButtons.OK, MessageBoxIcon.Error);
                statusLabel.Text = "Errore durante l'organizzazione";
            }
            finally
            {
                btnOrganize.Enabled = true;
                btnSelectFolder.Enabled = true;
            }
        }

        private bool AnyCategorySelected()
        {
            return chkDocuments.Checked || chkImages.Checked || chkVideos.Checked ||
                   chkAudio.Checked || chkCompressed.Checked || chkOthers.Checked || chkFolders.Checked;
        }

        /// <summary>
        /// Lists only the top level of the source folder, with no recursion. Files are matched
        /// against the ticked categories by lowercase extension; subfolders are added when
        /// "Cartelle" is ticked, except the tool's own output folders when there is no custom
        /// destination.
        /// </summary>
        private List<FileInfo> GetFilesToOrganize()
        {
            // Otteniamo tutti i file
            var dirInfo = new DirectoryInfo(txtSelectedFolder.Text);
            // GetFiles returns only files directly in the folder; subfolders are handled
            // separately below and only when "Cartelle" is ticked.
            var allFiles = dirInfo.GetFiles().ToList();

            // Filtriamo per estensione
            var filesToOrganize = new List<FileInfo>();

            foreach (var file in allFiles)
            {
                // Leaves the running program's own executable in place if it sits in the source
                // folder.
                if (file.FullName.Equals(System.Windows.Forms.Application.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Extension includes the leading dot and is empty when there is none. For example,
                // "Report.PDF" becomes ".pdf" and matches documents, while a file with no
                // extension matches only the "Altri file" rule.
                string ext = file.Extension.ToLowerInvariant();
                bool isTargeted =
                    (chkDocuments.Checked && documentsExtensions.Contains(ext)) ||
                    (chkImages.Checked && imageExtensions.Contains(ext)) ||
                    (chkVideos.Checked && videoExtensions.Contains(ext)) ||
                    (chkAudio.Checked && audioExtensions.Contains(ext)) ||
                    (chkCompressed.Checked && compressedExtensions.Contains(ext)) ||
                    (chkOthers.Checked && !IsKnownExtension(ext));

                if (isTargeted)
                {
                    filesToOrganize.Add(file);
                }
            }
            
            // Aggiungiamo le cartelle se il checkbox "Cartelle" è selezionato
            if (chkFolders.Checked)
            {
                // Each directory is wrapped in a FileInfo so that files and folders share one
                // list; OrganizeFiles and GetDestinationPath tell them apart by the Directory
                // attribute.
                foreach (var dir in dirInfo.GetDirectories())
                {
                    // Without a custom destination, the tool's own output folders sit in the source
                    // folder; they are left in place so that a later run does not move them again.
                    if (string.IsNullOrEmpty(customDestinationPath) && new[] { "Cartelle varie", "File compressi", "Altri file" }.Contains(dir.Name, StringComparer.OrdinalIgnoreCase))
                        continue;

                    // For a directory, FileInfo.Attributes includes Directory, and Extension is
                    // whatever follows the last dot in the folder name.
                    filesToOrganize.Add(new FileInfo(dir.FullName));
                }
            }

            return filesToOrganize;
        }

        /// <summary>
        /// Decides what counts as "other" in both the selection step and the destination step, so
        /// the two stay consistent.
        /// </summary>
        private bool IsKnownExtension(string ext)
        {
            return documentsExtensions.Contains(ext) ||
                   imageExtensions.Contains(ext) ||
                   videoExtensions.Contains(ext) ||
                   audioExtensions.Contains(ext) ||
                   compressedExtensions.Contains(ext);
        }

        /// <summary>
        /// Moves each item on its own, so one failure does not stop the rest. The result map is
        /// keyed by original full path; its value is either the new path or a message starting with
        /// "ERRORE:", which is the prefix ShowResults uses to separate failures.
        /// </summary>
        private Dictionary<string, string> OrganizeFiles(List<FileInfo> files)
        {
            var results = new Dictionary<string, string>();

            foreach (var file in files)
            {
                try
                {
                    // GetDestinationPath may create the category folder as a side effect, even if
                    // the move that follows fails.
                    string destinationPath = GetDestinationPath(file);

                    // A null destination skips the item silently, so it appears in neither the
                    // results nor the undo log.
                    if (string.IsNullOrEmpty(destinationPath))
                        continue;

                    string destinationFile = Path.Combine(destinationPath, file.Name);
                    // An item that is already in its target folder stays as it is.
                    if (string.Equals(Path.GetFullPath(destinationFile), file.FullName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // This runs after the equality check; otherwise an item already in its target
                    // folder would collide with itself and be renamed.
                    destinationFile = GetUniqueFilePath(destinationFile); // Gestione conflitti

                    // Se è una cartella, utilizziamo Directory.Move invece di File.Move
                    if (file.Attributes.HasFlag(FileAttributes.Directory))
                    {
                        // Directories need Directory.Move because File.Move does not move folders.
                        Directory.Move(file.FullName, destinationFile);
                    }
                    else
                    {
                        File.Move(file.FullName, destinationFile);
                    }
                    
                    // Keyed by destination so that undo can move the item from where it now is
                    // back to the value path.
                    movedFiles[destinationFile] = file.FullName;
                    results[file.FullName] = destinationFile;
                }
                catch (Exception ex)
                {
                    // The item is reported as failed and is not added to movedFiles.
                    results[file.FullName] = $"ERRORE: {ex.Message}";
                }
            }

            return results;
        }

        /// <summary>
        /// Precedence is directory first, then compressed, then unknown extension, then documents,
        /// images, video and audio, so a folder named "backup.zip" still counts as a folder. With a
        /// custom destination D, "clip.MP4" goes to D\Video; without one it goes to the user's
        /// Videos folder. Target folders under D or under the source are created if missing.
        /// </summary>
        private string GetDestinationPath(FileInfo file)
        {
            string ext = file.Extension.ToLowerInvariant();
            // Because only top-level items are listed, this is the source folder itself.
            string currentDir = Path.GetDirectoryName(file.FullName);

            // Se è selezionata una cartella di destinazione personalizzata
            if (!string.IsNullOrEmpty(customDestinationPath))
            {
                // Se è una cartella, la mettiamo in una sottocartella "Cartelle varie"
                if (file.Attributes.HasFlag(FileAttributes.Directory))
                {
                    // Every custom-mode target is a subfolder of the chosen destination.
                    string foldersPath = Path.Combine(customDestinationPath, "Cartelle varie");
                    if (!Directory.Exists(foldersPath))
                        Directory.CreateDirectory(foldersPath);
                    return foldersPath;
                }
                
                // Primo controllo per i file compressi
                if (compressedExtensions.Contains(ext))
                {
                    string compressedPath = Path.Combine(customDestinationPath, "File compressi");
                    if (!Directory.Exists(compressedPath))
                        Directory.CreateDirectory(compressedPath);
                    return compressedPath;
                }
                
                // Secondo controllo per gli altri file
                if (!IsKnownExtension(ext))
                {
                    string otherPath = Path.Combine(customDestinationPath, "Altri file");
                    if (!Directory.Exists(otherPath))
                        Directory.CreateDirectory(otherPath);
                    return otherPath;
                }

                // Altrimenti organizziamo per tipo di contenuto
                if (documentsExtensions.Contains(ext))
                {
                    // Uses the same create-if-missing step as the inline branches above.
                    return CreateAndGetSubfolder(customDestinationPath, "Documenti");
                }
                if (imageExtensions.Contains(ext))
                {
                    return CreateAndGetSubfolder(customDestinationPath, "Immagini");
                }
                if (videoExtensions.Contains(ext))
                {
                    return CreateAndGetSubfolder(customDestinationPath, "Video");
                }
                if (audioExtensions.Contains(ext))
                {
                    return CreateAndGetSubfolder(customDestinationPath, "Audio");
                }

                // Se il file non appartiene a nessuna categoria, lo manteniamo nella cartella di destinazione
                return customDestinationPath;
            }

            // Se è una cartella (caso senza destinazione personalizzata)
            if (file.Attributes.HasFlag(FileAttributes.Directory))
            {
                // These three names must match the list that GetFilesToOrganize skips, so that a
                // later run does not pick up the output folders again.
                string foldersPath = Path.Combine(currentDir, "Cartelle varie");
                if (!Directory.Exists(foldersPath))
                    Directory.CreateDirectory(foldersPath);
                return foldersPath;
            }
            
            // Primo controllo per i file compressi
            if (compressedExtensions.Contains(ext))
            {
                string compressedPath = Path.Combine(currentDir, "File compressi");
                if (!Directory.Exists(compressedPath))
                    Directory.CreateDirectory(compressedPath);
                return compressedPath;
            }
            
            // Secondo controllo per altri file
            if (!IsKnownExtension(ext))
            {
                string otherPath = Path.Combine(currentDir, "Altri file");
                if (!Directory.Exists(otherPath))
                    Directory.CreateDirectory(otherPath);
                return otherPath;
            }

            // Categorie note senza destinazione personalizzata: cartelle standard dell'utente
            if (documentsExtensions.Contains(ext))
            {
                // Known categories go to the shared user folders rather than to subfolders of the
                // source; these folders are not created here.
                return documentsPath;
            }
            if (imageExtensions.Contains(ext))
            {
                return picturesPath;
            }
            if (videoExtensions.Contains(ext))
            {
                return videosPath;
            }
            if (audioExtensions.Contains(ext))
            {
                return musicPath;
            }

            return null;
        }

        /// <summary>
        /// Returns basePath combined with folderName, after making sure that directory exists.
        /// </summary>
        private string CreateAndGetSubfolder(string basePath, string folderName)
        {
            string fullPath = Path.Combine(basePath, folderName);
            if (!Directory.Exists(fullPath))
            {
                Directory.CreateDirectory(fullPath);
            }
            return fullPath;
        }

        // Metodo per evitare sovrascritture
        private string GetUniqueFilePath(string filePath)
        {
            // Checks both files and directories, because an item of either kind can block the
            // name.
            if (!File.Exists(filePath) && !Directory.Exists(filePath))
                return filePath;

            string dir = Path.GetDirectoryName(filePath);
            string name = Path.GetFileNameWithoutExtension(filePath);
            string ext = Path.GetExtension(filePath);
            int count = 1;

            // Counting starts at 1 and stops at the first free name. For example, if "foto.jpg"
            // and "foto (1).jpg" both exist, the result is "foto (2).jpg"; a folder "Progetti"
            // with no extension becomes "Progetti (1)".
            while (File.Exists(filePath) || Directory.Exists(filePath))
            {
                filePath = Path.Combine(dir, $"{name} ({count}){ext}");
                count++;
            }

            return filePath;
        }

        /// <summary>
        /// Splits the results by the "ERRORE:" prefix into moved and failed lists, shows both
        /// counts and both lists in one message box, and uses the warning icon if any item failed.
        /// </summary>
        private void ShowResults(Dictionary<string, string> results)
        {
            var successful = new List<string>();
            var errors = new List<string>();

            foreach (var item in results)
            {
                if (item.Value.StartsWith("ERRORE:"))
                {
                    errors.Add($"{item.Key}: {item.Value}");
                }
                else
                {
                    // Keys are original paths and values are new paths, shown on two lines per
                    // item.
                    successful.Add($"Da: {item.Key}\nA:  {item.Value}");
                }
            }

            var message = new StringBuilder();
            message.AppendLine($"File spostati con successo: {successful.Count}");
            message.AppendLine($"Errori: {errors.Count}");
            message.AppendLine();

            if (successful.Any())
            {
                message.AppendLine("File spostati:");
                successful.ForEach(s => message.AppendLine(s));
                message.AppendLine();
            }

            if (errors.Any())
            {
                message.AppendLine("Errori:");
                errors.ForEach(e => message.AppendLine(e));
            }

            MessageBox.Show(
                message.ToString(),
                "Risultati",
                MessageBoxButtons.OK,
                errors.Any() ? MessageBoxIcon.Warning : MessageBoxIcon.Information
            );
        }

        /// <summary>
        /// Replays the log in the dictionary's enumeration order, moving each item from its
        /// recorded destination back to its original path. An entry whose destination no longer
        /// exists matches neither branch, so it is skipped without being reported as an error.
        /// </summary>
        private void BtnUndo_Click(object sender, EventArgs e)
        {
            try
            {
                statusLabel.Text = "Ripristino file in corso...";
                btnUndo.Enabled = false;
                btnOrganize.Enabled = false;
                Application.DoEvents();

                var errors = new List<string>();

                foreach (var pair in movedFiles)
                {
                    try
                    {
                        // Se è una cartella, usa Directory.Move
                        if (Directory.Exists(pair.Key))
                        {
                            Directory.Move(pair.Key, pair.Value);
                        }
                        // Se è un file, usa File.Move
                        else if (File.Exists(pair.Key))
                        {
                            // File.Move fails if something now occupies the original path; that
                            // failure is collected and the loop moves on.
                            File.Move(pair.Key, pair.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the file name is shown, to keep the error list short.
                        errors.Add($"{Path.GetFileName(pair.Key)}: {ex.Message}");
                    }
                }

                if (errors.Any())
                {
                    MessageBox.Show(
                        $"Si sono verificati alcuni errori durante il ripristino:\n\n{string.Join("\n", errors)}",
                        "Errori di ripristino",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                }
                else
                {
                    MessageBox.Show(
                        "Tutti i file sono stati ripristinati con successo.",
                        "Ripristino completato",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                }

                // The log is cleared whether or not every item came back, so entries that failed
                // are not kept for a second undo.
                movedFiles.Clear();
                statusLabel.Text = "Ripristino completato";
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Si è verificato un errore durante il ripristino dei file:\n{ex.Message}",
                    "Errore",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                statusLabel.Text = "Errore durante il ripristino";
            }
            finally
            {
                // After a successful pass the cleared log disables undo. If an error escaped
                // before the clear, the log is kept and undo stays available.
                btnUndo.Enabled = movedFiles.Count > 0;
                btnOrganize.Enabled = true;
            }
        }

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Loads the window icon from the form's embedded resources.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.SuspendLayout();
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(600, 500);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.ResumeLayout(false);
        }
    }
}
