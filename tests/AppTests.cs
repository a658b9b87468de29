/*
 * Drives a shown MainForm through the App harness: each test queues lines with Send, pumps the
 * form's messages until the expected text turns up in the captured console output, and then checks
 * that text or the form's own properties. Lines written as JSON are the page's messages, while
 * plain words such as GET, FULL, CRASH ask the browser layer for a request, a fullscreen change or
 * a failure. All App instances share one temporary data folder, so what one App saves is read back
 * by the next.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

// IxlaVo.exe's jobs through MainForm, with the stand-in as the browser.
public class AppTests
{
    [Fact]
    public void StartInjectsDeviceAndStateThenOpensThePage()
    {
        using (var app = new App())
        {
            // The injected script assigns one JSON object with the device record first and the
            // saved state after it.
            Assert.Matches("script window.__astro = \\{\"device\":\\{\"id\":\"[^\"]+\",\"mac\":", app.Output);
            Assert.Contains(",\"state\":{", app.Output);
            // The navigate line pairs the page address with the local file it maps to, joined by
            // an arrow; everything after "navigate " is taken and both ends are checked.
            string nav = Regex.Match(app.Output, "navigate (.*)").Groups[1].Value;
            Assert.StartsWith("https://app.bellezo/index.html -> ", nav);
            Assert.EndsWith(Path.Combine("web", "index.html"), nav.Trim());
            // The script line has to be printed before the navigate line.
            Assert.True(app.Output.IndexOf("script ") < app.Output.IndexOf("navigate "));
        }
    }

    [Fact]
    public void SavedStateSurvivesTheNextStartAndSetWithoutValueRemoves()
    {
        string file = Path.Combine(App.DataDir, "dados.json");
        using (var app = new App())
        {
            // Setting a key and then sending the same key with no v must drop it, so "gone" may
            // not reach the file.
            app.Send("{\"cmd\":\"set\",\"k\":\"gone\",\"v\":\"1\"}");
            app.Send("{\"cmd\":\"set\",\"k\":\"gone\"}");
            app.Send("{\"cmd\":\"set\",\"k\":\"session\",\"v\":\"abc\"}");
            // Polled rather than checked after closing, because the session value has to be
            // written while the form is still open.
            app.Pump(() => File.Exists(file) && File.ReadAllText(file).Contains("\"session\":\"abc\""), 5000, "session not saved at once");
            Assert.DoesNotContain("gone", File.ReadAllText(file));
        }
        // A fresh App reads the file back and must carry the session into the injected state.
        using (var app = new App())
            Assert.Matches("\"state\":\\{[^}]*\"session\":\"abc\"", app.Output);
    }

    [Fact]
    public void DeviceIdentityIsStableMacFormAndSixDigitKey()
    {
        string first, second;
        // The mac and key sit next to each other in the device JSON, so one match captures both
        // for comparison across two starts.
        using (var app = new App()) first = Regex.Match(app.Output, "\"mac\":\"[^\"]+\",\"key\":\"[^\"]+\"").Value;
        using (var app = new App()) second = Regex.Match(app.Output, "\"mac\":\"[^\"]+\",\"key\":\"[^\"]+\"").Value;
        Assert.Equal(first, second);
        var m = Regex.Match(first, "^\"mac\":\"([0-9A-F]{2})(:[0-9A-F]{2}){5}\",\"key\":\"\\d{6}\"$");
        Assert.True(m.Success, first);
        // Bit 1 of the first octet must be set and bit 0 clear: 0x02 and 0x06 give 2 and pass,
        // 0x03 gives 3 and 0x00 gives 0 and fail.
        Assert.Equal(0x02, Convert.ToInt32(m.Groups[1].Value, 16) & 0x03);   // locally administered, unicast
    }

    [Fact]
    public void DeviceHeaderGoesToOtherHostsOnly()
    {
        using (var app = new App())
        {
            // The browser layer prints each request it makes with the headers the form added.
            app.Send("GET http://example.test/a");
            Assert.Matches("request http://example.test/a headers \\{X-Device-Id: [^}]+\\}", app.WaitFor("request http://example.test/a"));
            app.Send("GET https://api.bellezo/b");
            // A request to the app's own API host must carry an empty header set.
            Assert.Contains("request https://api.bellezo/b headers {}", app.WaitFor("request https://api.bellezo/b"));
        }
    }

    [Fact]
    public void FullscreenAndMiniLeaveEachOther()
    {
        using (var app = new App())
        {
            var f = app.Form;
            app.Send("{\"cmd\":\"fullscreen\"}");
            app.WaitFor("message fullscreen:1");
            Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
            // The output length taken here makes later waits and checks look only at what comes
            // after it.
            int at = app.Output.Length;
            app.Send("{\"cmd\":\"mini\"}");
            app.WaitFor("message mini:1", at);
            Assert.Contains("message fullscreen:0", app.Output.Substring(at));
            Assert.True(f.TopMost);
            var wa = Screen.FromControl(f).WorkingArea;      // bottom right, small
            // Bottom right means the right edge stays inside the working area while left and top
            // both lie past its middle.
            Assert.True(f.Bounds.Right <= wa.Right && f.Left > wa.Width / 2 && f.Top > wa.Height / 2, f.Bounds.ToString());
            at = app.Output.Length;
            // A fullscreen request from the browser side must also drop mini mode and its TopMost.
            app.Send("FULL 1");
            app.WaitFor("message fullscreen:1", at);
            Assert.Contains("message mini:0", app.Output.Substring(at));
            Assert.False(f.TopMost);
            app.Send("{\"cmd\":\"fullscreen\",\"on\":false}");
            app.WaitFor("message fullscreen:0", at);
            // Leaving fullscreen brings back the normal sizable border.
            Assert.Equal(FormBorderStyle.Sizable, f.FormBorderStyle);
        }
    }

    [Fact]
    public void ClipAnswersTheClipboardCutAt4000()
    {
        using (var app = new App())
        {
            Clipboard.SetText(new string('x', 4100));
            app.Send("{\"cmd\":\"clip\"}");
            // The reply goes to the page as a json line with ev clip; the group counts only x
            // characters, so 4100 in must give 4000 out.
            string text = Regex.Match(app.WaitFor("json {\"ev\":\"clip\""), "\"ev\":\"clip\",\"text\":\"(x*)\"").Groups[1].Value;
            Assert.Equal(4000, text.Length);
        }
    }

    // The native player through MainForm with Debian's libmpv, under Xvfb.
    [Fact]
    public void PlaybackPostsPlayingThenClosedAtTheEnd()
    {
        using (var app = new App())
        {
            // A three-second generated test source, so the clip ends on its own.
            app.Send("{\"cmd\":\"mpv\",\"url\":\"av://lavfi:testsrc=duration=3\",\"title\":\"T\"}");
            app.WaitFor("\"state\":\"playing\"");
            // Waits up to 20 seconds from the start of the output, long enough for the whole clip
            // to play out.
            string closed = Regex.Match(app.WaitFor("\"state\":\"closed\"", 0, 20000), "json (.*\"state\":\"closed\".*)").Value;
            Assert.Contains("\"end\":\"eof\"", closed);
            Assert.Contains("\"user\":false", closed);
        }
    }

    [Fact]
    public void StopClosesByTheUserAndNoUrlIsAnError()
    {
        using (var app = new App())
        {
            // Thirty seconds long, so playback is still running when the stop arrives.
            app.Send("{\"cmd\":\"mpv\",\"url\":\"av://lavfi:testsrc=duration=30\",\"title\":\"T\"}");
            app.WaitFor("\"state\":\"playing\"");
            app.Send("{\"cmd\":\"mpvStop\"}");
            Assert.Matches("\"state\":\"closed\",\"user\":true", app.WaitFor("\"state\":\"closed\""));
            int at = app.Output.Length;
            // An empty url must still post a closed state, with end set to error.
            app.Send("{\"cmd\":\"mpv\",\"url\":\"\"}");
            Assert.Contains("\"end\":\"error\"", app.WaitFor("\"state\":\"closed\"", at).Substring(at));
        }
    }

    [Fact]
    public void BrowserCrashReloadsThePageAndLogsTheError()
    {
        using (var app = new App())
        {
            // The browser layer reports its process as exited; the form must reload the page and
            // append the failure to erros.log.
            app.Send("CRASH");
            app.WaitFor("reload https://app.bellezo/index.html");
            Assert.Contains("WebView2 ProcessFailed: BrowserProcessExited", File.ReadAllText(Path.Combine(App.DataDir, "erros.log")));
        }
    }

    [Fact]
    public void RemoteKeysPauseUnlessLocked()
    {
        using (var app = new App())
        {
            app.Send("{\"cmd\":\"mpv\",\"url\":\"av://lavfi:testsrc=duration=30\",\"title\":\"T\"}");
            app.WaitFor("\"state\":\"playing\"");
            // The overlay sits in a private MainForm field, read by reflection.
            var ovl = (MpvOverlay)typeof(MainForm).GetField("mpvOvl", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(app.Form);
            app.Send("{\"cmd\":\"mpvKey\",\"k\":\"pause\"}");
            app.Pump(() => ovl.Paused, 5000, "not paused");
            ovl.Locked = true;
            app.Send("{\"cmd\":\"mpvKey\",\"k\":\"pause\"}");
            // The clip reply marks that the lines queued before it have been read; the sleep and
            // message pump then give a late pause time to land.
            app.Send("{\"cmd\":\"clip\"}");
            app.WaitFor("\"ev\":\"clip\"");
            System.Threading.Thread.Sleep(500);
            Application.DoEvents();
            // Still paused means the second pause key was ignored while locked.
            Assert.True(ovl.Paused);
        }
    }
}
