/*
 * Drives the GUI client's main window against the service of GuiServiceFixture, step by step as a
 * user would. The constructor logs the service out and switches to the user, so every test begins
 * at AUTH_REQUIRED; Start makes the Main window on the UI thread, and LogIn fills in the login
 * dialog and waits for READY. Tests read the window's state from private fields (currentState,
 * internetState, vpnState, protocolSource) through Gui.Field, press buttons and menu items with
 * PerformClick, and call private handlers by name with Gui.Call. Gui.Post is used where a click
 * opens a modal dialog, which the test then finds with Gui.Open or answers with Gui.Answer.
 * Dispose stops the poller, closes any windows it still opens, closes Main and switches back to
 * root. f.Hold(true) keeps a started connection or job from finishing so that in-between states
 * can be seen, and every test releases it in finally.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using daltavel;
using veltanex;
using Xunit;

namespace veltanex.tests {
    /// <summary>
    /// Shares the "gui" collection with DetailsTests, so the two never run at once and use one
    /// GuiServiceFixture.
    /// </summary>
    [Collection("gui")]
    public class GuiTests : IDisposable {
        readonly GuiServiceFixture f;
        /// <summary>
        /// Null until Start, which lets Dispose skip shutdown when a test never opened a window.
        /// </summary>
        Main main;

        public GuiTests(GuiServiceFixture fixture) {
            f = fixture;
            // Done as root before switching user, so no login from an earlier test is left.
            Veltanex.Logout();
            Gui.AsUser();
        }

        public void Dispose() {
            if (main != null) {
                // The poller is taken from Main on the UI thread before anything is shut down.
                var poller = Gui.Get(() => Gui.Field<VeltanexServicePoller>(main, "poller"));
                Gui.Do(() => {
                    poller.Stop();
                    // With fullclose set, Close really closes Main instead of hiding it in the
                    // tray as TabShortcutsCloseToTrayAndQuitQuestion shows it otherwise does.
                    Gui.SetField(main, "fullclose", true);
                    Gui.Field<NotifyIcon>(main, "notifyIcon").Visible = false;
                });
                // The poller's last round may still open a window: the window closes until the
                // poller has ended, so that nothing of this test reaches a disposed one.
                var polling = Gui.Field<Thread>(poller, "pollingThread");
                Harness.WaitUntil(() => {
                    Gui.Do(() => {
                        // Windows of the plain Form type are left alone; all other visible windows
                        // are closed on every round.
                        foreach (Form form in Application.OpenForms.Cast<Form>().Where(x => x.Visible && x.GetType() != typeof(Form)).ToList()) {
                            form.Close();
                        }
                    });
                    // Join(200) returns true once the polling thread has ended, which ends the
                    // wait.
                    return polling.Join(200);
                });
                Gui.Do(() => {
                    main.Close();
                    main.Dispose();
                });
            }
            Gui.AsRoot();
        }

        /// <summary>
        /// As Program does: Application.Run shows the new window; a hidden one gets its window
        /// handle, so that the poller's updates reach it on the UI thread.
        /// </summary>
        public Main Start(bool hidden = false) {
            main = Gui.Get(() => {
                var m = new Main(true, hidden);
                if (!hidden) {
                    m.Visible = true;
                } else {
                    // Reading Handle creates the window handle without showing the window.
                    var handle = m.Handle;
                }
                return m;
            });
            return main;
        }

        string State() {
            // The state is an enum field; ToString gives its name, such as READY.
            return Gui.Get(() => Gui.Field(main, "currentState").ToString());
        }

        T Control<T>(string name) {
            return Gui.Get(() => Gui.Field<T>(main, name));
        }

        public void LogIn() {
            // Gui.Open waits for the login dialog the window asks for by itself while logged out.
            AskLogin login = Gui.Open<AskLogin>();
            Gui.Do(() => {
                Gui.Field<TextBox>(login, "nameBox").Text = "user1";
                Gui.Field<TextBox>(login, "passwordBox").Text = "secret";
                Gui.Field<Button>(login, "okBtn").PerformClick();
            });
            // The state changes on the poller's next round, so it is polled instead of read once.
            Assert.True(Gui.WaitFor(() => Gui.Field(main, "currentState").ToString() == "READY"));
        }

        [Fact]
        public void StartsVisibleInTestEnvironmentAndAsksForLogin() {
            Start();
            Assert.True(Gui.Get(() => main.Visible));
            // The title marks the test environment.
            Assert.Contains("(Test-Env)", Gui.Get(() => main.Text));
            Assert.DoesNotContain("Credential Provider", Gui.Get(() => main.Text));
            Assert.True(Gui.Get(() => Control<NotifyIcon>("notifyIcon").Visible));
            AskLogin login = Gui.Open<AskLogin>();
            Assert.Equal("AUTH_REQUIRED", State());
            Assert.Equal("veltanex - Login", Gui.Get(() => login.Text));

            // a wrong password keeps the dialog open for another try
            Gui.Do(() => {
                Gui.Field<TextBox>(login, "nameBox").Text = "user1";
                Gui.Field<TextBox>(login, "passwordBox").Text = "wrong";
                Gui.Field<Button>(login, "okBtn").PerformClick();
            });
            // A failed login only shows the message and leaves OK enabled for another try.
            Assert.True(Gui.WaitFor(() => Gui.Field<Label>(login, "messageLbl").Text.Contains("Login failed")));
            Assert.True(Gui.Get(() => Gui.Field<Button>(login, "okBtn").Enabled));
            LogIn();
            // The status bar shows the product name and version once logged in.
            Assert.StartsWith("veltanex 3.2.1p4", Gui.Get(() => Control<ToolStripStatusLabel>("toolStripStatusLabel").Text));
            Assert.Equal("Logout", Gui.Get(() => Control<ToolStripMenuItem>("loginToolStripMenuItem").Text));
            Assert.Contains(Gui.Get(() => Gui.Field<SortableBindingList<ProtocolEntry>>(main, "protocolSource").ToList()), p => p.Message == "Logged in");
        }

        [Fact]
        public void StartsHiddenInTheTray() {
            // in the start's own turn of the UI thread: the first answer of the service (login
            // required) brings the window up
            Gui.Do(() => {
                // Inside Gui.Do the asserts run before the UI thread can handle any answer from
                // the service.
                Start(true);
                Assert.Equal(FormWindowState.Minimized, main.WindowState);
                Assert.False(main.ShowInTaskbar);
                Assert.True(Control<NotifyIcon>("notifyIcon").Visible);
            });
        }

        [Fact]
        public void LogoutCancelAndLoginFromMenuAndInternetButton() {
            Start();
            LogIn();
            Assert.Equal("Logged in", Gui.Get(() => Control<NotifyIcon>("notifyIcon").Text));
            // Post, because logging out brings up the login dialog that the next line waits for.
            Gui.Post(() => Control<ToolStripMenuItem>("loginToolStripMenuItem").PerformClick());
            // logged out, the prompt comes by itself; cancelled, it does not come again
            // a poll that began before the logout may still bring READY once: the state settles
            AskLogin login = Gui.Open<AskLogin>();
            Assert.True(Gui.WaitFor(() => State() == "AUTH_REQUIRED"));
            Gui.Do(() => Gui.Field<Button>(login, "cancelBtn").PerformClick());
            Assert.True(Gui.WaitFor(() => Protocol().Contains("Login cancelled") && Protocol().Contains("Logged out")));
            // After a cancel the window stops asking for a login by itself.
            Assert.False(Gui.Get(() => Gui.Field<bool>(main, "askForLogin")));
            Assert.Equal("Login", Gui.Get(() => Control<ToolStripMenuItem>("loginToolStripMenuItem").Text));

            // The internet button while logged out asks for a login first, which LogIn then fills
            // in.
            Gui.Post(() => Control<Button>("internetBtn").PerformClick());
            LogIn();
            // with the automatic prompt off, logging out asks nothing, and the menu logs in
            // (in the click's own turn, so that such a late READY is handled before the wait)
            Gui.Do(() => Control<ToolStripMenuItem>("loginToolStripMenuItem").PerformClick());
            Assert.True(Gui.WaitFor(() => State() == "AUTH_REQUIRED"));
            // No login dialog was opened.
            Assert.Null(Gui.Get(() => Gui.Field(main, "authForm")));
            Gui.Post(() => Control<ToolStripMenuItem>("loginToolStripMenuItem").PerformClick());
            LogIn();
        }

        public System.Collections.Generic.List<string> Protocol() {
            // Messages of the protocol list in order, read on the UI thread.
            return Gui.Get(() => Gui.Field<SortableBindingList<ProtocolEntry>>(main, "protocolSource").Select(p => p.Message).ToList());
        }

        string InternetState() {
            return Gui.Get(() => Gui.Field(main, "internetState").ToString());
        }

        string VpnState() {
            return Gui.Get(() => Gui.Field(main, "vpnState").ToString());
        }

        /// <summary>
        /// Waits until the poller has filled the box with the ID, selects it, then calls the commit
        /// handler, since setting SelectedItem in code does not raise SelectionChangeCommitted.
        /// </summary>
        void Select(string box, string id) {
            Assert.True(Gui.WaitFor(() => Control<ComboBox>(box).Items.Cast<CardNetwork>().Any(n => n.ID == id)));
            Gui.Do(() => {
                ComboBox combo = Control<ComboBox>(box);
                combo.SelectedItem = combo.Items.Cast<CardNetwork>().First(n => n.ID == id);
                Gui.Call(main, box + "_SelectionChangeCommitted", combo, EventArgs.Empty);
            });
        }

        [Fact]
        public void InternetConnectCancelConnectDisconnect() {
            Start();
            LogIn();
            Select("internetBox", "i1");
            // While held, the connect stays in CONNECTING long enough for the cancel.
            f.Hold(true);
            try {
                Gui.Post(() => Control<Button>("internetBtn").PerformClick());
                Assert.True(Gui.WaitFor(() => Gui.Field(main, "internetState").ToString() == "CONNECTING"));
                // the button cancels a running connect after asking
                Gui.Post(() => Control<Button>("internetBtn").PerformClick());
                // Cancelling a connect asks first; Yes leads to DISCONNECTING.
                Gui.Answer("Are you sure?", DialogResult.Yes);
                Assert.True(Gui.WaitFor(() => InternetState() == "DISCONNECTING"));
            } finally {
                f.Hold(false);
            }
            Assert.True(Gui.WaitFor(() => Gui.Field(main, "internetState").ToString() == "DISCONNECTED"));

            Gui.Post(() => Control<Button>("internetBtn").PerformClick());
            Assert.True(Gui.WaitFor(() => Gui.Field(main, "internetState").ToString() == "CONNECTED"));
            Assert.Equal("Disconnect", Gui.Get(() => Control<Button>("internetBtn").Text));
            // The tray text shows the connection and its signal strength.
            Assert.Equal("Internet: Connected(Signal: 80%)", Gui.Get(() => Control<NotifyIcon>("notifyIcon").Text));
            Gui.Post(() => Control<Button>("internetBtn").PerformClick());
            // Answering No leaves the connection up.
            Gui.Answer("Are you sure?", DialogResult.No);
            Assert.Equal("CONNECTED", InternetState());
            Gui.Post(() => Control<Button>("internetBtn").PerformClick());
            Gui.Answer("Are you sure?", DialogResult.Yes);
            Assert.True(Gui.WaitFor(() => Gui.Field(main, "internetState").ToString() == "DISCONNECTED"));
        }

        [Fact]
        public void VpnDualStartAndDisconnect() {
            Start();
            LogIn();
            Select("internetBox", "i1");
            Select("vpnBox", "v1");
            // With both boxes set and no internet link, the VPN button starts both.
            Gui.Post(() => Control<Button>("vpnBtn").PerformClick());
            Assert.True(Gui.WaitFor(() => Gui.Field(main, "vpnState").ToString() == "CONNECTED"));
            Assert.Equal("CONNECTED", InternetState());
            Assert.StartsWith("VPN: Connected", Gui.Get(() => Control<NotifyIcon>("notifyIcon").Text));
            Gui.Post(() => Control<Button>("vpnBtn").PerformClick());
            Gui.Answer("Are you sure?", DialogResult.Yes);
            Assert.True(Gui.WaitFor(() => Gui.Field(main, "vpnState").ToString() == "DISCONNECTED"));
            // Stopping the VPN leaves the internet link up, and the next click starts the VPN
            // alone on it.
            Assert.Equal("CONNECTED", InternetState());
            // a VPN alone starts on the running internet connection
            Gui.Post(() => Control<Button>("vpnBtn").PerformClick());
            Assert.True(Gui.WaitFor(() => Gui.Field(main, "vpnState").ToString() == "CONNECTED"));
            // Stopping the internet link from outside is picked up by the window.
            Veltanex.StopConnection("internet");
            Assert.True(Gui.WaitFor(() => Gui.Field(main, "internetState").ToString() == "DISCONNECTED"));
        }

        [Fact]
        public void WisprLoginWhenTheHotspotAsks() {
            Start();
            LogIn();
            Select("internetBox", "i2");
            Gui.Post(() => Control<Button>("internetBtn").PerformClick());
            // The predicate picks the WISPr dialog by its title, apart from the normal login
            // dialog.
            AskLogin wispr = Gui.Open<AskLogin>(l => l.Text.StartsWith("WISPr"));
            Assert.Equal("WISPR_NEEDED", InternetState());
            Gui.Do(() => {
                Gui.Field<TextBox>(wispr, "nameBox").Text = "guest";
                Gui.Field<TextBox>(wispr, "passwordBox").Text = "hotspot";
                Gui.Field<Button>(wispr, "okBtn").PerformClick();
            });
            Assert.True(Gui.WaitFor(() => Gui.Field(main, "internetState").ToString() == "CONNECTED"));
            Assert.True(Gui.WaitFor(() => Protocol().Contains("Hotspot login successful")));
            Veltanex.StopConnection("internet");
            Assert.True(Gui.WaitFor(() => Gui.Field(main, "internetState").ToString() == "DISCONNECTED"));
        }

        [Fact]
        public void RunningJobPanelAndJobLogging() {
            Start();
            LogIn();
            f.Hold(true);
            try {
                // The call answers Successful while the held job is still running.
                Assert.Equal("Successful", Veltanex.RekeySmartcard("1234"));
                Assert.True(Gui.WaitFor(() => Gui.Field(main, "_runningJobPanel") != null));
                // While a job runs its panel is shown and tableLayoutPanel6 hidden; both swap back
                // when it ends.
                Assert.False(Gui.Get(() => Control<TableLayoutPanel>("tableLayoutPanel6").Visible));
            } finally {
                f.Hold(false);
            }
            Assert.True(Gui.WaitFor(() => Protocol().Any(p => p.StartsWith("Job Success: Rekeying the smartcard"))));
            Assert.True(Gui.WaitFor(() => Gui.Field(main, "_runningJobPanel") == null));
            Assert.True(Gui.Get(() => Control<TableLayoutPanel>("tableLayoutPanel6").Visible));
            // The service's own job list must also be empty, not just the window.
            Assert.True(Harness.WaitUntil(() => Veltanex.GetCurrentCardState().Jobs.Count == 0));
        }

        [Fact]
        public void ChangePinAboutAndNotifications() {
            // As root, every notification still open is acknowledged first, so the counts below
            // start at zero.
            Gui.AsRoot();
            Veltanex.Login("user1", "secret");
            foreach (CardInfo info in Veltanex.GetCurrentCardState("full_state_object&isinitial=true").Infos) Veltanex.AckNotification(info.ID);
            Veltanex.Logout();
            Gui.AsUser();
            Start();
            LogIn();
            Assert.True(Gui.WaitFor(() => Control<ToolStripMenuItem>("changePINToolStripMenuItem").Available));
            Gui.Post(() => Control<ToolStripMenuItem>("changePINToolStripMenuItem").PerformClick());
            ChangePIN change = Gui.Open<ChangePIN>();
            Gui.Do(() => {
                Gui.Field<TextBox>(change, "oldPinBox").Text = "1234";
                Gui.Field<TextBox>(change, "newPinBox").Text = "5678";
                // The repeated PIN differs, so the dialog stays open and nothing is changed.
                Gui.Field<TextBox>(change, "repeatPinBox").Text = "5679";
                change.AcceptButton.PerformClick();
            });
            Assert.True(Gui.Get(() => change.Visible));
            Gui.Do(() => {
                Gui.Field<TextBox>(change, "repeatPinBox").Text = "5678";
                change.AcceptButton.PerformClick();
            });
            Assert.True(Gui.WaitFor(() => Protocol().Contains("PIN changed")));
            // Changing the PIN back through the service leaves a second notification besides the
            // dialog's change.
            Assert.Equal("Successful", Veltanex.ChangeSmartcardPin("5678", "1234"));

            // each change left a message: a popup for each, and closing it acknowledges it
            Notification popup = Gui.Open<Notification>();
            Assert.Contains("The PIN of the smartcard was changed.", Gui.Get(() => popup.Controls.OfType<TextBox>().First().Text));
            Assert.True(Gui.WaitFor(() => Application.OpenForms.OfType<Notification>().Count() == 2));
            Assert.Equal(2, Gui.Get(() => Control<ListView>("notificationList").Items.Count));
            Gui.Do(() => {
                foreach (Notification n in Application.OpenForms.OfType<Notification>().ToList()) n.Close();
            });
            // Closing the popups acknowledges them: both the list and the service's infos become
            // empty.
            Assert.True(Gui.WaitFor(() => Control<ListView>("notificationList").Items.Count == 0 && Veltanex.GetCurrentCardState().Infos.Count == 0));
            Assert.True(Protocol().Contains("Received a message"));

            // Even a change to the same PIN leaves a notification, raising the count to 1.
            Assert.Equal("Successful", Veltanex.ChangeSmartcardPin("1234", "1234"));
            Assert.True(Gui.WaitFor(() => Control<ListView>("notificationList").Items.Count == 1));
            Assert.Equal("Notifications (1)", Gui.Get(() => Control<TabPage>("notificationsTab").Text));
            Gui.Do(() => Control<ToolStripMenuItem>("notificationsToolStripMenuItem").PerformClick());
            // The notifications menu item selects the third tab.
            Assert.Equal(2, Gui.Get(() => Control<TabControl>("tabControl").SelectedIndex));
            Gui.Do(() => {
                Control<ListView>("notificationList").Items[0].Selected = true;
                Control<Button>("delMsgButton").PerformClick();
            });
            Assert.True(Gui.WaitFor(() => Control<ListView>("notificationList").Items.Count == 0));
            Assert.Contains("Message deleted", Protocol());

            Gui.Post(() => Control<ToolStripMenuItem>("aboutToolStripMenuItem").PerformClick());
            About about = Gui.Open<About>();
            // The About window shows the service version.
            Assert.StartsWith("1.0.0.0 ", Gui.Get(() => about.Controls[0].Controls["ServiceVersion"].Text));
            Gui.Do(() => about.Close());
        }

        [Fact]
        public void ProfilesTabListsAndDeletesWithConfirmation() {
            Start();
            LogIn();
            // CreateProfile answers with a text that starts with "Successful" when it worked.
            string created = Veltanex.CreateProfile(new System.Collections.Generic.Dictionary<string, string> {
                { "internet_type", "pppoe" }, { "profile_name", "Dsl" }, { "profile_isauto", "0" }, { "permanent", "true" },
                { "interfaces.5.subtype.pppoe.username", "u" }, { "interfaces.5.subtype.pppoe.passwd", "p" }, { "interfaces.5.mtu", "1492" }
            });
            Assert.StartsWith("Successful", created);
            // Names are read from the second column of the grid.
            Func<System.Collections.Generic.List<string>> names = () => Gui.Get(() => Control<DataGridView>("profileView").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value).ToList());
            Assert.True(Gui.WaitFor(() => names().Contains("Dsl")));
            Assert.Contains("Office LAN", names());
            // The VPN profile is not in this list.
            Assert.DoesNotContain("Corp VPN", names());
            // sorted by name on header click
            Gui.Do(() => Control<DataGridView>("profileView").Sort(Control<DataGridView>("profileView").Columns[1], System.ComponentModel.ListSortDirection.Descending));
            Assert.Equal(names().OrderByDescending(n => n).ToList(), names());

            int row = names().IndexOf("Dsl");
            // A click on the fourth column of the row asks to delete the profile; Yes deletes it.
            Gui.Post(() => Gui.Call(main, "profileView_CellContentClick", main, new DataGridViewCellEventArgs(3, row)));
            Gui.Answer("Delete profile", DialogResult.Yes);
            Assert.True(Gui.WaitFor(() => !names().Contains("Dsl")));
            Assert.Contains("Profile \"Dsl\" deleted", Protocol());
        }

        [Fact]
        public void TabShortcutsCloseToTrayAndQuitQuestion() {
            Start();
            LogIn();
            // Ctrl+2 selects the second tab.
            Gui.Do(() => Gui.Call(main, "Main_KeyDown", main, new KeyEventArgs(Keys.Control | Keys.D2)));
            Assert.Equal(1, Gui.Get(() => Control<TabControl>("tabControl").SelectedIndex));
            // Closing only hides the window to the tray; it is not disposed, and a double-click on
            // the tray icon brings it back.
            Gui.Do(() => main.Close());
            Assert.True(Gui.WaitFor(() => !main.Visible));
            Assert.False(Gui.Get(() => main.IsDisposed));
            Gui.Do(() => Gui.Call(main, "notifyIcon_MouseDoubleClick", main, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0)));
            Assert.True(Gui.Get(() => main.Visible));
            Gui.Post(() => Control<ToolStripMenuItem>("closeToolStripMenuItem").PerformClick());
            // No to the quit question keeps the window, and the question's flag goes back to
            // false.
            Gui.Answer("Quit", DialogResult.No);
            Assert.True(Gui.WaitFor(() => !Gui.Field<bool>(main, "exitVisible")));
            Assert.True(Gui.Get(() => main.Visible));
            // answered Yes, the tray icon goes before the program ends; a window of the test's own
            // that refuses to close stops Application.Exit before it ends the test's UI thread
            var last = Gui.Get(() => new Form { ShowInTaskbar = false });
            try {
                Gui.Do(() => {
                    // Only Application.Exit is refused, so the finally block can still dispose the
                    // window.
                    last.FormClosing += (s, e) => e.Cancel = e.CloseReason == CloseReason.ApplicationExitCall;
                    last.Show();
                });
                Gui.Post(() => Control<ToolStripMenuItem>("closeToolStripMenuItem").PerformClick());
                Gui.Answer("Quit", DialogResult.Yes);
                Assert.True(Gui.WaitFor(() => main.IsDisposed));
                // Once Main is disposed after Yes, the tray icon has no icon left.
                Assert.Null(Gui.Get(() => Control<NotifyIcon>("notifyIcon").Icon));
            } finally {
                Gui.Do(() => last.Dispose());
            }
        }

        [Fact]
        public void ErrorWindowsFromThePicturesWhenTheServiceStops() {
            Start();
            LogIn();
            Gui.AsRoot();
            // The service is stopped as root; the window must show that it is missing.
            Harness.Stop(f.Service);
            Gui.AsUser();
            try {
                Assert.True(Gui.WaitFor(() => Gui.Field(main, "currentState").ToString() == "NO_SERVICE"));
                Assert.Equal("Status: The veltanex service is not running", Gui.Get(() => Control<ToolStripStatusLabel>("toolStripStatusLabel").Text));
                // The hardware picture opens an error window that says to start the service.
                Gui.Do(() => Gui.Call(main, "hardwarePicture_Click", main, EventArgs.Empty));
                daltavel.Error error = Gui.Open<daltavel.Error>();
                Assert.Contains("The veltanex service is not running. Start it", Gui.Get(() => error.Controls.OfType<TextBox>().First().Text));
                Gui.Do(() => error.Close());
            } finally {
                Gui.AsRoot();
                // The service is restarted even if an assertion failed, and the window goes back
                // to asking for a login.
                f.StartService();
                Gui.AsUser();
            }
            Assert.True(Gui.WaitFor(() => Gui.Field(main, "currentState").ToString() == "AUTH_REQUIRED"));
        }

        [Fact]
        public void VpnTimeoutQuestionStopsTheConnection() {
            // A timeout of 1 is set only for this test and reset to 0 in finally.
            VeltanexConfig.GetConfig().GuiVpnTimeout.Value = 1;
            try {
                Start();
                LogIn();
                Select("internetBox", "i1");
                Select("vpnBox", "v1");
                Gui.Post(() => Control<Button>("vpnBtn").PerformClick());
                Assert.True(Gui.WaitFor(() => Gui.Field(main, "vpnStartTime") != null));
                // Moving the start time two minutes back pushes the elapsed time past the timeout,
                // so the timeout question comes; Yes stops the connection.
                Gui.Do(() => Gui.SetField(main, "vpnStartTime", (DateTime?)DateTime.Now.AddMinutes(-2)));
                Gui.Answer("VPN timeout", DialogResult.Yes);
                Assert.True(Gui.WaitFor(() => Gui.Field(main, "internetState").ToString() == "DISCONNECTED"));
                // without the VPN there is no start time: a new connection is timed anew
                Assert.True(Gui.WaitFor(() => Gui.Field(main, "vpnStartTime") == null));
            } finally {
                VeltanexConfig.GetConfig().GuiVpnTimeout.Value = 0;
            }
        }

        [Fact]
        public void RekeyingPromptWhenTheCardAsks() {
            Gui.AsRoot();
            // The card restarts with --rekey, so after login the window asks for a PIN to rekey;
            // the card is restarted with its defaults in finally.
            f.StartCard("--hidden-password \"\" --rekey");
            Gui.AsUser();
            try {
                Start();
                LogIn();
                AskPIN pin = Gui.Open<AskPIN>();
                Assert.Equal("Rekeying required", Gui.Get(() => pin.Text));
                Gui.Do(() => {
                    Gui.Field<TextBox>(pin, "pinBox").Text = "0000";
                    Gui.Field<Button>(pin, "okBtn").PerformClick();
                });
                // A wrong PIN shows an error, and OK enables the dialog again for a retry.
                Gui.Answer("Error", DialogResult.OK);
                Assert.True(Gui.WaitFor(() => Gui.Field<Button>(pin, "okBtn").Enabled));
                Assert.Contains("Rekeying failed", Protocol());
                Gui.Do(() => {
                    Gui.Field<TextBox>(pin, "pinBox").Text = "1234";
                    Gui.Field<Button>(pin, "okBtn").PerformClick();
                });
                Assert.True(Gui.WaitFor(() => Protocol().Contains("Rekeying successful")));
                // After a successful rekey the PIN dialog closes.
                Assert.True(Gui.WaitFor(() => !pin.Visible));
            } finally {
                Gui.AsRoot();
                f.StartCard();
                Gui.AsUser();
            }
        }
    }
}
