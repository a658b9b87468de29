// Stand-in for the WebView2 control and its Edge browser runtime, which don't exist under Mono.
// Only the members that IxlaVo calls, in the real package's shapes. It renders nothing (the
// control paints the address it was last sent to): it prints one line for each thing the page
// would receive, and reads one line from standard input for each thing the page or browser does:
//   {...}          a message the page posts (WebMessageReceived)
//   GET <url>      a request the page makes (WebResourceRequested, then its headers are printed)
//   NEW <url>      window.open (NewWindowRequested)
//   FULL 1|0       the page's element enters or leaves fullscreen
//   CRASH          a browser process failure (ProcessFailed)
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Fixed text in this stub; the real call reports the installed runtime's version.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) { return "0.0 (IxlaVo's WebView2 stand-in)"; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // Always succeeds at once and ignores every argument in this stub, unlike the real
            // call, which fails when no runtime is installed.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// Every setting here starts false or null and none has any effect; in the real control the
    /// booleans default to true and UserAgent holds the browser's default string.
    /// </summary>
    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }

    public class CoreWebView2HttpRequestHeaders
    {
        internal readonly SortedDictionary<string, string> All = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public void SetHeader(string name, string value) { All[name] = value; }
    }

    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri) { Uri = uri; }
        public string Uri { get; set; }
        public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(string uri) { Request = new CoreWebView2WebResourceRequest(uri); }
        public CoreWebView2WebResourceRequest Request { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2
    {
        readonly Control owner;
        readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> filters = new List<string>();
        string uri;

        internal CoreWebView2(Control owner, TextReader input)
        {
            this.owner = owner;
            var t = new Thread(delegate()
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    string l = line.Trim();
                    if (l == "") continue;
                    try { owner.BeginInvoke(new Action(delegate { Input(l); })); }
                    catch (Exception) { return; }   // the window is gone
                }
            });
            t.IsBackground = true;
            t.Name = "webview2-stand-in";
            t.Start();
        }

        static void Out(string s) { Console.WriteLine("webview: " + s); }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public bool ContainsFullScreenElement { get; private set; }
        public string Source { get { return uri; } }

        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // accessKind is ignored in this stub; only the folder is kept, to resolve Navigate
            // targets.
            hosts[hostName] = folderPath;
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { filters.Add(uri); }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            Out("script " + javaScript);
            return Task.FromResult(Guid.NewGuid().ToString());
        }

        public void Navigate(string uri)
        {
            this.uri = uri;
            string file = null;
            Uri u;
            if (System.Uri.TryCreate(uri, UriKind.Absolute, out u) && hosts.ContainsKey(u.Host))
                file = Path.Combine(hosts[u.Host], Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
            Out("navigate " + uri + (file == null ? "" : " -> " + file + (File.Exists(file) ? "" : " (missing)")));
            owner.Invalidate();
        }

        public void Reload() { Out("reload " + uri); }
        public void PostWebMessageAsString(string webMessageAsString) { Out("message " + webMessageAsString); }
        public void PostWebMessageAsJson(string webMessageAsJson) { Out("json " + webMessageAsJson); }

        // A filter is a URI with * standing for any run of characters.
        bool Matches(string url)
        {
            foreach (string f in filters)
                if (System.Text.RegularExpressions.Regex.IsMatch(url, "^" + System.Text.RegularExpressions.Regex.Escape(f).Replace("\\*", ".*") + "$"))
                    return true;
            return false;
        }

        void Input(string l)
        {
            if (l.StartsWith("{"))
            {
                if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(l));
            }
            else if (l.StartsWith("GET "))
            {
                var e = new CoreWebView2WebResourceRequestedEventArgs(l.Substring(4).Trim());
                if (Matches(e.Request.Uri) && WebResourceRequested != null) WebResourceRequested(this, e);
                var h = new List<string>();
                foreach (var kv in e.Request.Headers.All) h.Add(kv.Key + ": " + kv.Value);
                Out("request " + e.Request.Uri + " headers {" + string.Join("; ", h) + "}");
            }
            else if (l.StartsWith("NEW "))
            {
                var e = new CoreWebView2NewWindowRequestedEventArgs(l.Substring(4).Trim());
                if (NewWindowRequested != null) NewWindowRequested(this, e);
                Out("new window " + e.Uri + (e.Handled ? " handled" : " not handled"));
            }
            else if (l == "FULL 1" || l == "FULL 0")
            {
                ContainsFullScreenElement = l == "FULL 1";
                if (ContainsFullScreenElementChanged != null) ContainsFullScreenElementChanged(this, null);
            }
            else if (l == "CRASH")
            {
                if (ProcessFailed != null) ProcessFailed(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = CoreWebView2ProcessFailedKind.BrowserProcessExited });
            }
            else Out("unknown input: " + l);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public WebView2() { ForeColor = Color.Silver; }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, Console.In);
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string s = "WebView2 (stand-in): " + (CoreWebView2 == null ? "" : CoreWebView2.Source);
            TextRenderer.DrawText(e.Graphics, s, Font, new Point(12, 12), ForeColor);
        }
    }
}
