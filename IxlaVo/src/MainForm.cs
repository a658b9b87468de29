/*
 * Hosts the web UI in a WebView2 control that fills the form and routes page messages to native
 * features. The constructor loads the state file and the device identity before the page exists.
 * Start then creates the WebView2 environment in the data folder, maps the local web folder to a
 * virtual https host, injects the device data and state as window.__astro, and navigates.
 * OnMessage parses each page message as JSON and dispatches on cmd to state saving, window
 * changes, the clipboard and the mpv player, with replies going back through PostJs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// The whole PC program is this window: a WebView2 running the web player UI (in /web),
// hosted by C#. C# provides what the browser can't: the device identity served as
// X-Device-Id, a persistent state file (remembers the logged-in account between runs),
// the voice shortcut, fullscreen and opening links in the external browser.
partial class MainForm : Form
{
    /// <summary>
    /// Playback speeds in the order the overlay's spd action cycles them; 1.0 is first, so an
    /// unknown speed restarts at normal.
    /// </summary>
    internal static readonly double[] Speeds = new double[] { 1.0, 1.25, 1.5, 2.0, 0.5, 0.75 };

    readonly WebView2 web = new WebView2();
    /// <summary>
    /// Per-user folder for the state file, the device id, the mpv bindings and the WebView2
    /// profile.
    /// </summary>
    string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxlaVo");
    /// <summary>
    /// MaxJsonLength is raised so large state or messages are not rejected by the serializer's
    /// default limit.
    /// </summary>
    readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    Dictionary<string, string> state;
    string deviceId, mac, key;
    bool full;
    FormWindowState beforeFullState = FormWindowState.Maximized;
    bool mini;
    Rectangle beforeMiniBounds;
    FormWindowState beforeMiniState;
    /// <summary>
    /// Debounces state writes: each set restarts it, and the save happens 400 ms after the last
    /// change.
    /// </summary>
    readonly Timer saveTimer = new Timer { Interval = 400 };

    [DllImport("user32.dll")] static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

    public MainForm()
    {
        Text = "IxlaVo";
        BackColor = Color.FromArgb(11, 5, 25);
        MinimumSize = new Size(960, 600);
        Size = new Size(1366, 820);
        StartPosition = FormStartPosition.CenterScreen;
        WindowState = FormWindowState.Maximized;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        web.Dock = DockStyle.Fill;
        web.DefaultBackgroundColor = Color.FromArgb(11, 5, 25);
        Controls.Add(web);

        // The data folder must exist before the state and device files are read or written.
        Directory.CreateDirectory(dataDir);
        LoadState();
        LoadDevice();

        saveTimer.Tick += delegate { saveTimer.Stop(); SaveState(); };
        // On close, the state is flushed and any player is stopped synchronously.
        FormClosing += delegate { SaveState(); MpvStopNow(); };

        // WebView2 setup is asynchronous, so it starts once the form has loaded.
        Load += async delegate { await Start(); };
    }

    async Task Start()
    {
        // Browser switches that let the page play media without a click and request http and
        // private-network hosts from its https origin.
        var options = new CoreWebView2EnvironmentOptions("--disable-web-security --allow-running-insecure-content --autoplay-policy=no-user-gesture-required --disable-features=BlockInsecurePrivateNetworkRequests,PrivateNetworkAccessRespectPreflightResults");
        // The browser profile lives under the data folder, so cookies and localStorage persist
        // between runs.
        var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dataDir, "webview"), options);
        await web.EnsureCoreWebView2Async(env);
        var core = web.CoreWebView2;

        core.Settings.UserAgent = "IxlaVo/" + Program.Version + " (Windows)";
        // Dev tools are enabled only when the environment variable is exactly 1.
        core.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("ASTRO_DEVTOOLS") == "1";
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;

        // Serve the player itself as a real origin so localStorage/fetch behave like in a browser.
        string webFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");
        core.SetVirtualHostNameToFolderMapping("app.bellezo", webFolder, CoreWebView2HostResourceAccessKind.Allow);
        // Every request goes through OnWebResourceRequested, which may add the device header.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnWebResourceRequested;
        // New-window requests are cancelled, and the URL is opened in the default browser instead.
        core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; OpenExternal(e.Uri); };
        // Page fullscreen requests drive the native fullscreen.
        core.ContainsFullScreenElementChanged += delegate { SetFull(core.ContainsFullScreenElement); };
        core.WebMessageReceived += OnMessage;
        core.ProcessFailed += OnProcessFailed;

        // Injected before any page script runs.
        var bootstrap = new Dictionary<string, object>
        {
            { "device", new Dictionary<string, string> { { "id", deviceId }, { "mac", mac }, { "key", key }, { "version", Program.Version }, { "mpv", File.Exists(MpvDll) ? "1" : "0" } } },
            { "state", state },
        };
        // Registered before navigating, so the first page load already sees the data.
        await core.AddScriptToExecuteOnDocumentCreatedAsync("window.__astro = " + json.Serialize(bootstrap) + ";");

        core.Navigate("https://app.bellezo/index.html");
    }

    // ---- messages from the web UI: persistence, fullscreen, open, window, voice ----

    void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        Dictionary<string, object> m;
        // Messages that are not strings or not valid JSON are ignored.
        try { m = json.Deserialize<Dictionary<string, object>>(e.TryGetWebMessageAsString()); }
        catch { return; }
        string cmd = m.ContainsKey("cmd") ? m["cmd"] as string : null;
        if (cmd == "set")
        {
            string k = m["k"] as string;
            string v = m.ContainsKey("v") ? m["v"] as string : null;
            // A missing v deletes the key. session and playlists are written at once, and other
            // keys are batched by restarting the debounce timer.
            if (v == null) state.Remove(k); else state[k] = v;
            // the account and the lists are worth surviving a hard kill or power cut
            if (k == "session" || k == "playlists") SaveState();
            else { saveTimer.Stop(); saveTimer.Start(); }
        }
        else if (cmd == "fullscreen")
        {
            object on; m.TryGetValue("on", out on);
            // Without a bool on, the command toggles fullscreen.
            SetFull(on is bool ? (bool)on : !full);
        }
        else if (cmd == "open") OpenExternal(m["url"] as string);
        else if (cmd == "minimize") WindowState = FormWindowState.Minimized;
        else if (cmd == "voice") Voice();
        else if (cmd == "mpv")        // open the movie in libmpv — only works if its binary is here
        {
            object st; m.TryGetValue("start", out st);
            object lv; m.TryGetValue("live", out lv);
            // A missing or non-numeric start becomes 0.
            double start = 0; try { start = Convert.ToDouble(st); } catch { }
            // Optional text fields default to empty; an empty url makes MpvOpen report closed with
            // end error.
            MpvOpen(m["url"] as string, m.ContainsKey("title") ? (m["title"] as string) ?? "" : "",
                start, lv is bool && (bool)lv, m.ContainsKey("sub") ? (m["sub"] as string) ?? "" : "", m.ContainsKey("next") ? (m["next"] as string) ?? "" : "");
            // Series info is applied after the open, once the overlay exists.
            MpvSeriesInfo(m);
        }
        else if (cmd == "mpvStop")
            MpvClose(true);
        else if (cmd == "mini")
        { object o; m.TryGetValue("on", out o); SetMini(o is bool ? (bool)o : !mini); }
        else if (cmd == "drag") DragWindow();
        else if (cmd == "clip")       // the clipboard, read by C# (the web runs in a guest host,
        {                             // where navigator.clipboard throws SecurityError)
            string txt = "";
            try { if (Clipboard.ContainsText()) txt = Clipboard.GetText(); } catch { }
            // Clipboard text is cut to at most 4000 characters.
            PostJs(new Dictionary<string, object> { { "ev", "clip" }, { "text", txt.Length > 4000 ? txt.Substring(0, 4000) : txt } });
        }
        else if (cmd == "mpvKey")
            MpvKey(m["k"] as string);
    }

    // Win+H: opens Windows voice typing.
    void Voice()
    {
        keybd_event(0x5B, 0, 0, UIntPtr.Zero);
        keybd_event(0x48, 0, 0, UIntPtr.Zero);
        keybd_event(0x48, 0, 2 /*KEYEVENTF_KEYUP*/, UIntPtr.Zero);
        keybd_event(0x5B, 0, 2 /*KEYEVENTF_KEYUP*/, UIntPtr.Zero);
    }

    static void OpenExternal(string url)
    {
        // Only http and https URLs are handed to the shell; anything else is dropped.
        if (string.IsNullOrEmpty(url) || (!url.StartsWith("https://") && !url.StartsWith("http://"))) return;
        // Process.Start on a URL opens it with the system's default handler; failures are ignored.
        try { Process.Start(url); }
        catch (Exception) { }
    }

    void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Program.LogError(new Exception("WebView2 ProcessFailed: " + e.ProcessFailedKind));
        // After a browser process failure, work on the UI thread stops the player, leaves PiP and
        // reloads the page, and any error is logged.
        BeginInvoke(new Action(delegate { try { MpvStopNow(); if (mini) SetMini(false); web.CoreWebView2.Reload(); } catch (Exception ex) { Program.LogError(ex); } }));
    }
}
