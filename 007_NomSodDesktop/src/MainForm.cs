/*
 * Keeps this machine paired with one profile on the hub, shows that pairing in a fixed dashboard
 * window and a tray icon, and runs a node.exe bridge in the background for as long as the app
 * lives. The pairing state lives in three fields (isPaired, currentProfileSlug,
 * currentProfileName), which are loaded from client-pairing.json before the UI is built. After
 * that load, every change to them goes through SaveConfig and then UpdateUIState, whether it comes
 * from the pair, rename and unlink dialogs or from the poller. The poller runs on a thread-pool
 * timer, so UpdateUIState marshals its control updates onto the UI thread. Closing the window only
 * hides it to the tray; ExitApp, or a close the user did not start, stops the bridge and ends the
 * app.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Net;

namespace NomSodDesktop
{
    public class MainForm : Form
    {
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        private Label statusBadge;
        private Label profileTitleLabel;
        private Label deviceLabel;
        private Button btnPair;
        private Button btnWebHub;
        private Button btnBrowseFolder;
        private Button btnRename;
        private Button btnUnlink;
        /// <summary>
        /// Bridge child process started once in the constructor. It is null when no entry script
        /// was found or the start threw, and it is killed on ExitApp or on any close that is not
        /// turned into hide-to-tray.
        /// </summary>
        private Process nodeProcess;
        /// <summary>
        /// Fires SyncWithServer on a thread-pool thread, first after 1 s and then every 3 s;
        /// ExitApp disposes it before the app ends.
        /// </summary>
        private System.Threading.Timer syncTimer;

        private string appDir;
        private string dataDir;
        private string configFile;

        private string currentMachineName;
        private bool isPaired = false;
        /// <summary>
        /// Empty when no profile is known, in which case SyncWithServer skips every check; the
        /// rename and unlink URLs are built from this value.
        /// </summary>
        private string currentProfileSlug = "";
        private string currentProfileName = "";
        private bool isClosingToTray = true; // False once the user explicitly chooses Exit

        // Base address of every hub request and page: NOMSOD_HUB_URL where set, else the public hub.
        private static readonly string hubUrl = (Environment.GetEnvironmentVariable("NOMSOD_HUB_URL") ?? "https://hub.example").TrimEnd('/');

        public MainForm()
        {
            currentMachineName = Environment.MachineName;
            appDir = AppDomain.CurrentDomain.BaseDirectory;
            // Per-user data folder under LocalApplicationData; it must exist before SaveConfig
            // writes the pairing file into it.
            dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NomSod");
            if (!Directory.Exists(dataDir)) Directory.CreateDirectory(dataDir);
            configFile = Path.Combine(dataDir, "client-pairing.json");

            // Order matters here. The loaded pairing state decides the initial labels and buttons
            // in InitializeUI, and the tray copies the form icon set there. The bridge start
            // reports failures through the tray icon, so it must come after InitializeTray.
            LoadSavedConfig();
            InitializeUI();
            InitializeTray();
            StartBackgroundNodeBridge();

            // Background poller to check if profile has been revoked/deleted/unlinked remotely (every 3s)
            syncTimer = new System.Threading.Timer(new TimerCallback(SyncWithServer), null, 1000, 3000);
        }

        /// <summary>
        /// Builds the header and dashboard once, taking each control's text, colour, position and
        /// enabled state from the loaded pairing state. UpdateUIState later changes the same
        /// properties and has to stay in step with these initial values.
        /// </summary>
        private void InitializeUI()
        {
            Text = "NomSod Desktop Client 🐱";
            Size = new Size(480, 520);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.FromArgb(11, 15, 23);
            ForeColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);

            // If the executable's icon cannot be read, the form keeps its default icon, which the
            // tray icon then reuses.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

            // Header
            Panel headerPanel = new Panel { Dock = DockStyle.Top, Height = 88, BackColor = Color.FromArgb(22, 29, 44) };
            Label title = new Label { Text = "NomSod Desktop Client 🐱", Font = new Font("Segoe UI", 15, FontStyle.Bold), ForeColor = Color.White, Location = new Point(24, 18), AutoSize = true };
            Label subtitle = new Label { Text = "Device Bridge for ChatGPT • " + currentMachineName, Font = new Font("Segoe UI", 9, FontStyle.Regular), ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(25, 50), AutoSize = true };
            
            headerPanel.Controls.Add(title);
            headerPanel.Controls.Add(subtitle);
            this.Controls.Add(headerPanel);

            // Main content panel
            Panel dashboardPanel = new Panel
            {
                Location = new Point(24, 104),
                Size = new Size(416, 350),
                BackColor = Color.FromArgb(18, 24, 38)
            };
            
            Label heading = new Label { Text = "DEVICE PAIRING & RELAY STATUS", Font = new Font("Segoe UI", 8, FontStyle.Bold), ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(20, 16), AutoSize = true };
            
            statusBadge = new Label { 
                Text = isPaired ? "🟢 Paired & Online (hub.example)" : "⚪ Unpaired (Click Link below)", 
                Font = new Font("Segoe UI", 11, FontStyle.Bold), 
                ForeColor = isPaired ? Color.FromArgb(16, 185, 129) : Color.FromArgb(245, 158, 11), 
                Location = new Point(20, 38), AutoSize = true 
            };

            profileTitleLabel = new Label { Text = isPaired ? "Profile: " + currentProfileName : "Profile: (None)", Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), ForeColor = Color.FromArgb(56, 189, 248), Location = new Point(20, 66), AutoSize = true };
            deviceLabel = new Label { Text = "Device Node: " + currentMachineName + (isPaired ? " (Locked)" : " (Unpaired)"), Font = new Font("Segoe UI", 8.5F, FontStyle.Regular), ForeColor = Color.FromArgb(148, 163, 184), Location = new Point(20, 90), AutoSize = true };

            btnPair = new Button
            {
                Text = "🔗 Link this PC to a Profile (Enter Token)",
                Location = new Point(20, 120),
                Size = new Size(376, 40),
                BackColor = Color.FromArgb(16, 185, 129),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Visible = !isPaired
            };
            btnPair.FlatAppearance.BorderSize = 0;
            btnPair.Click += (s, e) => PromptPairByToken();

            // When paired, the pair button is hidden and this button moves up into its slot at y
            // 120; when unpaired it sits below at y 166.
            btnWebHub = new Button
            {
                Text = "🌐 Open Web Hub (Projects & MCP URLs)",
                Location = new Point(20, isPaired ? 120 : 166),
                Size = new Size(376, 40),
                BackColor = isPaired ? Color.FromArgb(16, 185, 129) : Color.FromArgb(30, 41, 59),
                ForeColor = isPaired ? Color.White : Color.FromArgb(248, 250, 252),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnWebHub.FlatAppearance.BorderColor = Color.FromArgb(51, 65, 85);
            btnWebHub.Click += (s, e) => OpenWebHub();

            btnBrowseFolder = new Button
            {
                Text = "📂 Pick Local Project Folder...",
                Location = new Point(20, 212),
                Size = new Size(376, 36),
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.FromArgb(248, 250, 252),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnBrowseFolder.FlatAppearance.BorderColor = Color.FromArgb(51, 65, 85);
            btnBrowseFolder.Click += (s, e) => BrowseAndSelectFolder();

            // Unlink and rename act on currentProfileSlug, so both stay disabled until a pairing
            // exists.
            btnUnlink = new Button
            {
                Text = "🔓 Unlink PC",
                Location = new Point(20, 256),
                Size = new Size(182, 34),
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.FromArgb(248, 113, 113),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Enabled = isPaired
            };
            btnUnlink.FlatAppearance.BorderColor = Color.FromArgb(51, 65, 85);
            btnUnlink.Click += (s, e) => UnlinkCurrentDevice();

            btnRename = new Button
            {
                Text = "✏️ Rename Profile",
                Location = new Point(214, 256),
                Size = new Size(182, 34),
                BackColor = Color.FromArgb(30, 41, 59),
                ForeColor = Color.FromArgb(248, 250, 252),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Cursor = Cursors.Hand,
                Enabled = isPaired
            };
            btnRename.FlatAppearance.BorderColor = Color.FromArgb(51, 65, 85);
            btnRename.Click += (s, e) => PromptRenameProfile();

            Label footerNote = new Label { Text = "🔒 1 Machine = 1 Profile. Real-time 2-way sync with hub.example.", Font = new Font("Segoe UI", 8.5F, FontStyle.Italic), ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(20, 302), AutoSize = true };

            dashboardPanel.Controls.Add(heading);
            dashboardPanel.Controls.Add(statusBadge);
            dashboardPanel.Controls.Add(profileTitleLabel);
            dashboardPanel.Controls.Add(deviceLabel);
            dashboardPanel.Controls.Add(btnPair);
            dashboardPanel.Controls.Add(btnWebHub);
            dashboardPanel.Controls.Add(btnBrowseFolder);
            dashboardPanel.Controls.Add(btnUnlink);
            dashboardPanel.Controls.Add(btnRename);
            dashboardPanel.Controls.Add(footerNote);
            this.Controls.Add(dashboardPanel);

            // Window close intercept
            this.FormClosing += new FormClosingEventHandler(MainForm_FormClosing);
        }

        /// <summary>
        /// The tray menu mirrors the main actions, and its Exit item is how the user quits, since
        /// the window's close button only hides the form.
        /// </summary>
        private void InitializeTray()
        {
            trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("🐱 Open NomSod Dashboard", null, (s, e) => ShowForm());
            trayMenu.Items.Add("🌐 Open Web Hub (hub.example)", null, (s, e) => OpenWebHub());
            trayMenu.Items.Add("📂 Pick Project Folder...", null, (s, e) => BrowseAndSelectFolder());
            trayMenu.Items.Add(new ToolStripSeparator());
            trayMenu.Items.Add("❌ Exit NomSod", null, (s, e) => ExitApp());

            // Uses this.Icon, so InitializeUI must run first.
            trayIcon = new NotifyIcon
            {
                Text = TrayText(),
                Icon = this.Icon,
                ContextMenuStrip = trayMenu,
                Visible = true
            };

            trayIcon.DoubleClick += (s, e) => ShowForm(); // Double-click reopens window
        }

        /// <summary>
        /// NotifyIcon.Text takes at most 63 characters, so a long profile name is cut to fit.
        /// </summary>
        private string TrayText()
        {
            string text = "NomSod (นมสด 🐱) - " + (isPaired ? currentProfileName : "Unpaired");
            return text.Length > 63 ? text.Substring(0, 63) : text;
        }

        /// <summary>
        /// Quotes and backslashes escaped, so a value written between quotes stays one JSON string.
        /// </summary>
        private static string JsonEscape(string value)
        {
            // Backslashes are doubled before quotes are escaped; the other order would double the
            // backslash just added for each quote. Example: the input a"b\ becomes a\"b\\.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        private void ShowForm()
        {
            // Show undoes Hide, Normal restores a minimised window, and BringToFront raises it
            // over other windows.
            this.Show();
            this.WindowState = FormWindowState.Normal;
            this.BringToFront();
        }

        /// <summary>
        /// Only a user close (title bar X, Alt+F4) is turned into hide-to-tray. Shutdown,
        /// Application.Exit and Task Manager closes pass through and end the bridge.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (isClosingToTray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true; // Do not terminate! Only hide.
                this.Hide();
                trayIcon.ShowBalloonTip(3000, "NomSod 🐱", "NomSod is active in the background.", ToolTipIcon.Info);
            }
            else
            {
                // The bridge is killed only when the form really closes; the try covers the
                // process ending between the HasExited check and Kill.
                try { if (nodeProcess != null && !nodeProcess.HasExited) nodeProcess.Kill(); } catch {}
            }
        }

        private void ExitApp()
        {
            // Cleared first so that, if FormClosing runs for this close, it takes the kill branch
            // instead of cancelling.
            isClosingToTray = false; // Mark that user explicitly chose Exit
            // Disposing the timer stops further polls before the form goes away.
            try { syncTimer?.Dispose(); } catch {}
            try { if (nodeProcess != null && !nodeProcess.HasExited) nodeProcess.Kill(); } catch {}
            // Hidden so the icon is taken out of the notification area when the app quits.
            if (trayIcon != null) trayIcon.Visible = false;
            Application.Exit();
        }

        private void StartBackgroundNodeBridge()
        {
            try
            {
                string serverEntry = Path.Combine(appDir, "dist", "src", "http-sse-main.js");
                // Prefers the HTTP/SSE entry point and falls back to index.js. If neither exists
                // no bridge starts and nothing is reported; a failed start is shown on the tray.
                if (!File.Exists(serverEntry)) serverEntry = Path.Combine(appDir, "dist", "src", "index.js");
                if (File.Exists(serverEntry))
                {
                    // Because UseShellExecute is false, node.exe is found by the normal process
                    // search, which includes PATH. The entry path is quoted so a folder name with
                    // spaces stays one argument, and no console window is shown.
                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = "node.exe",
                        Arguments = "\"" + serverEntry + "\"",
                        WorkingDirectory = appDir,
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    nodeProcess = Process.Start(psi);
                }
            }
            catch (Exception e)
            {
                // Reached when node.exe cannot be found or started; the app keeps running without
                // a bridge.
                trayIcon.ShowBalloonTip(5000, "NomSod 🐱", "The background bridge did not start: " + e.Message, ToolTipIcon.Error);
            }
        }

        /// <summary>
        /// Invoke runs the updates on the UI thread and blocks the caller until they finish, which
        /// is what lets the timer thread call this. Every caller has already changed the pairing
        /// fields and called SaveConfig.
        /// </summary>
        private void UpdateUIState()
        {
            this.Invoke(new MethodInvoker(delegate
            {
                statusBadge.Text = isPaired ? "🟢 Paired & Online (hub.example)" : "⚪ Unpaired (Click Link below)";
                statusBadge.ForeColor = isPaired ? Color.FromArgb(16, 185, 129) : Color.FromArgb(245, 158, 11);
                profileTitleLabel.Text = isPaired ? "Profile: " + currentProfileName : "Profile: (None)";
                deviceLabel.Text = "Device Node: " + currentMachineName + (isPaired ? " (Locked)" : " (Unpaired)");
                btnPair.Visible = !isPaired;
                btnWebHub.Location = new Point(20, isPaired ? 120 : 166);
                btnWebHub.BackColor = isPaired ? Color.FromArgb(16, 185, 129) : Color.FromArgb(30, 41, 59);
                btnWebHub.ForeColor = isPaired ? Color.White : Color.FromArgb(248, 250, 252);
                btnUnlink.Enabled = isPaired;
                btnRename.Enabled = isPaired;
                if (trayIcon != null)
                    trayIcon.Text = TrayText();
            }));
        }

        /// <summary>
        /// Polls GET /api/profiles and reconciles local state with the entry whose slug matches
        /// currentProfileSlug, using plain substring search on compact JSON with no space after
        /// colons. There are three outcomes. If the slug is absent, the pairing, slug and name are
        /// all cleared. If the entry lacks "isPaired":true while the client is paired, only
        /// isPaired is cleared. Otherwise a changed name is adopted. Any failure, including a
        /// timeout after 3 s, is swallowed and the next tick retries.
        /// </summary>
        private void SyncWithServer(object state)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(hubUrl + "/api/profiles");
                req.Timeout = 3000;
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(res.GetResponseStream()))
                {
                    string body = reader.ReadToEnd();
                    // With no slug there is nothing to match, so no reconciliation happens.
                    if (!string.IsNullOrEmpty(currentProfileSlug))
                    {
                        string slugKey = "\"slug\":\"" + currentProfileSlug + "\"";
                        if (!body.Contains(slugKey))
                        {
                            // Profile completely deleted on server!
                            isPaired = false;
                            currentProfileSlug = "";
                            currentProfileName = "";
                            SaveConfig();
                            UpdateUIState();
                        }
                        else
                        {
                            int slugIdx = body.IndexOf(slugKey);
                            if (slugIdx != -1)
                            {
                                // The entry is cut from the last { before the slug key to the
                                // first } after it, which assumes the profile object has no nested
                                // braces. Example: in [{"slug":"a","name":"A","isPaired":true}]
                                // start is 1 and end is the closing } of that object, so entry is
                                // the whole object.
                                int start = body.LastIndexOf("{", slugIdx);
                                int end = body.IndexOf("}", slugIdx);
                                if (start != -1 && end != -1)
                                {
                                    string entry = body.Substring(start, end - start + 1);
                                    // Only the compact form "isPaired":true counts as paired; any
                                    // other value, or a missing key, reads as unpaired.
                                    bool remoteIsPaired = entry.Contains("\"isPaired\":true");
                                    // The name branch runs when the hub still lists the device as
                                    // paired, or when the client is already unpaired, so renames
                                    // made on the hub are picked up in both states.
                                    if (!remoteIsPaired && isPaired)
                                    {
                                        // Unlinked from Web Hub!
                                        isPaired = false;
                                        SaveConfig();
                                        UpdateUIState();
                                    }
                                    else if (entry.Contains("\"name\":"))
                                    {
                                        // 7 is the length of "name":, so the search for the
                                        // opening quote starts just after the key.
                                        int nIdx = entry.IndexOf("\"name\":") + 7;
                                        int nq1 = entry.IndexOf("\"", nIdx);
                                        int nq2 = entry.IndexOf("\"", nq1 + 1);
                                        if (nq1 != -1 && nq2 != -1)
                                        {
                                            string remoteName = entry.Substring(nq1 + 1, nq2 - nq1 - 1);
                                            if (remoteName != currentProfileName)
                                            {
                                                currentProfileName = remoteName;
                                                SaveConfig();
                                                UpdateUIState();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// Shows the hub's profile names as a hint, asks for a name or token, and posts it with
        /// this machine's name as both device id and device name. A success reply fills in slug and
        /// name, marks the client paired, saves and refreshes. A reply without "ok":true changes
        /// nothing and shows nothing. Both requests run on the UI thread, so the window waits for
        /// them, for up to 3 s and 6 s.
        /// </summary>
        private void PromptPairByToken()
        {
            // Collects every "name" value in the list response, in order, as a comma-separated
            // hint; for names test and work the prompt shows [test, work]. Any failure leaves the
            // list empty, and the plain prompt is used.
            string profilesList = "";
            try
            {
                HttpWebRequest reqList = (HttpWebRequest)WebRequest.Create(hubUrl + "/api/profiles");
                reqList.Timeout = 3000;
                using (HttpWebResponse resList = (HttpWebResponse)reqList.GetResponse())
                using (StreamReader reader = new StreamReader(resList.GetResponseStream()))
                {
                    string body = reader.ReadToEnd();
                    int idx = 0;
                    while ((idx = body.IndexOf("\"name\":", idx)) != -1)
                    {
                        int q1 = body.IndexOf("\"", idx + 7);
                        int q2 = body.IndexOf("\"", q1 + 1);
                        if (q1 != -1 && q2 != -1)
                        {
                            string pname = body.Substring(q1 + 1, q2 - q1 - 1);
                            if (!string.IsNullOrEmpty(profilesList)) profilesList += ", ";
                            profilesList += pname;
                        }
                        idx = q2 + 1;
                    }
                }
            }
            catch {}

            string prompt = "Enter Profile Name (e.g. test) or Pairing Token from Web Hub:";
            if (!string.IsNullOrEmpty(profilesList))
                prompt = "Available Profiles on Web Hub: [" + profilesList + "]\n\nEnter Profile Name or Pairing Token:";

            string token = Microsoft.VisualBasic.Interaction.InputBox(prompt, "Link this PC to Profile 🔗", "", -1, -1);
            // InputBox returns an empty string when cancelled, so a cancel and an empty entry both
            // end here.
            if (string.IsNullOrEmpty(token)) return;

            try
            {
                // The token is trimmed, so stray spaces around a pasted token are not sent, and it
                // is escaped so it stays one JSON string.
                string json = "{\"token\":\"" + JsonEscape(token.Trim()) + "\",\"deviceId\":\"" + currentMachineName + "\",\"deviceName\":\"" + currentMachineName + "\"}";
                byte[] data = System.Text.Encoding.UTF8.GetBytes(json);
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(hubUrl + "/api/pair-by-token");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.ContentLength = data.Length;
                req.Timeout = 6000;
                using (Stream stream = req.GetRequestStream())
                    stream.Write(data, 0, data.Length);

                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader reader = new StreamReader(res.GetResponseStream()))
                {
                    string resBody = reader.ReadToEnd();
                    if (resBody.Contains("\"ok\":true"))
                    {
                        // Slug and name come from the first "slug": and "name": keys in the reply;
                        // if a key is missing, the previous value is kept.
                        int sIdx = resBody.IndexOf("\"slug\":");
                        if (sIdx != -1)
                        {
                            int q1 = resBody.IndexOf("\"", sIdx + 7);
                            int q2 = resBody.IndexOf("\"", q1 + 1);
                            currentProfileSlug = resBody.Substring(q1 + 1, q2 - q1 - 1);
                        }
                        int nIdx = resBody.IndexOf("\"name\":");
                        if (nIdx != -1)
                        {
                            int q1 = resBody.IndexOf("\"", nIdx + 7);
                            int q2 = resBody.IndexOf("\"", q1 + 1);
                            currentProfileName = resBody.Substring(q1 + 1, q2 - q1 - 1);
                        }
                        isPaired = true;
                        SaveConfig();
                        UpdateUIState();
                        MessageBox.Show("Successfully linked this PC (" + currentMachineName + ") to profile '" + currentProfileName + "'! 🐱🎉", "Linked Successfully 🟢", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (WebException webEx) {
                string err = webEx.Message;
                // A non-success status arrives as a WebException with the response attached. When
                // its body has an "error" string, that text replaces the generic message; 8 is the
                // length of "error":.
                if (webEx.Response != null) {
                    try {
                        using (StreamReader reader = new StreamReader(webEx.Response.GetResponseStream())) {
                            string resBody = reader.ReadToEnd();
                            if (resBody.Contains("\"error\":")) {
                                int eIdx = resBody.IndexOf("\"error\":") + 8;
                                int q1 = resBody.IndexOf("\"", eIdx);
                                int q2 = resBody.IndexOf("\"", q1 + 1);
                                if (q1 != -1 && q2 != -1) err = resBody.Substring(q1 + 1, q2 - q1 - 1);
                            }
                        }
                    } catch {}
                }
                MessageBox.Show("Pairing failed: " + err, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception e) {
                MessageBox.Show("Pairing failed: " + e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads back what SaveConfig wrote. A missing or unreadable file leaves the defaults:
        /// unpaired, with an empty slug and name. isPaired is only ever set to true here.
        /// </summary>
        private void LoadSavedConfig()
        {
            try
            {
                if (File.Exists(configFile))
                {
                    string json = File.ReadAllText(configFile);
                    // Matches SaveConfig's "isPaired": true, written with a space after the colon.
                    if (json.Contains("\"isPaired\": true")) isPaired = true;
                    if (json.Contains("\"profileName\":"))
                    {
                        // 14 is the length of "profileName": and also of "profileSlug": below, so
                        // the quote search starts after the key and finds the value's own quotes.
                        int nIdx = json.IndexOf("\"profileName\":") + 14;
                        int q1 = json.IndexOf("\"", nIdx);
                        int q2 = json.IndexOf("\"", q1 + 1);
                        if (q1 != -1 && q2 != -1) currentProfileName = json.Substring(q1 + 1, q2 - q1 - 1);
                    }
                    if (json.Contains("\"profileSlug\":"))
                    {
                        int sIdx = json.IndexOf("\"profileSlug\":") + 14;
                        int q1 = json.IndexOf("\"", sIdx);
                        int q2 = json.IndexOf("\"", q1 + 1);
                        if (q1 != -1 && q2 != -1) currentProfileSlug = json.Substring(q1 + 1, q2 - q1 - 1);
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// Rewrites the whole file from the current fields each time. hubUrl and autoConnect are
        /// written as fixed values and are not read back by LoadSavedConfig. A failed write is
        /// ignored, so the file can lag behind the in-memory state until the next successful save.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                string json = "{\n" +
                              "  \"hubUrl\": \"wss://hub.example\",\n" +
                              "  \"profileSlug\": \"" + currentProfileSlug + "\",\n" +
                              "  \"profileName\": \"" + currentProfileName + "\",\n" +
                              "  \"deviceId\": \"" + currentMachineName + "\",\n" +
                              "  \"deviceName\": \"" + currentMachineName + "\",\n" +
                              "  \"isPaired\": " + (isPaired ? "true" : "false") + ",\n" +
                              "  \"autoConnect\": true\n" +
                              "}";
                File.WriteAllText(configFile, json);
            }
            catch {}
        }

        /// <summary>
        /// Lets the user pick a folder, copies its full path to the clipboard, and opens the hub's
        /// profiles page where the path can be pasted; cancelling the dialog does nothing.
        /// </summary>
        private void BrowseAndSelectFolder()
        {
            using (FolderBrowserDialog folderDialog = new FolderBrowserDialog())
            {
                folderDialog.Description = "Select a Project Folder on " + currentMachineName + " to bind with ChatGPT";
                folderDialog.ShowNewFolderButton = true;
                if (folderDialog.ShowDialog() == DialogResult.OK)
                {
                    string selectedPath = folderDialog.SelectedPath;
                    // Clipboard access needs an STA thread, which Main provides; the button and
                    // tray menu handlers that call this run on that thread.
                    Clipboard.SetText(selectedPath);
                    MessageBox.Show("Selected path:\n" + selectedPath + "\n\nPath copied to clipboard! You can now paste it when adding or editing a Project on the Web Hub.", "Folder Selected 📂", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    OpenWebHub();
                }
            }
        }

        /// <summary>
        /// Posts the trimmed name to /api/profiles/{slug}/rename with the slug URL-escaped. The
        /// response body is ignored, and any non-success status throws and is reported. Example:
        /// with the current name Work, entering "  Work " trims to Work and sends nothing.
        /// </summary>
        private void PromptRenameProfile()
        {
            string input = Microsoft.VisualBasic.Interaction.InputBox("Enter new name for profile:", "Rename Profile ✏️", currentProfileName, -1, -1);
            // The trimmed name is applied locally once the hub has taken it; a failure is shown and
            // the old name stays.
            if (!string.IsNullOrEmpty(input) && input.Trim() != currentProfileName)
            {
                string newName = input.Trim();
                try
                {
                    string json = "{\"name\":\"" + JsonEscape(newName) + "\"}";
                    byte[] data = System.Text.Encoding.UTF8.GetBytes(json);
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(hubUrl + "/api/profiles/" + Uri.EscapeDataString(currentProfileSlug) + "/rename");
                    req.Method = "POST"; req.ContentType = "application/json"; req.ContentLength = data.Length;
                    using (Stream stream = req.GetRequestStream()) stream.Write(data, 0, data.Length);
                    using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) { }
                    currentProfileName = newName;
                }
                catch (Exception e)
                {
                    MessageBox.Show("Rename failed: " + e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                SaveConfig();
                UpdateUIState();
                MessageBox.Show("Profile name updated to: " + currentProfileName, "NomSod", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Local state becomes unpaired only once the hub has taken the unlink; a failure is shown
        /// and the pairing stays. The slug is kept, so the poller keeps checking that profile.
        /// </summary>
        private void UnlinkCurrentDevice()
        {
            if (MessageBox.Show("Are you sure you want to unlink this PC from profile '" + currentProfileName + "'?", "Unlink Profile", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try
                {
                    // Sends an empty-body POST to /api/profiles/{slug}/unlink; any non-success
                    // status throws a WebException and is shown by the catch below.
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(hubUrl + "/api/profiles/" + Uri.EscapeDataString(currentProfileSlug) + "/unlink");
                    req.Method = "POST";
                    req.ContentLength = 0;
                    using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) { }
                }
                catch (Exception e)
                {
                    MessageBox.Show("Unlink failed: " + e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                isPaired = false;
                SaveConfig();
                UpdateUIState();
                MessageBox.Show("This PC has been unlinked from the profile. You can now pair with another profile.", "Unlinked 🔓", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// UseShellExecute hands the /web/profiles URL to the shell, so it opens in the default
        /// browser; a failure to launch is ignored.
        /// </summary>
        private void OpenWebHub()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo { FileName = hubUrl + "/web/profiles", UseShellExecute = true };
                Process.Start(psi);
            }
            catch {}
        }
    }
}
