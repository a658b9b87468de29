/*
 * Runs the installer with Installer.Test set into new folders under the tests' temporary home,
 * once straight through Install and Uninstall and once through SetupForm's Install button. Test
 * mode must write the files but no uninstall registry entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// setup.exe's jobs: a test-mode install from the embedded payload, the uninstall, the window.
public class SetupTests
{
    /// <summary>
    /// A new folder per call, so tests never see each other's files.
    /// </summary>
    static string NewDir() { return Path.Combine(App.Home, "inst-" + Guid.NewGuid().ToString("N")); }

    static bool EntryExists()
    {
        // Opens the 64-bit view explicitly, so the check reads the same key whatever the test
        // process's bitness.
        using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var k = root.OpenSubKey(SetupProgram.UninstKey))
            return k != null;
    }

    [Fact]
    public void TestInstallExtractsThePayloadWithoutRegistryAndUninstallRemovesIt()
    {
        Installer.Test = true;
        string dir = NewDir();
        var steps = new List<KeyValuePair<double, string>>();
        Installer.Install(dir, (f, s) => steps.Add(new KeyValuePair<double, string>(f, s)));
        foreach (string f in new[] { "IxlaVo.exe", Path.Combine("web", "index.html"), "Desinstalar.exe" })
            Assert.True(File.Exists(Path.Combine(dir, f)), f);
        // Progress fractions must never go back; sorting them must leave the list as it was.
        Assert.Equal(steps.Select(p => p.Key).OrderBy(f => f), steps.Select(p => p.Key));
        Assert.Equal(new KeyValuePair<double, string>(1, "Pronto"), steps.Last());
        Assert.False(EntryExists());

        // A null progress callback is accepted here.
        Installer.Uninstall(dir, null);
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public void TheWindowsInstallButtonTakesTheFolderToPronto()
    {
        Installer.Test = true;
        string dir = NewDir();
        using (var form = new SetupForm(false, dir))
        {
            form.Show();
            var all = form.Controls.Cast<Control>().ToList();
            Assert.Contains(all, c => c.Text == dir);
            var go = (Button)all.First(c => c.Text == "Instalar");
            go.PerformClick();
            // Pumps messages until a control reads Pronto and the button says Fechar, for up to 30
            // seconds.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!all.Any(c => c.Text == "Pronto") || go.Text != "Fechar")
            {
                Assert.True(DateTime.Now < end, "no Pronto");
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            Assert.True(File.Exists(Path.Combine(dir, "IxlaVo.exe")));
        }
    }
}
