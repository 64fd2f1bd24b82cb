using System;
using System.Windows;
using System.Globalization;
using System.Windows.Threading;

namespace Orderly;

public class App : System.Windows.Application
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The culture is set before anything else so that numbers, dates and texts follow Spanish
        // formatting throughout, self-checks included.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("es-ES");
        CultureInfo.CurrentUICulture = CultureInfo.CurrentCulture;
        // PDFsharp 6.2 reads the Windows fonts folder only when asked to; tickets and proposals use
        // Segoe UI from there.
        PdfSharp.Fonts.GlobalFontSettings.UseWindowsFontsUnderWindows = true;
        App app = new App();
        if (args.Contains("--self-test"))
        {
            return SelfTests.Run();
        }
        // Marking the exception handled keeps the app running after showing the message; without
        // it, an error on the UI thread would close the window.
        app.DispatcherUnhandledException += (s, e) => { MessageBox.Show(e.Exception.Message, "Orderly"); e.Handled = true; };
        app.Run(new MainWindow());
        return 0;
    }
}
