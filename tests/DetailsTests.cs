/*
 * Tests the Details diagnostics window, the VPN start and stop scripts and the translated texts.
 * Each test creates a GuiTests over the shared GuiServiceFixture and uses its Start, LogIn and
 * Protocol helpers; Dispose passes on to it, so the main window and its poller are shut down after
 * every test. Private controls, fields and handlers are reached by name with Gui.Field and
 * Gui.Call, and every touch of the UI is wrapped in Gui.Do, Gui.Get or Gui.Post, Post being used
 * where the action opens a window the test then waits for. Tests that change process-wide settings
 * (PATH, service config values, the i18n culture) restore them in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using daltavel;
using veltanex;
using Xunit;

namespace veltanex.tests {
    /// <summary>
    /// The Details window, the VPN scripts, the web interface item and the texts.
    /// </summary>
    [Collection("gui")]
    public class DetailsTests : IDisposable {
        /// <summary>
        /// Supplies the main window and its helpers; these tests have no Main of their own.
        /// </summary>
        readonly GuiTests main;

        public DetailsTests(GuiServiceFixture fixture) {
            main = new GuiTests(fixture);
        }

        public void Dispose() {
            main.Dispose();
        }

        /// <summary>
        /// Walks the tree one level per path entry, taking the first node whose text starts with
        /// it; First throws if a level has no match. Tests read a node's collected content from its
        /// Name; callers run this inside Gui.Get.
        /// </summary>
        static TreeNode Node(Details d, params string[] path) {
            TreeNodeCollection nodes = Gui.Field<TreeView>(d, "treeView").Nodes;
            TreeNode node = null;
            foreach (string text in path) {
                node = nodes.Cast<TreeNode>().First(n => n.Text.StartsWith(text));
                nodes = node.Nodes;
            }
            return node;
        }

        [Fact]
        public void DetailsCollectSearchSaveAndClose() {
            Main m = main.Start();
            main.LogIn();
            Details d;
            // processes that end while the report lists them are skipped, the rest is collected
            var churn = System.Diagnostics.Process.Start("sh", "-c 'while :; do sleep 0.005 & sleep 0.005 & sleep 0.005; done'");
            try {
                // Ctrl+D on the main window opens Details; Post returns at once so Gui.Open can
                // wait for the window.
                Gui.Post(() => Gui.Call(m, "Main_KeyDown", m, new KeyEventArgs(Keys.Control | Keys.D)));
                d = Gui.Open<Details>();
                // Collection is over when the Update button is enabled again and the tree has more
                // than three top nodes.
                Assert.True(Gui.WaitFor(() => Gui.Field<Button>(d, "updateBtn").Enabled && Gui.Field<TreeView>(d, "treeView").Nodes.Count > 3));
            } finally {
                churn.Kill();
            }
            // The process dump lists this test's own process as its ID followed by " (".
            Assert.Contains(System.Diagnostics.Process.GetCurrentProcess().Id + " (", Gui.Get(() => Node(d, "System", "Process-Dump").Name));
            Assert.Contains("Host Name", Gui.Get(() => Node(d, "System", "IP-Config").Name));
            Assert.Contains("WTSGetActiveConsoleSessionId: ", Gui.Get(() => Node(d, "System", "Session-Dump").Name));
            Assert.Contains("Logged in", Gui.Get(() => Node(d, "GUI-Protocol").Name));
            Assert.Equal("127.0.0.2", Gui.Get(() => Node(d, "veltanex Infos", "veltanex IP").Name));
            Assert.Contains("<STATE", Gui.Get(() => Node(d, "veltanex Infos", "veltanex xml").Name));
            Assert.Contains("VeltanexIP = 127.0.0.2", Gui.Get(() => Node(d, "Configuration", "Service Config").Name));

            // search: every hit, forward and back
            Gui.Do(() => {
                Gui.Field<TextBox>(d, "searchField").Text = "127.0.0.2";
                // Enter in the search field runs the search; the status label then shows the hit
                // count and the pattern.
                Gui.Call(d, "searchField_KeyPress", d, new KeyPressEventArgs('\r'));
            });
            Assert.True(Gui.WaitFor(() => Gui.Field<ToolStripStatusLabel>(d, "searchResultLbl").Text.StartsWith("Search: ")));
            int hits = Gui.Get(() => Gui.Field<int>(d, "_hits"));
            Assert.True(hits > 1);
            Assert.Equal("Search: " + hits + " Results (127.0.0.2)", Gui.Get(() => Gui.Field<ToolStripStatusLabel>(d, "searchResultLbl").Text));
            // Forward moves the current hit index to 1 and backward brings it back to 0.
            Gui.Do(() => Gui.Call(d, "searchforward_Click", d, EventArgs.Empty));
            Assert.Equal(1, Gui.Get(() => Gui.Field<int>(d, "_searchCount")));
            Gui.Do(() => Gui.Call(d, "searchbackward_Click", d, EventArgs.Empty));
            Assert.Equal(0, Gui.Get(() => Gui.Field<int>(d, "_searchCount")));
            // after an invalid pattern a node can still be chosen
            Gui.Do(() => {
                // "(" is not a valid pattern, so the search fails; the tree must still accept a
                // selection afterwards.
                Gui.Field<TextBox>(d, "searchField").Text = "(";
                Gui.Call(d, "searchPicture_Click", d, EventArgs.Empty);
                Gui.Field<TreeView>(d, "treeView").SelectedNode = Node(d, "GUI-Protocol");
            });
            Assert.Equal("GUI-Protocol", Gui.Get(() => Gui.Field<TreeView>(d, "treeView").SelectedNode.Text));

            string file = Path.Combine(Gui.Home, "report.txt");
            Gui.Do(() => {
                // The dialog is never shown: the file name is set and the FileOk handler called
                // directly, which writes the report.
                Gui.Field<SaveFileDialog>(d, "saveFileDialog").FileName = file;
                Gui.Call(d, "saveFileDialog_FileOk", d, new System.ComponentModel.CancelEventArgs());
            });
            string report = File.ReadAllText(file);
            Assert.StartsWith("veltanex state report", report);
            // Each entry is written in the report as its node's text, " => " and its content.
            Assert.Contains("IP-Config => " + Gui.Get(() => Node(d, "System", "IP-Config").Name), report);
            Gui.Do(() => Gui.Call(d, "closeBtn_Click", d, EventArgs.Empty));
            Assert.True(Gui.WaitFor(() => !d.Visible));
        }

        [Fact]
        public void DetailsCollectOffTheUiThread() {
            Main m = main.Start();
            main.LogIn();
            // an ipconfig that runs until the test lets it end
            string bin = Path.Combine(Gui.Home, "slow-bin"), started = Path.Combine(bin, "started"), go = Path.Combine(bin, "go");
            Directory.CreateDirectory(bin);
            // The fake ipconfig marks its start, polls every 0.1 s for go, then prints one line.
            File.WriteAllText(Path.Combine(bin, "ipconfig"), "#!/bin/sh\ntouch " + started + "\nwhile [ ! -e " + go + " ]; do sleep 0.1; done\necho slow ipconfig\n");
            // ACCESSPERMS grants read, write and execute to everyone, so the script can be run.
            Mono.Unix.Native.Syscall.chmod(Path.Combine(bin, "ipconfig"), Mono.Unix.Native.FilePermissions.ACCESSPERMS);
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepending the folder makes this ipconfig win the PATH lookup over any real one.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try {
                Details d = null;
                // collected from the window's start, then again with Update
                foreach (Action collect in new Action[] {
                    () => Gui.Post(() => Gui.Call(m, "Main_KeyDown", m, new KeyEventArgs(Keys.Control | Keys.D))),
                    () => Gui.Do(() => Gui.Field<Button>(d, "updateBtn").PerformClick()) }) {
                    collect();
                    // while it collects, the window answers and its tree stays empty
                    Assert.True(Harness.WaitUntil(() => File.Exists(started)));
                    var answered = new System.Threading.ManualResetEvent(false);
                    // The event is set only when the UI thread handles the posted action, so this
                    // proves the window still answers while ipconfig blocks.
                    Gui.Post(() => answered.Set());
                    Assert.True(answered.WaitOne(10000));
                    d = Gui.Open<Details>();
                    Assert.Equal(0, Gui.Get(() => Gui.Field<TreeView>(d, "treeView").Nodes.Count));
                    Assert.StartsWith("Collecting information", Gui.Get(() => Gui.Field<ToolStripStatusLabel>(d, "currentPathLbl").Text));
                    // Creating go lets the script print and exit, so collection finishes.
                    File.WriteAllText(go, "");
                    Assert.True(Gui.WaitFor(() => Gui.Field<Button>(d, "updateBtn").Enabled));
                    Assert.Equal("slow ipconfig", Gui.Get(() => Node(d, "System", "IP-Config").Name.Trim()));
                    // Both marker files go away so the second round blocks again.
                    File.Delete(go);
                    File.Delete(started);
                }
                Gui.Do(() => d.Close());
            } finally {
                Environment.SetEnvironmentVariable("PATH", path);
                // Writing go here ends a script still waiting, even if an assertion failed.
                File.WriteAllText(go, "");
            }
        }

        [Fact]
        public void VpnScriptsRunOnConnectAndDisconnect() {
            string log = Path.Combine(Gui.Home, "vpn-scripts.log");
            VeltanexConfig config = VeltanexConfig.GetConfig();
            // the start script writes more than a pipe holds
            config.GuiOnVpnStart.Value = "head -c 200000 /dev/zero; echo up >> " + log;
            config.GuiOnVpnStop.Value = "echo down >> " + log;
            try {
                Main m = main.Start();
                main.LogIn();
                // the stop script runs whenever the VPN is down, the first time at the start
                Assert.True(Gui.WaitFor(() => main.Protocol().Contains("The StopVpn script ran")));
                Gui.Do(() => {
                    var box = Gui.Field<ComboBox>(m, "vpnBox");
                    box.SelectedItem = box.Items.Cast<CardNetwork>().First(n => n.ID == "v1");
                    Gui.Call(m, "vpnBox_SelectionChangeCommitted", box, EventArgs.Empty);
                });
                Gui.Post(() => Gui.Field<Button>(m, "vpnBtn").PerformClick());
                Assert.True(Gui.WaitFor(() => main.Protocol().Contains("The StartVpn script ran")));
                // One or more "down" lines from stop runs before the connect, then exactly one
                // "up".
                Assert.Matches("^(down\n)+up\n$", File.ReadAllText(log));
                // a script that fails is reported
                config.GuiOnVpnStop.Value = "echo down >> " + log + " && exit 3";
                // The VPN is stopped from outside the GUI, and the failure dialog is answered with
                // OK.
                Veltanex.StopConnection("vpn");
                Gui.Answer("The StopVpn script failed", DialogResult.OK);
                Assert.Contains("The StopVpn script failed", main.Protocol());
                Assert.EndsWith("up\ndown\n", File.ReadAllText(log));
                Veltanex.StopConnection("internet");
            } finally {
                // Empty values switch the scripts off again for the other tests.
                config.GuiOnVpnStart.Value = "";
                config.GuiOnVpnStop.Value = "";
            }
        }

        [Fact]
        public void TextsInEnglishAndGerman() {
            // The private static culture field picks the language for i18n.T; it is set by
            // reflection and put back in finally.
            var culture = typeof(i18n).GetField("culture", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            string before = (string)culture.GetValue(null);
            try {
                culture.SetValue(null, "de");
                Assert.Equal("Verbinden", i18n.T("Connect"));
                // A text with an argument has it filled in, here the profile name.
                Assert.Equal("Profil \"Lab\" wirklich löschen?", i18n.T("ConfirmDelete", "Lab"));
                Assert.Equal("WLAN", i18n.T("wifi"));
                Assert.Equal("Automatische Verbindung", i18n.T("AUTOCONNECT"));
                culture.SetValue(null, "en");
                Assert.Equal("Connect", i18n.T("Connect"));
                Assert.Equal("WiFi", i18n.T("wifi"));
                Assert.Equal("Bluetooth", i18n.T("bluetooth"));
                // An unknown key comes back as it is.
                Assert.Equal("no_such_key", i18n.T("no_such_key"));
            } finally {
                culture.SetValue(null, before);
            }
            // both languages know the same keys, with the same arguments
            var en = Resources_en_EN.ResourceManager.GetResourceSet(System.Globalization.CultureInfo.InvariantCulture, true, true).Cast<System.Collections.DictionaryEntry>().ToDictionary(e => (string)e.Key, e => (string)e.Value);
            var de = Resources_de_DE.ResourceManager.GetResourceSet(System.Globalization.CultureInfo.InvariantCulture, true, true).Cast<System.Collections.DictionaryEntry>().ToDictionary(e => (string)e.Key, e => (string)e.Value);
            Assert.Equal(en.Keys.OrderBy(k => k), de.Keys.OrderBy(k => k));
            foreach (var key in en.Keys) {
                // Only placeholders {0} to {3} are compared; a key using {4} or more would pass
                // unchecked.
                for (int i = 0; i < 4; i++) {
                    Assert.Equal(en[key].Contains("{" + i + "}"), de[key].Contains("{" + i + "}"));
                }
            }
        }
    }
}
