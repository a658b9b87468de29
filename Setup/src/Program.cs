/*
 * Reads the command-line switches and picks one of three paths. A silent install goes to the
 * default folder with no window and returns exit code 0 or 1. An uninstall started without /dir=
 * relaunches from a temp copy. Every other case shows SetupForm in install or uninstall mode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class SetupProgram
{
    public const string Version = "1.7.5";
    public const string Name = "IxlaVo";
    /// <summary>
    /// Installer uses this same path under HKCU for old-install cleanup and under HKLM for the real
    /// entry.
    /// </summary>
    public const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\IxlaVo";

    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    [STAThread]
    static int Main(string[] args)
    {
        // Switches are matched case-insensitively at any position.
        bool silent = Array.Exists(args, a => a.Equals("/S", StringComparison.OrdinalIgnoreCase));
        Installer.Test = Array.Exists(args, a => a.Equals("/test", StringComparison.OrdinalIgnoreCase));
        bool uninstall = Array.Exists(args, a => a.Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
                         || Path.GetFileNameWithoutExtension(Application.ExecutablePath).Equals("Desinstalar", StringComparison.OrdinalIgnoreCase);
        string dirArg = null;
        foreach (string a in args)
        {
            // If /dir= appears more than once, the last one wins, with surrounding quotes removed.
            if (a.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase)) dirArg = a.Substring(5).Trim('"');
        }

        if (Environment.OSVersion.Version.Major >= 6) SetProcessDPIAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        if (silent && !uninstall)
        {
            // modo silencioso para atualizacao/automacao
            try { Installer.Install(Installer.DefaultDir, null); return 0; }
            catch (Exception) { return 1; }
        }
        if (uninstall && dirArg == null)
        {
            // copia de si mesmo para TEMP e relanca de la, para liberar o proprio
            // executavel que esta rodando e apagar a pasta de instalacao
            string self = Application.ExecutablePath;
            string dir = Path.GetDirectoryName(self);
            string temp = Path.Combine(Path.GetTempPath(), "IxlaVo-Desinstalar.exe");
            try
            {
                File.Copy(self, temp, true);
                // The temp copy has another file name, so /uninstall keeps it in uninstall mode.
                // Because /dir= is set, it goes straight to the form.
                Process.Start(temp, "/uninstall \"/dir=" + dir + "\"");
                return 0;
            }
            catch (Exception) { dirArg = dir; }
        }
        Application.Run(new SetupForm(uninstall, dirArg));
        return 0;
    }
}
