/*
 * Embeds libmpv into a child panel of the form by window handle and draws its own controls in a
 * separate overlay window. MpvOpen builds the panel and overlay once, creates an mpv handle, sets
 * its options and starts a background thread running MpvLoop. That loop waits on mpv events and
 * hands property changes, key script-messages and end-of-file back to the UI thread through
 * BeginInvoke. Every such callback compares its captured handle with mpvH, so events from a player
 * that has since been replaced or stopped are dropped. A 200 ms timer shows and hides the controls
 * from cursor movement and redraws the overlay when it is marked dirty. Closing goes through mpv's
 * quit command: MpvFinished, queued after the loop ends, destroys the handle and reports closed to
 * the page, while MpvStopNow tears down synchronously before a new file opens.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// The native player: an mpv surface embedded in the window, with its own on-screen
// controls (overlay window). The C# side owns decoding, track switching and resume,
// and talks to the web UI only in small JSON messages.
partial class MainForm
{
    /// <summary>
    /// Key bindings written to an input.conf file on each open. Default bindings are turned off, so
    /// these are the only keys mpv itself reacts to. The script-message lines reach MpvLoop as
    /// client messages and are dispatched by their first argument, so these names must match the
    /// strings compared there.
    /// </summary>
    const string MpvInput =
        "ESC script-message astro-close\n" +
        "BS script-message astro-close\n" +
        "f script-message astro-full\n" +
        "F script-message astro-full\n" +
        "ENTER script-message astro-full\n" +
        "MBTN_LEFT_DBL script-message astro-full\n" +
        "WHEEL_UP add volume 5\n" +
        "WHEEL_DOWN add volume -5\n" +
        "RIGHT seek 10\n" +
        "LEFT seek -10\n";

    /// <summary>
    /// Outer fill panel brought in front of the web view while playing; its visibility is what
    /// MpvTick and MpvPlaceOverlay check.
    /// </summary>
    Panel mpvBox;
    /// <summary>
    /// Inner panel whose native window handle is given to mpv as wid, so mpv renders into it.
    /// </summary>
    Panel mpvVideo;
    MpvOverlay mpvOvl;
    /// <summary>
    /// Handle of the live player; IntPtr.Zero means nothing is open. Callbacks compare their
    /// captured handle against it to discard events from an older player.
    /// </summary>
    IntPtr mpvH;
    Thread mpvThread;
    /// <summary>
    /// Last position and duration in seconds reported by mpv, passed on to the page in MpvState.
    /// </summary>
    double mpvPos;
    double mpvDur;
    /// <summary>
    /// How playback ended: eof, error or quit. It stays null until set, and only the first value
    /// sticks because the END_FILE callback writes it only while it is still null.
    /// </summary>
    string mpvEnd;
    /// <summary>
    /// True when the close was asked for by the user (overlay back, Esc, or mpvStop from the page),
    /// sent to the page as the user flag.
    /// </summary>
    bool mpvUser;
    /// <summary>
    /// Time of the last pos report, so position updates reach the page at most once every 10
    /// seconds.
    /// </summary>
    DateTime mpvPosted;
    /// <summary>
    /// Runs on the UI thread every 200 ms while a player is open and drives MpvTick.
    /// </summary>
    readonly System.Windows.Forms.Timer mpvTimer = new System.Windows.Forms.Timer { Interval = 200 };
    /// <summary>
    /// Last seen cursor position; the tick treats the mouse as active only when this changes.
    /// </summary>
    Point mpvCursor;
    /// <summary>
    /// Last time the controls were asked to show; the tick hides them after 3 s without a new
    /// request.
    /// </summary>
    DateTime mpvMoved;
    bool mpvCtlOn;
    /// <summary>
    /// CardOn value seen at the last MpvPlaceOverlay, so the tick notices when a card opens or
    /// closes.
    /// </summary>
    bool mpvCard;
    /// <summary>
    /// Time of the last accepted play/pause toggle, used by the 400 ms repeat filter.
    /// </summary>
    DateTime mpvLastPP;
    /// <summary>
    /// Fit mode cycled by the fit action: 0 fits with aspect kept, 1 fills by panscan, 2 stretches
    /// with aspect ignored.
    /// </summary>
    int mpvFit;

    // ---- window chrome commands (from any surface: overlay or web view) ----

    void SetMini(bool on)
    {
        // Repeats are no-ops, so the saved pre-PiP bounds are never overwritten with the PiP
        // rectangle.
        if (on == mini) return;
        // Leaving fullscreen first restores the sizable border and the earlier state, so the
        // bounds saved below belong to the ordinary window.
        if (on && full) SetFull(false);   // PiP leaves fullscreen
        mini = on;
        if (on)
        {
            beforeMiniState = WindowState;
            // RestoreBounds gives the normal-state rectangle when the window is maximized or
            // minimized, so leaving PiP returns it there.
            beforeMiniBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            float scale;
            // Scale is DPI over 96. For example, at 144 DPI it is 1.5, which gives a 720×405
            // window with a 30 px margin.
            using (var g = CreateGraphics()) scale = g.DpiX / 96f;
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            int w = (int)(480 * scale), h = (int)(270 * scale);
            // Switching to Normal first lets the Bounds set below become the visible rectangle.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            // The 960×600 minimum would otherwise stop the window from shrinking to the small
            // size.
            MinimumSize = Size.Empty;
            TopMost = true;
            // Placed in the bottom-right corner of the working area, which excludes the taskbar,
            // inset by 20 scaled pixels.
            Bounds = new Rectangle(wa.Right - w - (int)(20 * scale), wa.Bottom - h - (int)(20 * scale), w, h);
        }
        else
        {
            TopMost = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(960, 600);
            // Bounds are restored before the state, so a window that was maximized goes back to
            // maximized over the right normal rectangle.
            Bounds = beforeMiniBounds;
            WindowState = beforeMiniState;
        }
        // The overlay is placed again because its size and UI scale depend on mini.
        if (mpvOvl != null) { mpvOvl.Mini = on; MpvPlaceOverlay(); }
        // The page is told with a plain string message, separate from the JSON events that PostJs
        // sends.
        if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsString(on ? "mini:1" : "mini:0");
    }

    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    // Dragging the controls strip moves the window.
    void DragWindow()
    {
        ReleaseCapture();
        // Releasing capture and then sending a non-client left-button-down on the caption makes
        // Windows start its own move loop, as if the title bar were dragged; this is how the
        // borderless PiP window can be moved.
        SendMessage(Handle, 0xA1 /*WM_NCLBUTTONDOWN*/, (IntPtr)2 /*HTCAPTION*/, IntPtr.Zero);
    }

    void SetFull(bool on)
    {
        // Repeats do nothing, which keeps beforeFullState from being overwritten with Maximized.
        if (on == full) return;
        if (on && mini) SetMini(false);   // leaving PiP first
        full = on;
        if (on)
        {
            beforeFullState = WindowState;
            FormBorderStyle = FormBorderStyle.None;
            // Going through Normal before Maximized makes an already maximized window maximize
            // again under the new borderless style.
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            FormBorderStyle = FormBorderStyle.Sizable;
            // Returns to whatever state the window had before fullscreen.
            WindowState = beforeFullState;
        }
        if (mpvOvl != null) { mpvOvl.Full = on; MpvPlaceOverlay(); }
        if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsString(on ? "fullscreen:1" : "fullscreen:0");
    }

    void PostJs(Dictionary<string, object> msg)
    {
        // Messages are dropped silently until the WebView2 core exists.
        if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(msg));
    }

    // ---- libmpv, embedded by window handle into a panel of our own ----
    static string MpvDll { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libmpv-2.dll"); } }

    /// <summary>
    /// Bindings to the libmpv C API; strings cross as null-terminated UTF-8 byte arrays built by
    /// Utf8.
    /// </summary>
    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr mpv_create();
    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern int mpv_initialize(IntPtr h);
    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern int mpv_set_option_string(IntPtr h, byte[] name, byte[] value);
    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern int mpv_command(IntPtr h, IntPtr[] args);
    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern int mpv_observe_property(IntPtr h, ulong id, byte[] name, int format);
    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr mpv_wait_event(IntPtr h, double timeout);
    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern void mpv_terminate_destroy(IntPtr h);
    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern IntPtr mpv_get_property_string(IntPtr h, byte[] name);
    [DllImport("libmpv-2.dll", CallingConvention = CallingConvention.Cdecl)] static extern void mpv_free(IntPtr p);

    // mpv property as text (for names of track languages/titles). The string belongs to
    // mpv's allocator, so it is read through and released.
    string MpvProp(string name)
    {
        // Returns null when no player is open, or when mpv gives no string, such as for a property
        // that does not exist.
        if (mpvH == IntPtr.Zero) return null;
        IntPtr p = mpv_get_property_string(mpvH, Utf8(name));
        if (p == IntPtr.Zero) return null;
        string s = FromUtf8(p);
        mpv_free(p);
        return s;
    }

    // A human name for the current track: the language when known, else the title —
    // the raw "por" next to "English" was ugly.
    string MpvTrackName(string type)
    {
        // The language is lowercased and defaults to empty, so the prefix checks below never see
        // null.
        string lang = (MpvProp("current-tracks/" + type + "/lang") ?? "").ToLowerInvariant();
        string title = MpvProp("current-tracks/" + type + "/title");
        // With no language, no title and no id there is no current track of this type, and callers
        // fall back to their own default.
        if (lang == "" && title == null && MpvProp("current-tracks/" + type + "/id") == null) return null;
        // Two-letter prefixes and some three-letter codes map to fixed display names. For example,
        // por gives Português, eng gives Inglês through the en prefix, and kor matches none.
        string n = lang.StartsWith("pt") || lang == "por" || lang == "pob" ? "Português"
                 : lang.StartsWith("en") ? "Inglês" : lang.StartsWith("es") || lang == "spa" ? "Espanhol"
                 : lang.StartsWith("fr") ? "Francês" : lang.StartsWith("ja") || lang == "jpn" ? "Japonês"
                 : lang.StartsWith("it") ? "Italiano" : lang.StartsWith("de") || lang == "ger" ? "Alemão" : null;
        // The fallback order is the title, then the raw code in upper case (kor becomes KOR), then
        // Faixa followed by the track id.
        return n ?? (!string.IsNullOrEmpty(title) ? title : (lang != "" ? lang.ToUpperInvariant() : "Faixa " + MpvProp("current-tracks/" + type + "/id")));
    }

    /// <summary>
    /// Appends the terminating zero byte that the C API expects.
    /// </summary>
    static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }
    static string FromUtf8(IntPtr p)
    {
        if (p == IntPtr.Zero) return null;
        // Counts the bytes up to the terminating zero, then copies and decodes just those as
        // UTF-8.
        int n = 0;
        while (Marshal.ReadByte(p, n) != 0) n++;
        byte[] b = new byte[n];
        Marshal.Copy(p, b, 0, n);
        return Encoding.UTF8.GetString(b);
    }

    /// <summary>
    /// Passes the arguments as a null-terminated array of unmanaged UTF-8 strings. The extra last
    /// slot stays IntPtr.Zero as the terminator, and mpv's return code is not checked.
    /// </summary>
    static void MpvCmd(IntPtr h, params string[] args)
    {
        if (h == IntPtr.Zero) return;
        IntPtr[] ptrs = new IntPtr[args.Length + 1];
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                byte[] b = Utf8(args[i]);
                ptrs[i] = Marshal.AllocHGlobal(b.Length);
                Marshal.Copy(b, 0, ptrs[i], b.Length);
            }
            mpv_command(h, ptrs);
        }
        finally
        {
            // Frees each string even when an allocation or the call throws; slots not yet
            // allocated are still zero and are skipped.
            for (int i = 0; i < args.Length; i++) if (ptrs[i] != IntPtr.Zero) Marshal.FreeHGlobal(ptrs[i]);
        }
    }

    void MpvOpen(string url, string title, double start, bool live, string sub, string next)
    {
        // Reports closed with end error at once when there is no URL or libmpv-2.dll is absent, so
        // the page does not wait on a player that cannot start.
        if (string.IsNullOrEmpty(url) || !File.Exists(MpvDll))
        {
            mpvEnd = "error";
            PostJs(MpvState("closed"));
            return;
        }
        // Any previous player is stopped synchronously first, so only one handle and one event
        // thread exist at a time.
        MpvStopNow();

        // The video surface (a plain panel) lives on the form; the overlay is a window of its own.
        if (mpvBox == null)
        {
            // The controls are built once and reused; the event handlers below are attached only
            // here, so they do not pile up on later opens.
            mpvBox = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            mpvVideo = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            mpvBox.Controls.Add(mpvVideo);
            Controls.Add(mpvBox);
            // The overlay loads its assets from the web folder beside the executable.
            mpvOvl = new MpvOverlay(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web"));
            mpvOvl.OnAction = MpvAction;
            // The overlay reports a seek as a fraction; for example, 0.25 becomes seek 25
            // absolute-percent. Invariant culture keeps a comma decimal from reaching mpv.
            mpvOvl.OnSeek = (f) => MpvCmd(mpvH, "seek", (f * 100).ToString("0.###", CultureInfo.InvariantCulture), "absolute-percent");
            mpvOvl.OnActivity = () => MpvShowCtl(true);
            // Track menus are built on demand from mpv's live track list.
            mpvOvl.Tracks = MpvTrackList;
            mpvTimer.Tick += (s, e) => MpvTick();
            mpvBox.Resize += (s, e) => MpvPlaceOverlay();
            Move += (s, e) => MpvPlaceOverlay();
            Resize += (s, e) => MpvPlaceOverlay();
        }
        mpvBox.Visible = true;
        mpvBox.BringToFront();
        // Focus goes back to the web view so keys keep reaching the page, which forwards playback
        // keys as mpvKey.
        web.Focus();

        // Per-open state is reset here; a null mpvEnd means the end is not known yet.
        mpvPos = start;
        mpvDur = 0;
        mpvEnd = null;
        mpvUser = false;
        // Counting from now, the first pos report goes out after 10 s of progress events.
        mpvPosted = DateTime.Now;
        mpvFit = 0;
        mpvOvl.Title = title;
        mpvOvl.Live = live;
        mpvOvl.Pos = start;
        mpvOvl.Dur = 0;
        mpvOvl.Paused = false;
        mpvOvl.Muted = false;
        mpvOvl.Full = full;
        mpvOvl.HasSubs = false;
        mpvOvl.AudioName = "";
        mpvOvl.Speed = 1;
        mpvOvl.MenuOpen = false;
        // Volume -1 marks "not yet reported", which suppresses the volume toast for mpv's first
        // report.
        mpvOvl.Volume = -1;
        mpvOvl.Locked = false;
        mpvOvl.SleepAt = DateTime.MinValue;
        mpvOvl.SleepEnd = false;
        mpvOvl.Sub = sub;
        // Live streams get no next-episode label.
        mpvOvl.NextLabel = live ? "" : next;
        mpvOvl.NextOff = false;

        IntPtr h;
        // A missing or unloadable DLL throws here and is treated like a failed create.
        try { h = mpv_create(); }
        catch { h = IntPtr.Zero; }
        if (h == IntPtr.Zero)
        {
            mpvBox.Visible = false;
            mpvEnd = "error";
            PostJs(MpvState("closed"));
            return;
        }

        string inputConf = Path.Combine(dataDir, "mpv-input.conf");
        // The bindings file is rewritten in the data folder on every open and read by mpv through
        // input-conf.
        File.WriteAllText(inputConf, MpvInput);
        var opts = new List<KeyValuePair<string, string>>();
        Action<string, string> opt = (k, v) => opts.Add(new KeyValuePair<string, string>(k, v));
        // wid makes mpv draw into the inner panel's native window instead of opening its own.
        opt("wid", mpvVideo.Handle.ToInt64().ToString());
        opt("osc", "no");                 // its own OSD/controls are disabled: we draw ours
        opt("osd-bar", "no");             //   (also removed the dark bands above the image)
        opt("osd-level", "0");
        opt("input-default-bindings", "no");
        // Keys pressed while the video window has focus go to mpv's input, so the bindings apply
        // there too.
        opt("input-vo-keyboard", "yes");
        opt("input-conf", inputConf);
        opt("hwdec", "auto-safe");
        // With keep-open off and idle on, mpv emits END_FILE at the end and stays alive; the loop
        // then sends quit itself.
        opt("keep-open", "no");
        opt("idle", "yes");
        opt("force-window", "yes");
        opt("cursor-autohide", "1500");
        opt("cache", "yes");
        opt("demuxer-max-bytes", "150MiB");
        opt("demuxer-readahead-secs", "20");
        opt("network-timeout", "30");
        opt("ytdl", "no");
        // Preferred audio and subtitle languages in order, with the Portuguese variants first.
        opt("alang", "pt,por,pob,pt-BR");
        opt("slang", "pt,por,pob,pt-BR");
        opt("user-agent", "IxlaVo/" + Program.Version + " (Windows)");
        // Identifies the device on mpv's HTTP requests with the same id the web view sends.
        opt("http-header-fields", "X-Device-Id: " + deviceId);
        opt("force-media-title", string.IsNullOrEmpty(sub) ? title : title + " · " + sub);
        // Start positions of 5 s or less begin from the top; fractions are truncated, so 125.7
        // becomes start 125.
        if (start > 5) opt("start", ((int)start).ToString());
        // A saved brightness below 1 maps to a negative mpv brightness; for example, 0.85 gives
        // -15.
        if (mpvOvl.Bright < 1.0f) opt("brightness", ((int)Math.Round((mpvOvl.Bright - 1f) * 100)).ToString());
        // For live streams, ffmpeg's demuxer is told to reconnect dropped connections, waiting up
        // to 5 s between tries.
        if (live) opt("stream-lavf-o", "reconnect=1,reconnect_streamed=1,reconnect_delay_max=5");
        // Options must be set before mpv_initialize; a failure on a single option is ignored.
        foreach (var kv in opts) mpv_set_option_string(h, Utf8(kv.Key), Utf8(kv.Value));

        // On a failed initialize the handle is destroyed here, since no loop will ever own it.
        if (mpv_initialize(h) < 0)
        {
            mpv_terminate_destroy(h);
            mpvBox.Visible = false;
            mpvEnd = "error";
            PostJs(MpvState("closed"));
            return;
        }
        // Property ids 1–5 only label the changes. MpvLoop dispatches by name and format (5
        // double, 3 flag), not by id.
        mpv_observe_property(h, 1, Utf8("time-pos"), 5);
        mpv_observe_property(h, 2, Utf8("duration"), 5);
        mpv_observe_property(h, 3, Utf8("pause"), 3);
        mpv_observe_property(h, 4, Utf8("mute"), 3);
        mpv_observe_property(h, 5, Utf8("volume"), 5);

        // mpvH is set before the thread starts, so callbacks from the first events already match
        // it.
        mpvH = h;
        // The loop captures its own handle h, which it keeps using even after mpvH moves on to a
        // newer player.
        Thread t = new Thread(delegate() { MpvLoop(h); });
        t.IsBackground = true;
        t.Name = "mpv";
        mpvThread = t;
        t.Start();
        MpvCmd(h, "loadfile", url);

        // The current cursor becomes the baseline, so the timer reacts only to later movement.
        mpvCursor = Cursor.Position;
        mpvCtlOn = false;
        mpvTimer.Start();
        MpvPlaceOverlay();
        MpvShowCtl(true);            // opening always starts with the controls shown
    }

    // mpv's own thread: wait for events, marshal everything back to the form.
    void MpvLoop(IntPtr h)
    {
        for (;;)
        {
            // A timeout of -1 waits without limit; the thread leaves only on SHUTDOWN, which
            // follows a quit command.
            IntPtr evp = mpv_wait_event(h, -1);
            // mpv_event is read by offsets: the event id at 0 and the data pointer at 16 on
            // 64-bit.
            int id = Marshal.ReadInt32(evp, 0);
            if (id == 1) break;                                                  // shutdown
            IntPtr data = Marshal.ReadIntPtr(evp, 16);

            if (id == 22 && data != IntPtr.Zero)        // PROPERTY_CHANGE
            {
                // mpv_event_property has the name pointer at 0, the format at 8 and the value
                // pointer at 16. A null value means the property is unavailable, so it is skipped.
                string name = FromUtf8(Marshal.ReadIntPtr(data, 0));
                int fmt = Marshal.ReadInt32(data, 8);
                IntPtr val = Marshal.ReadIntPtr(data, 16);
                if (val == IntPtr.Zero) continue;
                // Values are read on this thread because event memory is valid only until the next
                // mpv_wait_event; only copies travel to the UI thread.
                if (fmt == 3) { bool on = Marshal.ReadInt32(val) != 0; Ui(delegate { MpvFlag(h, name, on); }); }      // MPV_FORMAT_FLAG
                else if (fmt == 5) { double v = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(val)); Ui(delegate { MpvProgress(h, name, v); }); } // MPV_FORMAT_DOUBLE
            }
            else if (id == 16 && data != IntPtr.Zero)   // CLIENT_MESSAGE (input-conf script-message)
            {
                // mpv_event_client_message has the argument count at 0 and a pointer to the
                // argument array at 8; only the first argument is used.
                int n = Marshal.ReadInt32(data, 0);
                IntPtr argsp = Marshal.ReadIntPtr(data, 8);
                string first = n > 0 ? FromUtf8(Marshal.ReadIntPtr(argsp, 0)) : null;
                Ui(delegate
                {
                    // Messages from a player that has already been replaced are ignored.
                    if (h != mpvH) return;
                    if (first == "astro-close") MpvClose(true);
                    else if (first == "astro-full") SetFull(!full);
                });
            }
            else if (id == 7 && data != IntPtr.Zero)    // END_FILE
            {
                // The end-file reason at offset 0 maps 0 to eof, 4 to error, and anything else to
                // quit.
                int reason = Marshal.ReadInt32(data, 0);
                string why = reason == 0 ? "eof" : reason == 4 ? "error" : "quit";
                // The reason is applied only if nothing set mpvEnd first, so an earlier error
                // stays.
                Ui(delegate { if (h == mpvH && mpvEnd == null) mpvEnd = why; });
                // Quit is sent from this thread because the idle player would otherwise stay
                // alive; SHUTDOWN then ends the loop.
                MpvCmd(h, "quit");
            }
            else if (id == 8)               // FILE_LOADED
            {
                // Once the file is loaded, the page learns playback began, and the overlay's
                // subtitle flag and audio name are refreshed.
                Ui(delegate { if (h == mpvH) { PostJs(MpvState("playing")); MpvTracks(); } });
            }
        }
        // Queued after the loop exits, so the handle is destroyed on the UI thread, and only if it
        // is still the current player.
        Ui(delegate { MpvFinished(h); });
    }

    /// <summary>
    /// Posts to the UI thread without waiting; if the form has no handle, or the post throws, the
    /// action is dropped.
    /// </summary>
    void Ui(Action a) { try { if (IsHandleCreated) BeginInvoke(a); } catch { } }

    void MpvProgress(IntPtr h, string name, double v)
    {
        if (h != mpvH) return;
        if (name == "time-pos") { mpvPos = v; mpvOvl.Pos = v; }
        else if (name == "duration") { mpvDur = v; mpvOvl.Dur = v; }
        else if (name == "volume")
        {
            // A toast shows only for a change of more than half a point after the first report, so
            // mpv's initial volume and rounding noise stay quiet.
            if (mpvOvl.Volume >= 0 && Math.Abs(mpvOvl.Volume - v) > 0.5) { mpvOvl.Toast(mpvOvl.L("Volume") + " " + (int)Math.Round(v) + "%"); MpvShowCtl(true); }
            mpvOvl.Volume = v;
        }
        mpvOvl.Dirty = true;
        // Throttles pos reports to the page to one every 10 s, however often mpv sends progress.
        if ((DateTime.Now - mpvPosted).TotalSeconds >= 10) { mpvPosted = DateTime.Now; PostJs(MpvState("pos")); }
    }

    void MpvFlag(IntPtr h, string name, bool on)
    {
        if (h != mpvH) return;
        // A pause change from any source brings up the controls.
        if (name == "pause") { mpvOvl.Paused = on; MpvShowCtl(true); }
        else if (name == "mute") mpvOvl.Muted = on;
        mpvOvl.Dirty = true;
    }

    void MpvTracks()
    {
        int count;
        // A missing or unparsable count leaves zero, so no tracks are scanned.
        int.TryParse(MpvProp("track-list/count") ?? "0", out count);
        bool subs = false;
        for (int i = 0; i < count; i++)
            if (MpvProp("track-list/" + i + "/type") == "sub") subs = true;
        mpvOvl.HasSubs = subs;
        // Padrão is the fallback audio name when no track name can be made.
        mpvOvl.AudioName = MpvTrackName("audio") ?? "Padrão";
        mpvOvl.Dirty = true;
    }

    // A control the overlay reported. Everything here runs on the form's thread.
    // Play/pause ignores a repeat within 400 ms, so one press that reaches both the
    // overlay and the web view does not toggle twice.
    void MpvAction(string a)
    {
        if (mpvH == IntPtr.Zero) return;
        // hide returns before the show below, so it is the only action that does not reveal the
        // controls.
        if (a == "hide") { MpvShowCtl(false); return; }
        MpvShowCtl(true);
        // Closing from the overlay counts as a user close.
        if (a == "back") MpvClose(true);
        else if (a == "pp")
        {
            if ((DateTime.Now - mpvLastPP).TotalMilliseconds > 400)
            {
                mpvLastPP = DateTime.Now;
                MpvCmd(mpvH, "cycle", "pause");
            }
        }
        else if (a == "rew") MpvCmd(mpvH, "seek", "-10");
        else if (a == "fwd") MpvCmd(mpvH, "seek", "10");
        else if (a == "prev" || a == "next")
        {
            // On live streams prev and next change channel in the page, with d as +1 or -1. On
            // files, prev seeks to 0 and next asks for the next episode only when one is labelled.
            if (mpvOvl.Live) PostJs(new Dictionary<string, object> { { "ev", "mpvNav" }, { "d", a == "next" ? 1 : -1 } });
            else if (a == "prev") MpvCmd(mpvH, "seek", "0", "absolute");
            else if (mpvOvl.NextLabel != "") PostJs(new Dictionary<string, object> { { "ev", "mpvNext" } });
        }
        else if (a == "nextgo")
        {
            if (mpvOvl.NextLabel != "") PostJs(new Dictionary<string, object> { { "ev", "mpvNext" } });
        }
        else if (a == "nextoff")
        {
            // Turning next off also clears the label, so later next presses do nothing; the page
            // is told as well.
            mpvOvl.NextOff = true;
            mpvOvl.NextLabel = "";
            PostJs(new Dictionary<string, object> { { "ev", "mpvNextOff" } });
            MpvPlaceOverlay();
        }
        else if (a == "volup" || a == "voldown")
        {
            // An unknown volume counts as 100, and the step is clamped to 0–100. For example, 98
            // with volup becomes 100, and 3 with voldown becomes 0.
            double cur = mpvOvl.Volume < 0 ? 100 : mpvOvl.Volume;
            int vol = (int)Math.Max(0, Math.Min(100, Math.Round(cur) + (a == "volup" ? 5 : -5)));
            MpvCmd(mpvH, "set", "volume", vol.ToString());
            // Raising the volume above zero also unmutes.
            if (vol > 0 && mpvOvl.Muted) MpvCmd(mpvH, "set", "mute", "no");
        }
        else if (a == "vol" && mpvOvl.VolSet >= 0)
        {
            // VolSet is the slider value from the overlay; a negative value means none and skips
            // this branch.
            MpvCmd(mpvH, "set", "volume", mpvOvl.VolSet.ToString());
            if (mpvOvl.VolSet > 0 && mpvOvl.Muted) MpvCmd(mpvH, "set", "mute", "no");
        }
        else if (a == "cc")
        {
            MpvCmd(mpvH, "cycle", "sub");
            // sid is read right after cycling; null or no means subtitles are now off.
            string sid = MpvProp("sid");
            mpvOvl.Toast(sid == null || sid == "no" ? "Legenda desligada" : "Legenda: " + (MpvTrackName("sub") ?? "ligada"));
        }
        else if (a == "aud")
        {
            MpvCmd(mpvH, "cycle", "audio");
            mpvOvl.AudioName = MpvTrackName("audio") ?? "Padrão";
            mpvOvl.Toast("Áudio: " + mpvOvl.AudioName);
        }
        else if (a == "spd")
        {
            // Speeds cycle 1, 1.25, 1.5, 2, 0.5, 0.75 and wrap. A speed not in the list gives
            // index -1, so the cycle restarts at 1.0.
            int i = Array.IndexOf(Speeds, mpvOvl.Speed);
            mpvOvl.Speed = Speeds[(i + 1) % Speeds.Length];
            MpvCmd(mpvH, "set", "speed", mpvOvl.Speed.ToString(CultureInfo.InvariantCulture));
        }
        else if (a == "fs") SetFull(!full);
        else if (a == "pip") SetMini(!mini);
        else if (a == "bright") MpvCmd(mpvH, "set", "brightness", ((int)Math.Round((mpvOvl.Bright - 1f) * 100)).ToString());
        else if (a == "drag") DragWindow();
        else if (a.StartsWith("spd:"))
        {
            // Speed picked from a menu entry such as spd:1.5; it is parsed with invariant culture
            // and sent to mpv unchanged.
            mpvOvl.Speed = double.Parse(a.Substring(4), CultureInfo.InvariantCulture);
            MpvCmd(mpvH, "set", "speed", a.Substring(4));
        }
        else if (a.StartsWith("aud:")) MpvCmd(mpvH, "set", "aid", a.Substring(4));
        else if (a.StartsWith("sub:")) MpvCmd(mpvH, "set", "sid", a.Substring(4));
        else if (a.StartsWith("ep:")) PostJs(new Dictionary<string, object> { { "ev", "mpvEp" }, { "id", a.Substring(3) } });
        else if (a == "fit")
        {
            // Cycles 0→1→2→0: fit keeps the aspect with no crop, zoom fills the box with panscan
            // 1.0, and stretch drops the aspect.
            mpvFit = (mpvFit + 1) % 3;
            MpvCmd(mpvH, "set", "keepaspect", mpvFit == 2 ? "no" : "yes");
            MpvCmd(mpvH, "set", "panscan", mpvFit == 1 ? "1.0" : "0.0");
            mpvOvl.Toast(mpvOvl.L(new string[] { "Ajustar", "Ampliar", "Esticar" }[mpvFit]));
        }
    }

    // The row of series or seasons sent with the open.
    void MpvSeriesInfo(Dictionary<string, object> m)
    {
        // Nothing happens when the overlay was never built, as when MpvOpen returned before
        // creating it.
        if (mpvOvl == null) return;
        // Labels and seasons are rebuilt on each open, so data from a previous series never
        // carries over.
        mpvOvl.Labels = new Dictionary<string, string>();
        object lab;
        if (m.TryGetValue("lab", out lab) && lab is Dictionary<string, object>)
            foreach (var kv in (Dictionary<string, object>)lab) mpvOvl.Labels[kv.Key] = kv.Value as string;
        mpvOvl.Seasons = new List<KeyValuePair<string, List<EpItem>>>();
        object eps;
        // eps is a list of seasons, each with a name n and its own eps list of episodes.
        if (m.TryGetValue("eps", out eps) && eps is IEnumerable)
            foreach (object s in (IEnumerable)eps)
            {
                var sd = s as Dictionary<string, object>;
                if (sd == null) continue;
                var list = new List<EpItem>();
                object items; sd.TryGetValue("eps", out items);
                if (items is IEnumerable)
                    foreach (object it in (IEnumerable)items)
                    {
                        var ep = it as Dictionary<string, object>;
                        if (ep == null) continue;
                        object v;
                        // Each episode needs id and t keys; img, progress p and seen flag w are
                        // optional and default to empty, 0 and false.
                        list.Add(new EpItem { Id = Convert.ToString(ep["id"]), Title = Convert.ToString(ep["t"]),
                            Img = ep.TryGetValue("img", out v) ? Convert.ToString(v) : "",
                            Prog = ep.TryGetValue("p", out v) && v != null ? Convert.ToDouble(v) : 0,
                            Seen = ep.TryGetValue("w", out v) && v is bool && (bool)v });
                    }
                mpvOvl.Seasons.Add(new KeyValuePair<string, List<EpItem>>(Convert.ToString(sd["n"]), list));
            }
        // The current episode id, or empty when it was not sent.
        mpvOvl.CurrentEp = m.TryGetValue("cur", out eps) ? Convert.ToString(eps) : "";
        mpvOvl.Dirty = true;
    }

    // The panel's track menus, built from mpv's own track list: [id, name, selected].
    List<string[]> MpvTrackList(string type)
    {
        var list = new List<string[]>();
        int count; int.TryParse(MpvProp("track-list/count") ?? "0", out count);
        // n counts tracks of this type only; it is the number shown in Faixa %d for tracks with no
        // language or title.
        int n = 0;
        for (int i = 0; i < count; i++)
        {
            if (MpvProp("track-list/" + i + "/type") != type) continue;
            n++;
            string lang = (MpvProp("track-list/" + i + "/lang") ?? "").ToLowerInvariant();
            string title = MpvProp("track-list/" + i + "/title");
            // SDH and forced variants are separate mpv tracks; the language comes first
            // and the track's own title is appended to tell them apart.
            string name = lang.StartsWith("pt") || lang == "por" || lang == "pob" ? mpvOvl.L("Português")
                        : lang.StartsWith("en") ? mpvOvl.L("Inglês") : lang.StartsWith("es") || lang == "spa" ? mpvOvl.L("Espanhol")
                        : lang.StartsWith("fr") ? mpvOvl.L("Francês") : lang.StartsWith("ja") || lang == "jpn" ? mpvOvl.L("Japonês")
                        : lang.StartsWith("it") ? mpvOvl.L("Italiano") : lang.StartsWith("de") || lang == "ger" ? mpvOvl.L("Alemão") : null;
            // Unknown languages fall back to the title, then the upper-case code, then a numbered
            // name. Known ones get the title appended when it differs, as in Inglês · SDH.
            if (name == null) name = !string.IsNullOrEmpty(title) ? title : (lang != "" ? lang.ToUpperInvariant() : mpvOvl.L("Faixa %d", n));
            else if (!string.IsNullOrEmpty(title) && title != name) name = name + " · " + title;
            // Each row is the id, the display name, and "1" when selected or empty when not.
            list.Add(new string[] { MpvProp("track-list/" + i + "/id"), name,
                MpvProp("track-list/" + i + "/selected") == "yes" ? "1" : "" });
        }
        return list;
    }

    // Position (or hide) the overlay over the video box.
    void MpvPlaceOverlay()
    {
        if (mpvOvl == null) return;
        // CardOn is recorded here so MpvTick can detect a change since the last placement.
        mpvCard = mpvOvl.CardOn;
        // The overlay shows only while a player is open, the video is visible and the window is
        // not minimized, and only when either the controls or a card is on.
        bool show = mpvH != IntPtr.Zero && mpvBox.Visible && (mpvCtlOn || mpvCard) && WindowState != FormWindowState.Minimized;
        if (!show) { if (mpvOvl.Visible) mpvOvl.Hide(); return; }
        // The overlay is a separate top-level window, so it takes the video box's rectangle in
        // screen coordinates.
        Rectangle r = mpvBox.RectangleToScreen(mpvBox.ClientRectangle);
        // The controls scale with the window, tracking the video height between
        // 0.8× and 1× the screen scale.
        float scale; using (var g = CreateGraphics()) scale = g.DpiX / 96f; // real screen scale (125%/150%/200%), not a guess from the size
        // For example, at 150% scale a 1080-pixel-tall box gives 1080/1.5/760 ≈ 0.95, so UiScale ≈
        // 1.42. Below 608 logical pixels the factor floors at 0.8, and in PiP it is fixed at 0.7.
        mpvOvl.UiScale = mini ? scale * 0.7f : scale * Math.Max(0.8f, Math.Min(1f, r.Height / scale / 760f));
        mpvOvl.ShowCtl = mpvCtlOn;
        mpvOvl.Full = full;
        // Bounds are assigned only when they differ.
        if (mpvOvl.Bounds != r) mpvOvl.Bounds = r;
        // Shown as owned by the form, so it stays above it.
        if (!mpvOvl.Visible) mpvOvl.Show(this);
        mpvOvl.Render();
    }

    // Controls fade as one: hidden while watching, shown whenever the window is
    // active and the cursor moves over the video.
    void MpvShowCtl(bool on)
    {
        // Any show request restarts the 3 s idle clock, even when the controls are already shown;
        // only a real change places the overlay again.
        if (on) mpvMoved = DateTime.Now;
        if (on == mpvCtlOn) return;
        mpvCtlOn = on;
        MpvPlaceOverlay();
    }

    void MpvTick()
    {
        if (mpvH == IntPtr.Zero || !mpvBox.Visible) return;
        Point p = Cursor.Position;
        if (p != mpvCursor)
        {
            mpvCursor = p;
            // Movement counts only inside the video box, and only while this window is active or
            // the player is in PiP.
            if (mpvBox.RectangleToScreen(mpvBox.ClientRectangle).Contains(p) && (Form.ActiveForm == this || mini)) MpvShowCtl(true);
        }
        // Auto-hides after 3 s idle unless paused, dragging, dimming or a menu is open.
        if (mpvCtlOn && !mpvOvl.Paused && !mpvOvl.Dragging && !mpvOvl.Dimming && !mpvOvl.MenuOpen && (DateTime.Now - mpvMoved).TotalSeconds >= 3) MpvShowCtl(false);
        // When the sleep timer is due, playback pauses and the controls appear.
        if (mpvOvl.SleepDue())
        {
            MpvCmd(mpvH, "set", "pause", "yes");
            MpvShowCtl(true);
        }
        // MpvPlaceOverlay shows, hides and renders as needed, so the tick stops here.
        if (mpvOvl.CardOn != mpvCard) { MpvPlaceOverlay(); return; } // a popup card appeared or closed
        // Redraws only while something is visible and the overlay reports a change.
        if ((mpvCtlOn || mpvCard) && mpvOvl.Dirty) mpvOvl.Render();
    }

    Dictionary<string, object> MpvState(string state)
    {
        // The single event shape the page gets for playback: state is playing, pos or closed, and
        // end is empty while unknown.
        return new Dictionary<string, object>
        {
            { "ev", "mpv" }, { "state", state }, { "user", mpvUser }, { "end", mpvEnd ?? "" },
            { "pos", mpvPos }, { "dur", mpvDur },
        };
    }

    // Remote / keyboard playback commands the web UI forwards while mpv is open.
    void MpvKey(string k)
    {
        if (mpvH == IntPtr.Zero) return;
        MpvShowCtl(true);
        // The controls are shown before the lock check, so keys pressed while locked still bring
        // up the overlay.
        if (mpvOvl.Locked) return;   // the lock protects against stray remote keys too
        if (k == "pause") MpvCmd(mpvH, "cycle", "pause");
        else if (k == "fwd") MpvCmd(mpvH, "seek", "10");
        else if (k == "rew") MpvCmd(mpvH, "seek", "-10");
    }

    // Returns to the browser: mpv is asked to quit and its loop finishes the rest.
    void MpvClose(bool user)
    {
        if (mpvH == IntPtr.Zero) return;
        // PiP is left first, so the window is back to its ordinary size when the page returns.
        if (mini) SetMini(false);
        mpvUser = user;
        // Quit ends the loop, which queues MpvFinished to report closed.
        MpvCmd(mpvH, "quit");
    }

    // Synchronous shutdown: the handle is taken away first so late events are ignored,
    // then the loop gets up to two seconds to wind down.
    void MpvStopNow()
    {
        // Fields are cleared before quitting, so the pending MpvFinished and other callbacks see a
        // mismatched handle and do nothing; a player stopped this way never posts closed.
        IntPtr h = mpvH;
        Thread t = mpvThread;
        mpvH = IntPtr.Zero;
        mpvThread = null;
        mpvTimer.Stop();
        if (mpvOvl != null && mpvOvl.Visible) mpvOvl.Hide();
        if (h == IntPtr.Zero) return;
        MpvCmd(h, "quit");
        // the handle may be freed once the loop has wound down; after a timeout leaking one
        // tiny idle handle is the lesser evil versus destroying it under a running thread
        if (t == null || t.Join(2000)) mpv_terminate_destroy(h);
    }

    void MpvFinished(IntPtr h)
    {
        if (h != mpvH) return;                 // a newer file replaced it
        // Clearing the handle first makes any callback still queued for it a no-op.
        mpvH = IntPtr.Zero;
        mpvThread = null;
        mpv_terminate_destroy(h);
        // A quit with no earlier end event is reported as quit.
        if (mpvEnd == null) mpvEnd = "quit";
        mpvTimer.Stop();
        mpvCtlOn = false;
        if (mpvOvl.Visible) mpvOvl.Hide();
        mpvBox.Visible = false;
        web.Focus();
        PostJs(MpvState("closed"));
    }
}
