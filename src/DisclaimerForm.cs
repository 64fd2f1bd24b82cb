/*
 * Shows a modal dialog with a read-only disclaimer text and one accept button;
 * MainForm.ShowDisclaimer treats only the OK result from that button as acceptance.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Orderly
{
    public class DisclaimerForm : Form
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// InitializeComponent runs first, so the size and border settings applied in
        /// InitializeDisclaimerUI override its ClientSize.
        /// </summary>
        public DisclaimerForm()
        {
            InitializeComponent();
            InitializeDisclaimerUI();
        }

        private void InitializeDisclaimerUI()
        {
            this.Text = "Disclaimer";
            this.Size = new Size(600, 400);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;

            // The box is read-only, multiline and scrolls vertically, so the whole text can be
            // read inside the fixed-size dialog; TabStop false keeps keyboard focus on the button.
            TextBox disclaimerText = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Size = new Size(560, 300),
                Location = new Point(12, 12),
                HideSelection = false,
                TabStop = false,
                Text = "DISCLAIMER\r\n\r\n" +
                       "Il programma è fornito \"così com'è\" e senza alcuna garanzia di alcun tipo, esplicita o implicita, inclusa, ma non limitata a, la garanzia di commerciabilità, idoneità per un particolare scopo o non violazione di diritti altrui.\r\n\r\n" +
                       "L'utente si assume ogni responsabilità per l'utilizzo di questo software. Gli autori non sono responsabili per eventuali danni diretti, indiretti, incidentali, speciali, esemplari o consequenziali (inclusi, ma non limitati a, procurement di beni o servizi sostitutivi, perdita d'uso, dati o profitti, o interruzione dell'attività) comunque causati e su qualsiasi teoria di responsabilità, sia in contratto, responsabilità oggettiva o illecito (inclusa negligenza o altro) derivante in qualsiasi modo dall'uso di questo software, anche se informati della possibilità di tali danni.\r\n\r\n" +
                       "Utilizzando questo software, l'utente accetta di essere vincolato dai termini di questo disclaimer."
            };
            // HideSelection is false, so a selection would stay highlighted even without focus; a
            // zero-length selection at the start leaves nothing highlighted.
            disclaimerText.Select(0, 0); // Deseleziona tutto

            // Setting DialogResult makes a click close the modal dialog with OK. Closing the
            // dialog any other way, such as with the title-bar button, returns a different result,
            // which ShowDisclaimer treats as refusal.
            Button okButton = new Button
            {
                Text = "Accetta",
                DialogResult = DialogResult.OK,
                Size = new Size(100, 30),
                Location = new Point(472, 320)
            };

            this.Controls.Add(disclaimerText);
            this.Controls.Add(okButton);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(600, 400);
            this.Name = "DisclaimerForm";
            this.ResumeLayout(false);
        }
    }
}
