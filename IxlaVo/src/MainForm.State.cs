using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

partial class MainForm
{
    // The state file: a plain JSON object shared with the web UI (localStorage bridge).
    // It is what lets the account survive closing the window.
    string StateFile { get { return Path.Combine(dataDir, "dados.json"); } }

    void LoadState()
    {
        try { state = json.Deserialize<Dictionary<string, string>>(File.ReadAllText(StateFile, Encoding.UTF8)); }
        catch (Exception) { /* first run, or corrupt: start clean */ }
        if (state == null) state = new Dictionary<string, string>();
    }

    void SaveState()
    {
        try
        {
            string tmp = StateFile + ".tmp";
            File.WriteAllText(tmp, json.Serialize(state), Encoding.UTF8);
            if (File.Exists(StateFile)) File.Replace(tmp, StateFile, null);
            else File.Move(tmp, StateFile);
        }
        catch (Exception) { }
    }

    // The device identity the backend matches against the MAC/key it issued: a MAC-style
    // id (6 hex octets, locally administered unicast) and a 6-digit key, both derived from
    // a hash of a stable per-machine id. The id lives in a small file of its own.
    void LoadDevice()
    {
        string f = Path.Combine(dataDir, "device.json");
        try { deviceId = json.Deserialize<Dictionary<string, string>>(File.ReadAllText(f))["id"]; }
        catch (Exception) { }
        if (string.IsNullOrEmpty(deviceId))
        {
            // a stable, per-machine identifier where the OS offers one
            try
            {
                using (var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k != null) deviceId = k.GetValue("MachineGuid") as string;
            }
            catch (Exception) { }
            if (string.IsNullOrEmpty(deviceId)) deviceId = Guid.NewGuid().ToString();
            File.WriteAllText(f, json.Serialize(new Dictionary<string, string> { { "id", deviceId } }));
        }
        byte[] h;
        using (SHA256 s = SHA256.Create()) h = s.ComputeHash(Encoding.UTF8.GetBytes("bellezo-pc:" + deviceId));
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < 6; i++)
        {
            int b = i == 0 ? (h[0] & 0xFC) | 0x02 : h[i];     // locally administered, unicast
            if (i > 0) sb.Append(':');
            sb.Append(b.ToString("X2"));
        }
        mac = sb.ToString();
        long v = ((long)h[10] << 24) | ((long)h[11] << 16) | ((long)h[12] << 8) | h[13];
        key = (v % 1000000).ToString("D6");
    }

    // ---- the device header on the web view's outgoing http(s) requests ----

    void OnWebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        string u = e.Request.Uri;
        if (u.StartsWith("http") && u.IndexOf("bellezo", StringComparison.OrdinalIgnoreCase) < 0)
            e.Request.Headers.SetHeader("X-Device-Id", deviceId);
    }
}
