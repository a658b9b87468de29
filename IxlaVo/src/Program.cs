/*
 * Starts the app as a single Windows instance. A named mutex stops a second copy, and unhandled
 * exceptions are appended to a log under local app data. The WebView2 runtime is checked before
 * the main form runs, and if it is missing the user is offered a download and the app exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

/// <summary>
/// Ponto de entrada do IxlaVo (Windows).
/// </summary>
internal static class Program
{
    public const string Version = "1.7.5";
    private const string MutexName = "IxlaVoWindows";

    /// <summary>Regista o erro num ficheiro.</summary>
    public static void LogError(Exception ex)
    {
        // Any failure while logging is swallowed, so the exception handlers that call this never
        // throw themselves.
        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IxlaVo");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "erros.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " v" + Version + "\r\n" + ex + "\r\n\r\n");
        }
        catch { }
    }

    [STAThread]
    private static void Main()
    {
        bool primeira;
        using (new Mutex(true, MutexName, out primeira))
        {
            // primeira is false when another process already holds the mutex, so this copy quits
            // at once.
            if (!primeira)
                return; // já está aberto

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Qualquer erro inesperado fica registado no ficheiro de erros.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // Because CatchException is set, UI-thread errors reach this handler instead of the
            // default dialog.
            Application.ThreadException += (s, e) => LogError(e.Exception);
            // A thrown object that is not an Exception becomes null here, giving an entry with
            // only the timestamp and version.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => LogError(e.ExceptionObject as Exception);

            // Verifica se o WebView2 (o "motor" do site) está instalado.
            try
            {
                // Only whether this throws matters; the returned version string is ignored.
                CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch
            {
                DialogResult r = MessageBox.Show(
                    "Para abrir o IxlaVo falta o componente Microsoft Edge WebView2 (gratuito, da Microsoft).\n\nQuer baixar agora?",
                    "IxlaVo", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                // Whatever the answer, the app exits after the dialog.
                if (r == DialogResult.Yes)
                    Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                return;
            }

            Application.Run(new MainForm());
        }
    }
}
