using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

// A janela do instalador / desinstalador: pasta, progresso e um botao.
internal class SetupForm : Form
{
    readonly bool uninstall;
    readonly TextBox folder = new TextBox();
    readonly Button browse = new Button { Text = "Procurar…" };
    readonly Button go = new Button();
    /// <summary>
    /// Maximum 1000 gives the 0..1 progress a resolution of 0.1%; 0.475 becomes 475.
    /// </summary>
    readonly ProgressBar bar = new ProgressBar { Maximum = 1000 };
    readonly Label status = new Label { AutoSize = false };
    bool done;

    public SetupForm(bool uninstall, string dir)
    {
        this.uninstall = uninstall;
        Text = SetupProgram.Name + " " + SetupProgram.Version + (uninstall ? " - Desinstalar" : " - Instalar");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(520, 170);
        Font = new Font(FontFamily.GenericSansSerif, 9f);

        var title = new Label { AutoSize = false, Location = new Point(16, 14), Size = new Size(488, 22) };
        // A null or empty dir, as in a normal install launch, falls back to DefaultDir.
        folder.Text = string.IsNullOrEmpty(dir) ? Installer.DefaultDir : dir;
        folder.SetBounds(16, 42, 392, 24);
        browse.SetBounds(416, 41, 88, 26);
        bar.SetBounds(16, 80, 488, 18);
        status.SetBounds(16, 104, 488, 22);
        go.SetBounds(384, 130, 120, 30);
        if (uninstall)
        {
            title.Text = "O " + SetupProgram.Name + " será removido desta pasta:";
            folder.ReadOnly = true;
            browse.Visible = false;
            go.Text = "Desinstalar";
        }
        else
        {
            title.Text = "Instalar o " + SetupProgram.Name + " na pasta:";
            go.Text = "Instalar";
        }
        browse.Click += delegate { Browse(); };
        // After a successful run the same button closes the window; done stays false after an
        // error, so the button runs again.
        go.Click += delegate { if (done) Close(); else Run(); };
        AcceptButton = go;
        Controls.AddRange(new Control[] { title, folder, browse, bar, status, go });
    }

    void Browse()
    {
        using (var d = new FolderBrowserDialog { SelectedPath = folder.Text })
            if (d.ShowDialog(this) == DialogResult.OK) folder.Text = d.SelectedPath;
    }

    // Instala ou desinstala fora da thread da janela; o progresso volta por BeginInvoke.
    void Run()
    {
        string dir = folder.Text.Trim();
        go.Enabled = browse.Enabled = folder.Enabled = false;
        // Install and Uninstall call this from the worker thread, so updates are marshalled to the
        // UI thread. f is clamped because the bar throws for values outside 0..Maximum.
        Action<double, string> progress = (f, s) => BeginInvoke(new Action(delegate
        {
            bar.Value = (int)(Math.Max(0, Math.Min(1, f)) * 1000);
            status.Text = s;
        }));
        var t = new Thread(delegate()
        {
            Exception error = null;
            try
            {
                if (uninstall) Installer.Uninstall(dir, progress);
                else Installer.Install(dir, progress);
            }
            catch (Exception ex) { error = ex; }
            BeginInvoke(new Action(delegate { Finished(error); }));
        });
        // A background thread does not keep the process alive, so closing the window mid-run ends
        // the work unfinished.
        t.IsBackground = true;
        t.Start();
    }

    void Finished(Exception error)
    {
        go.Enabled = true;
        if (error != null)
        {
            status.ForeColor = Color.Firebrick;
            status.Text = "Erro: " + error.Message;
            browse.Enabled = folder.Enabled = true;
            return;
        }
        status.ForeColor = SystemColors.ControlText;
        done = true;
        go.Text = "Fechar";
    }
}
