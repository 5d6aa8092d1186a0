/*
 * Drives the NomSod desktop client against a pairing file written into a per-instance temporary
 * data folder. One test builds the main form in-process and reads the texts of its controls. The
 * other runs the client exe beside a hub process, then waits for the hub's rename, unlink and
 * profile change to be written back into that file. Both point XDG_DATA_HOME at the folder, so the
 * client reads and writes ConfigFile there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using NomSodDesktop;
using Xunit;

public class NomSodDesktopTests
{
    private readonly string dataHome = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    private string ConfigFile { get { return Path.Combine(dataHome, "NomSod", "client-pairing.json"); } }

    /// <summary>
    /// The file as the client's SaveConfig writes it for a paired PC.
    /// </summary>
    private void SavePairedConfig(string profileName = "Demo")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        // The newline and two-space layout matter: WaitForConfig looks for multi-line substrings,
        // so the client's own rewrite has to keep this shape for them to match.
        File.WriteAllText(ConfigFile, "{\n  \"hubUrl\": \"wss://hub.example\",\n  \"profileSlug\": \"demo\",\n  \"profileName\": \"" + profileName + "\",\n  \"deviceId\": \"" + Environment.MachineName + "\",\n  \"deviceName\": \"" + Environment.MachineName + "\",\n  \"isPaired\": true,\n  \"autoConnect\": true\n}");
    }

    /// <summary>
    /// Walks depth-first, each control before its children, so controls inside nested containers
    /// are found too.
    /// </summary>
    private static IEnumerable<Control> AllControls(Control parent)
    {
        foreach (Control control in parent.Controls)
        {
            yield return control;
            foreach (Control child in AllControls(control)) yield return child;
        }
    }

    [Fact]
    public void StartsWithTheSavedPairing()
    {
        SavePairedConfig();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        // No hub answers here, so each sync leaves the loaded state as it is.
        Environment.SetEnvironmentVariable("NOMSOD_HUB_URL", "http://127.0.0.1:9");
        using (MainForm form = new MainForm())
        {
            List<string> texts = AllControls(form).Select(control => control.Text).ToList();
            Assert.Contains("🟢 Paired & Online (hub.example)", texts);
            Assert.Contains("Profile: Demo", texts);
            // The token button still exists on a paired PC, but it is hidden.
            Assert.Contains("🔗 Link this PC to a Profile (Enter Token)", AllControls(form).Where(control => !control.Visible).Select(control => control.Text));
        }
        // A name longer than the tray tooltip takes still starts the client.
        SavePairedConfig(new string('n', 60));
        using (MainForm form = new MainForm())
        {
            Assert.Contains("Profile: " + new string('n', 60), AllControls(form).Select(control => control.Text));
        }
    }

    private static Process StartHub(int port, string profile)
    {
        Process hub = ProgramRun.Start("NomSodHub.exe", port + " " + profile);
        // Blocks until the hub prints its listening line, so the posts that follow are sent to a
        // hub that is already accepting connections.
        while (!hub.StandardOutput.ReadLine().StartsWith("NomSod hub stand-in listening", StringComparison.Ordinal)) { }
        return hub;
    }

    private static string Post(int port, string path, string body)
    {
        using (WebClient client = new WebClient())
        {
            return client.UploadString("http://127.0.0.1:" + port + path, body);
        }
    }

    private void WaitForConfig(string text)
    {
        Stopwatch waited = Stopwatch.StartNew();
        // Polls every 250 ms and fails the test once 20 seconds have passed without the text
        // appearing.
        while (!File.ReadAllText(ConfigFile).Contains(text))
        {
            Assert.True(waited.ElapsedMilliseconds < 20000, "the client's config never showed " + text);
            Thread.Sleep(250);
        }
    }

    [Fact]
    public void SyncBringsRemoteRenameUnlinkAndDeletion()
    {
        // Binding to port 0 makes the system pick a free port, which is released again so the hub
        // can take it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Process hub = StartHub(port, "Demo");
        Process client = null;
        try
        {
            // The pairing is registered under the same device id that SavePairedConfig writes,
            // before the client starts, so the client's syncs find this PC paired.
            Post(port, "/api/pair-by-token", "{\"token\":\"Demo\",\"deviceId\":\"" + Environment.MachineName + "\",\"deviceName\":\"pc\"}");
            SavePairedConfig();
            client = ProgramRun.Start("NomSodDesktop.exe", "", new Dictionary<string, string>
            {
                { "XDG_DATA_HOME", dataHome },
                { "NOMSOD_HUB_URL", "http://127.0.0.1:" + port }
            });
            Post(port, "/api/profiles/demo/rename", "{\"name\":\"Renamed\"}");
            // Checks that the rename changed only the profile name and kept the device fields and
            // the paired flag.
            WaitForConfig("\"profileName\": \"Renamed\",\n  \"deviceId\": \"" + Environment.MachineName + "\",\n  \"deviceName\": \"" + Environment.MachineName + "\",\n  \"isPaired\": true");
            Post(port, "/api/profiles/demo/unlink", "");
            WaitForConfig("\"isPaired\": false");
            hub.Kill();
            hub.WaitForExit();
            // A restarted hub that serves another profile no longer knows "demo", and the client
            // then clears its slug.
            hub = StartHub(port, "Other");
            WaitForConfig("\"profileSlug\": \"\"");
        }
        finally
        {
            // Kills both processes even when a wait fails; by this point hub is the restarted
            // process if the restart was reached.
            if (client != null) client.Kill();
            hub.Kill();
        }
    }
}
