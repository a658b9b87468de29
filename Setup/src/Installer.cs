/*
 * Installs and removes the app from a zip carried inside the running executable as the manifest
 * resource "payload.zip". Install closes running copies and clears leftovers of an older per-user
 * install. It then extracts each entry under the target folder and copies the setup executable
 * there as the uninstaller. Last, it creates shortcuts and an entry in the 64-bit HKLM Uninstall
 * key. Uninstall undoes those steps, and both methods report a fraction from 0 to 1 plus a status
 * text through an optional callback. The static Test flag must be set before Install runs, and it
 * keeps Install off the running app, shared shortcuts and the registry.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

// Instalador / desinstalador do IxlaVo. O payload vai embutido
// no setup.exe como recurso "payload.zip".
internal static class Installer
{
    // modo de teste: instala isolado, sem tocar no registro nem na instalacao real
    public static bool Test = false;

    public static string DefaultDir
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IxlaVo"); }
    }

    static string CommonDesktop { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory); } }
    static string CommonPrograms { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms); } }

    /// <summary>
    /// Kills every process with that name and waits up to 5 seconds for each one. Errors such as a
    /// process that has already exited or denied access are swallowed, so setup always goes on.
    /// </summary>
    static void CloseApp()
    {
        foreach (Process p in Process.GetProcessesByName("IxlaVo"))
        {
            try { p.Kill(); p.WaitForExit(5000); } catch (Exception) { }
        }
    }

    public static void Install(string dir, Action<double, string> progress)
    {
        // A null callback becomes a no-op, so later steps can call report without checking.
        Action<double, string> report = progress ?? ((f, s) => { });
        report(0.02, "Preparando…");

        // Running instances hold IxlaVo.exe open, which would make the extraction below fail on
        // overwrite.
        if (!Test) CloseApp();

        if (!Test)
        {
            // limpa uma eventual instalacao anterior feita no modo por-usuario
            try
            {
                // All cleanup steps share one try, so the first failure skips the ones after it.
                // DeleteSubKeyTree with false does not throw when the key is already gone.
                string oldDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "IxlaVo");
                if (Directory.Exists(oldDir)) Directory.Delete(oldDir, true);
                Registry.CurrentUser.DeleteSubKeyTree(SetupProgram.UninstKey, false);
                string[] oldLnk = {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "IxlaVo.lnk"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "IxlaVo.lnk"),
                };
                foreach (string f in oldLnk) if (File.Exists(f)) File.Delete(f);
            }
            catch (Exception) { }
        }

        Directory.CreateDirectory(dir);

        // remove a pasta "web" que possa ter ficado na pasta de instalacao
        string webDir = Path.Combine(dir, "web");
        // A failed delete is ignored, and extraction then writes over whatever is left.
        if (Directory.Exists(webDir)) { try { Directory.Delete(webDir, true); } catch (Exception) { } }

        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
        {
            int i = 0, n = zip.Entries.Count;
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                // i counts every entry, directories included. For example, with n = 10 the fifth
                // entry reports 0.05 + 0.85 * 5 / 10 = 0.475.
                i++;
                // An entry whose resolved path does not start with the install folder, such as
                // "../x.dll", is skipped.
                string dest = Path.GetFullPath(Path.Combine(dir, e.FullName));
                if (!dest.StartsWith(Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase)) continue;
                if (e.FullName.EndsWith("/"))
                {
                    Directory.CreateDirectory(dest);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // A locked file gets up to 22 attempts with 250 ms between them, about 5.25 s
                    // in all, before the IOException is rethrown.
                    for (int tries = 0; ; tries++)
                    {
                        try { e.ExtractToFile(dest, true); break; }
                        catch (IOException) { if (tries > 20) throw; Thread.Sleep(250); }
                    }
                    // Progress spans 0.05 to 0.90 over all entries; directory entries advance i
                    // but do not report.
                    report(0.05 + 0.85 * i / n, "Copiando arquivos…");
                }
            }
        }

        report(0.92, "Criando atalhos…");
        string exe = Path.Combine(dir, "IxlaVo.exe");
        // o proprio setup vira o desinstalador dentro da pasta
        File.Copy(Application.ExecutablePath, Path.Combine(dir, "Desinstalar.exe"), true);

        if (Test)
        {
            // no modo de teste nao toca na area de trabalho do usuario
            Shortcut(Path.Combine(dir, "teste-atalho.lnk"), exe);
        }
        else
        {
            Shortcut(Path.Combine(CommonDesktop, "IxlaVo.lnk"), exe);
            Shortcut(Path.Combine(CommonPrograms, "IxlaVo.lnk"), exe);

            // registra no Painel de Controle (Programas e Recursos) para todos os usuarios
            using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey k = root.CreateSubKey(SetupProgram.UninstKey))
            {
                // UninstallString is quoted so install paths with spaces still launch. NoModify
                // and NoRepair set to 1 leave the entry with only a remove action.
                k.SetValue("DisplayName", SetupProgram.Name);
                k.SetValue("DisplayVersion", SetupProgram.Version);
                k.SetValue("Publisher", "Bellezo");
                k.SetValue("DisplayIcon", exe);
                k.SetValue("InstallLocation", dir);
                k.SetValue("UninstallString", "\"" + Path.Combine(dir, "Desinstalar.exe") + "\"");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is in KB; any failure only leaves the value out.
                try { k.SetValue("EstimatedSize", (int)(DirSize(dir) / 1024), RegistryValueKind.DWord); } catch (Exception) { }
            }
        }

        report(1, "Pronto");
    }

    public static void Uninstall(string dir, Action<double, string> progress)
    {
        Action<double, string> report = progress ?? ((f, s) => { });
        report(0.1, "Fechando o app…");
        // Running copies would keep files locked and block the folder delete below.
        CloseApp();
        report(0.3, "Removendo arquivos…");

        string[] lnks = { Path.Combine(CommonDesktop, "IxlaVo.lnk"), Path.Combine(CommonPrograms, "IxlaVo.lnk") };
        foreach (string f in lnks) { try { if (File.Exists(f)) File.Delete(f); } catch (Exception) { } }

        // remove os arquivos da instalacao
        for (int i = 0; i < 10 && Directory.Exists(dir); i++)
        {
            // There are up to 10 attempts with a 400 ms pause after each failure, and the loop
            // stops as soon as the folder is gone. If it still exists after that, uninstall
            // carries on without an error.
            try { Directory.Delete(dir, true); }
            catch (Exception) { Thread.Sleep(400); }
        }

        report(0.8, "Limpando…");
        // sobras na pasta do usuario
        try
        {
            string userDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxlaVo");
            // If the folder does not exist, the exception is swallowed.
            Directory.Delete(userDir, true);
        }
        catch (Exception) { }

        // Unlike the earlier steps, this is not wrapped in a try, so an exception here reaches the
        // caller.
        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            root.DeleteSubKeyTree(SetupProgram.UninstKey, false);
        report(1, "Pronto");
    }

    /// <summary>
    /// Returns the total size in bytes of all files under d, in every subfolder; Install divides it
    /// by 1024 for EstimatedSize.
    /// </summary>
    static long DirSize(string d)
    {
        long total = 0;
        foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
            total += new FileInfo(f).Length;
        return total;
    }

    // cria um atalho .lnk via WScript.Shell (sem depender de ferramentas externas)
    static void Shortcut(string path, string target)
    {
        try
        {
            // Late-bound COM through the ProgID avoids an interop assembly. Any failure is
            // swallowed, so a missing shortcut never stops install.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
            Type lt = lnk.GetType();
            lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { target });
            lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { Path.GetDirectoryName(target) });
            // ",0" selects the first icon in the target executable.
            lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[] { target + ",0" });
            lt.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { SetupProgram.Name });
            lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
            Marshal.FinalReleaseComObject(lnk);
            Marshal.FinalReleaseComObject(shell);
        }
        catch (Exception) { }
    }
}
