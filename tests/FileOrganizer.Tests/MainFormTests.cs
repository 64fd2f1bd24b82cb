/*
 * Exercises the WinForms main window in-process on a single UI thread, which is why the assembly
 * attribute below turns off parallel test runs. xUnit builds a new instance for each test, so each
 * test gets its own temporary root with source and destination folders, a running 50 ms timer and
 * a freshly shown MainForm. Buttons that open a dialog or message box return only after that modal
 * window closes. The timer's Answer handler closes it from inside the modal loop, taking folder
 * paths from the queue Pick fills and logging each message box in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Orderly.Tests
{
    /// <summary>
    /// Drives the real MainForm as Program.Main builds it. A timer, serviced by the modal loops,
    /// accepts the disclaimer through its "Accetta" button, answers folder dialogs with the next
    /// queued path, and reads and closes every message box.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// Made unique by a GUID in the "N" format (32 hex digits, no hyphens), so no two test
        /// instances share folders; Dispose deletes it recursively.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "organizer-" + Guid.NewGuid().ToString("N"));
        readonly string source, destination;
        readonly List<string> messages = new List<string>();
        /// <summary>
        /// Paths Answer hands to folder dialogs, first in, first out; a dialog that opens while the
        /// queue is empty makes Dequeue throw inside the handler.
        /// </summary>
        readonly Queue<string> folders = new Queue<string>();
        /// <summary>
        /// The Windows Forms timer raises Tick on the UI thread through the message loop, so it
        /// keeps firing while a modal dialog runs its own loop.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 50 };
        bool disclaimerSeen;
        MainForm form;

        /// <summary>
        /// Runs once, before the first instance, because both settings must be in place before any
        /// window is created; SetCompatibleTextRenderingDefault throws once a window exists.
        /// </summary>
        static MainFormTests()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }

        /// <summary>
        /// The timer starts before MainForm is built and shown because the disclaimer appears
        /// during that step and would otherwise block the constructor; by the time a test body
        /// runs, it has been accepted.
        /// </summary>
        public MainFormTests()
        {
            source = Directory.CreateDirectory(Path.Combine(root, "origine")).FullName;
            destination = Directory.CreateDirectory(Path.Combine(root, "destinazione")).FullName;
            timer.Tick += (s, e) => Answer();
            timer.Start();
            form = new MainForm();
            form.Show();
        }

        /// <summary>
        /// Stopping the timer first keeps Answer from touching forms while the main window closes;
        /// the recursive delete also removes the category folders and scripts the tests created
        /// under root.
        /// </summary>
        public void Dispose()
        {
            timer.Dispose();
            form.Close();
            form.Dispose();
            Directory.Delete(root, true);
        }

        /// <summary>
        /// OpenForms is copied to an array first because accepting or closing a form changes the
        /// collection during the loop. Message boxes and folder dialogs are not public Form types,
        /// so they are recognised through private type and field names of the WinForms
        /// implementation in use. A folder dialog is the form whose private owner field holds a
        /// FolderBrowserDialog.
        /// </summary>
        void Answer()
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
            {
                if (open is DisclaimerForm)
                {
                    disclaimerSeen = true;
                    Find<Button>(open, "Accetta").PerformClick();
                }
                else if (open.GetType().Name == "MessageBoxForm")
                {
                    // Stored as caption plus the private text field, for example "Attenzione:
                    // Seleziona prima una cartella da organizzare.".
                    messages.Add(open.Text + ": " + open.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(open));
                    open.Close();
                }
                else if (open.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(open) is FolderBrowserDialog dialog)
                {
                    // SelectedPath is set before OK so the dialog hands the queued path back to
                    // the button that opened it.
                    dialog.SelectedPath = folders.Dequeue();
                    Find<Button>(open, "OK").PerformClick();
                }
            }
        }

        /// <summary>
        /// Searches the direct children first, then recurses into each child in order; it returns
        /// the first control of type T whose Text equals text exactly, or null when none does.
        /// </summary>
        static T Find<T>(Control parent, string text) where T : Control =>
            parent.Controls.OfType<T>().FirstOrDefault(c => c.Text == text)
            ?? parent.Controls.Cast<Control>().Select(c => Find<T>(c, text)).FirstOrDefault(c => c != null);

        /// <summary>
        /// Covers only the form's direct TextBox children, in Controls order; the folder test
        /// expects source, then destination.
        /// </summary>
        string[] TextBoxes => form.Controls.OfType<TextBox>().Select(t => t.Text).ToArray();

        void Click(string text) => Find<Button>(form, text).PerformClick();

        /// <summary>
        /// The path must be queued before the click, because the click blocks inside the folder
        /// dialog until Answer dequeues it.
        /// </summary>
        void Pick(string button, string folder)
        {
            folders.Enqueue(folder);
            Click(button);
        }

        /// <summary>
        /// Each file's contents are its own name, so a later read can tell which of two same-named
        /// files came back.
        /// </summary>
        void Touch(string folder, params string[] names)
        {
            foreach (var name in names) File.WriteAllText(Path.Combine(folder, name), name);
        }

        [Fact]
        public void StartShowsTheDisclaimerFirstAndOpensTheMainWindowOnAccept()
        {
            Assert.True(disclaimerSeen);
            Assert.True(form.Visible);
            Assert.Equal("Orderly", form.Text);
            Assert.NotNull(Find<Button>(form, "Riordina"));
        }

        /// <summary>
        /// The child process of the test below: it closes the disclaimer without "Accetta" and runs
        /// Program.Main, which must end the process with exit code 0 before the main window opens.
        /// </summary>
        public static int Main()
        {
            // Closes the disclaimer directly rather than through its accept button. The return of
            // 3 is reached only if Program.Main comes back normally, so exit code 0 in the parent
            // means the program ended the process itself.
            var closer = new Timer { Interval = 50 };
            closer.Tick += (s, e) => { foreach (var open in Application.OpenForms.OfType<DisclaimerForm>().ToArray()) open.Close(); };
            closer.Start();
            typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
            return 3;
        }

        [Fact]
        public void ClosingTheDisclaimerOtherwiseEndsTheProgram()
        {
            // Runs this test assembly under mono as a separate process whose entry point is the
            // static Main above. The quotes keep a path with spaces as one argument, and standard
            // error is captured so a wrong exit code shows the child's error output.
            using (var child = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + new Uri(typeof(MainFormTests).Assembly.CodeBase).LocalPath + "\"") { UseShellExecute = false, RedirectStandardError = true }))
            {
                Assert.True(child.WaitForExit(60000));
                Assert.True(0 == child.ExitCode, child.StandardError.ReadToEnd());
            }
        }

        [Fact]
        public void FolderButtonsPickSourceAndDestination()
        {
            Pick("Origine", source);
            Pick("Destinazione", destination);
            Assert.Equal(new[] { source, destination }, TextBoxes);
        }

        [Fact]
        public void SelectAllTicksAndClearsTheSevenCategories()
        {
            var select = Find<CheckBox>(form, "Seleziona/Deseleziona tutto");
            // The categories are the other check boxes that share the select-all box's parent.
            var categories = select.Parent.Controls.OfType<CheckBox>().Where(c => c != select).ToList();
            Assert.Equal(7, categories.Count);
            select.Checked = true;
            Assert.All(categories, c => Assert.True(c.Checked));
            select.Checked = false;
            Assert.All(categories, c => Assert.False(c.Checked));
        }

        [Fact]
        public void OrganizeWarnsWithoutSourceOrCategoryAndReportsNothingFound()
        {
            // Three presses give three messages: no source yet; then a source but no category;
            // then only Documenti ticked while the folder holds just a .jpg, which stays where it
            // was.
            Click("Riordina");
            Pick("Origine", source);
            Click("Riordina");
            Find<CheckBox>(form, "Documenti").Checked = true;
            Touch(source, "foto.jpg");
            Click("Riordina");
            Assert.Equal(new[]
            {
                "Attenzione: Seleziona prima una cartella da organizzare.",
                "Attenzione: Seleziona almeno una categoria di file da organizzare.",
                "Informazione: Nessun file da organizzare trovato nella cartella selezionata."
            }, messages);
            Assert.True(File.Exists(Path.Combine(source, "foto.jpg")));
        }

        [Fact]
        public void OrganizeMovesIntoCategoryFoldersWithoutOverwritingAndUndoRestores()
        {
            // Six files, one per category, plus a subfolder, and a destination that already holds
            // a different Documenti/nota.pdf.
            Touch(source, "nota.pdf", "foto.jpg", "brano.mp3", "film.mkv", "archivio.zip", "strano.xyz");
            Directory.CreateDirectory(Path.Combine(source, "progetto"));
            Directory.CreateDirectory(Path.Combine(destination, "Documenti"));
            File.WriteAllText(Path.Combine(destination, "Documenti", "nota.pdf"), "già presente");
            Pick("Origine", source);
            Pick("Destinazione", destination);
            Find<CheckBox>(form, "Seleziona/Deseleziona tutto").Checked = true;

            Click("Riordina");

            // The 7 counts the six files and the subfolder; the platform newline is normalised to
            // CRLF before matching.
            Assert.StartsWith("Risultati: File spostati con successo: 7\r\nErrori: 0", messages.Single().Replace(Environment.NewLine, "\r\n"));
            Assert.Empty(Directory.GetFileSystemEntries(source));
            // The file already in the destination is kept, and the incoming one lands as "nota
            // (1).pdf" instead.
            Assert.Equal("già presente", File.ReadAllText(Path.Combine(destination, "Documenti", "nota.pdf")));
            foreach (var moved in new[] { @"Documenti/nota (1).pdf", "Immagini/foto.jpg", "Audio/brano.mp3", "Video/film.mkv", "File compressi/archivio.zip", "Altri file/strano.xyz" })
                Assert.True(File.Exists(Path.Combine(destination, moved)), moved);
            Assert.True(Directory.Exists(Path.Combine(destination, "Cartelle varie", "progetto")));

            Click("Annulla");

            Assert.Equal("Ripristino completato: Tutti i file sono stati ripristinati con successo.", messages.Last());
            Assert.Equal(new[] { "archivio.zip", "brano.mp3", "film.mkv", "foto.jpg", "nota.pdf", "progetto", "strano.xyz" },
                Directory.GetFileSystemEntries(source).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // Contents of "nota.pdf" prove that the moved file came back, not the copy that was
            // already in the destination.
            Assert.Equal("nota.pdf", File.ReadAllText(Path.Combine(source, "nota.pdf")));
            Assert.False(Find<Button>(form, "Annulla").Enabled);
        }

        [Fact]
        public void ASecondRunWithoutDestinationLeavesTheOutputFoldersInPlace()
        {
            // No destination is picked, so the category folders are created inside the source; the
            // second run finds nothing because those output folders are not organised again.
            Touch(source, "archivio.zip", "strano.xyz");
            Directory.CreateDirectory(Path.Combine(source, "progetto"));
            Pick("Origine", source);
            foreach (var category in new[] { "File compressi", "Altri file", "Cartelle" }) Find<CheckBox>(form, category).Checked = true;

            Click("Riordina");
            Click("Riordina");

            Assert.Equal("Informazione: Nessun file da organizzare trovato nella cartella selezionata.", messages.Last());
            Assert.Equal(new[] { "Altri file", "Cartelle varie", "File compressi" }, Directory.GetFileSystemEntries(source).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.True(Directory.Exists(Path.Combine(source, "Cartelle varie", "progetto")));
        }

        [Fact]
        public void DocumentsAlreadyInTheDocumentsFolderKeepTheirNames()
        {
            // Mono reads the Documents folder from HOME once per process, so the form's copy is
            // pointed at the source instead.
            typeof(MainForm).GetField("documentsPath", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, source);
            // With the Documents path equal to the source, the PDF already counts as in place, and
            // the run reports 0 moves.
            Touch(source, "nota.pdf");
            Pick("Origine", source);
            Find<CheckBox>(form, "Documenti").Checked = true;

            Click("Riordina");

            Assert.StartsWith("Risultati: File spostati con successo: 0", messages.Single());
            Assert.Equal(new[] { "nota.pdf" }, Directory.GetFileSystemEntries(source).Select(Path.GetFileName));
        }

        [Fact]
        public void CreditsLinkReachesTheUrlHandler()
        {
            // A shell script named xdg-open, placed first on PATH, writes the arguments it
            // receives to the log file, so the test can see which address the link opened.
            var handler = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
            var log = Path.Combine(root, "opened.txt");
            File.WriteAllText(Path.Combine(handler, "xdg-open"), "#!/bin/sh\necho \"$@\" > '" + log + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(handler, "xdg-open")).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", handler + ":" + Environment.GetEnvironmentVariable("PATH"));

            var link = form.Controls.OfType<LinkLabel>().Single();
            // Calls the protected OnClick through reflection because LinkLabel has no
            // PerformClick.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { EventArgs.Empty });

            // Polls up to 100 times at 50 ms, about 5 seconds, because the handler writes the log
            // from another process.
            for (int i = 0; i < 100 && !File.Exists(log); i++) System.Threading.Thread.Sleep(50);
            Assert.Equal("https://www.studioesempio.example", File.ReadAllText(log).Trim());
        }
    }
}
