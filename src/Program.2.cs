/*
 * Starts the application by setting visual styles and text rendering, then runs MainForm, whose
 * constructor shows the disclaimer first. An exception that reaches Main, including one thrown by
 * that constructor, is shown in a message box before Main returns.
 */
using System;
using System.Windows.Forms;

namespace Orderly
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Si è verificato un errore imprevisto:\n\n{ex.Message}\n\nL'applicazione verrà chiusa.",
                    "Errore fatale",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }
    }
}
