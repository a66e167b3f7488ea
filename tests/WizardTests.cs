/*
 * Drives the profile wizard through the GUI fixture. Each test starts and logs in the main window,
 * opens the wizard from the profiles tab, fills text boxes by position and clicks Continue. It
 * then reads the stored profile back from the service to check its parameters, deleting it
 * afterwards. The helpers find controls by walking innerWizardPanel recursively, so the box
 * indices used in the tests follow the order of fields on each page. Clicks that move the wizard
 * are posted, and the tests then wait for the expected step label or colour rather than assuming
 * it is already shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using daltavel;
using veltanex;
using Xunit;

namespace veltanex.tests {
    /// <summary>
    /// The profile wizard, run from the main window's profiles tab.
    /// </summary>
    [Collection("gui")]
    public class WizardTests : IDisposable {
        /// <summary>
        /// Wraps GuiTests to reuse its Start, LogIn and Protocol helpers, and is disposed together
        /// with this class.
        /// </summary>
        readonly GuiTests main;

        public WizardTests(GuiServiceFixture fixture) {
            main = new GuiTests(fixture);
        }

        public void Dispose() {
            main.Dispose();
        }

        /// <summary>
        /// The boxes come in the panel's tree order, so index i is the i-th field of the current
        /// page.
        /// </summary>
        static List<TextBox> Boxes(ProfileWizard w) {
            return All<TextBox>(w);
        }

        static string Step(ProfileWizard w) {
            return Gui.Get(() => Gui.Field<Label>(w, "stepLbl").Text);
        }

        static void Continue(ProfileWizard w) {
            Gui.Post(() => w.continueBtn.PerformClick());
        }

        /// <summary>
        /// The lambda is declared null first so that it can call itself. It yields each child
        /// before that child's own children, a depth-first order in which parents come before their
        /// contents.
        /// </summary>
        static List<T> All<T>(ProfileWizard w) where T : Control {
            Func<Control, IEnumerable<Control>> all = null;
            all = c => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(all(x)));
            return Gui.Get(() => all(Gui.Field<TableLayoutPanel>(w, "innerWizardPanel")).OfType<T>().ToList());
        }

        static void ChooseType(ProfileWizard w, string type) {
            // Type radio buttons are found by their string Tag rather than by their text.
            Gui.Do(() => All<RadioButton>(w).First(r => (string)r.Tag == type).Checked = true);
            Continue(w);
        }

        /// <summary>
        /// Creation only shows up after a poll, so this waits for a network with that name and then
        /// adds its ID under "id" for the caller's DeleteProfile.
        /// </summary>
        static Dictionary<string, string> Params(string name) {
            CardNetwork net = null;
            // the service's state shows the new profile with its next poll of the card
            Assert.True(Harness.WaitUntil(() => (net = Veltanex.GetCurrentCardState().Networks.FirstOrDefault(n => n.Name == name)) != null), "no profile " + name);
            var param = Veltanex.GetProfileParams(net.ID);
            param["id"] = net.ID;
            return param;
        }

        static void WaitStep(ProfileWizard w, string step) {
            Assert.True(Gui.WaitFor(() => Gui.Field<Label>(w, "stepLbl").Text == step), "expected step " + step + ", is " + Step(w));
        }

        /// <summary>
        /// Values map to boxes by position, and null entries leave a box untouched. Passing more
        /// values than the page has boxes makes the list indexer throw.
        /// </summary>
        static void Type(ProfileWizard w, params string[] values) {
            List<TextBox> boxes = Boxes(w);
            Gui.Do(() => {
                for (int i = 0; i < values.Length; i++) {
                    if (values[i] != null) boxes[i].Text = values[i];
                }
            });
        }

        /// <summary>
        /// The last page is matched with EndsWith because edit mode prefixes the step labels. A
        /// null name keeps the name the wizard suggests, and the wizard is hidden once it has
        /// saved.
        /// </summary>
        static void Finish(ProfileWizard w, string name) {
            Assert.True(Gui.WaitFor(() => Gui.Field<Label>(w, "stepLbl").Text.EndsWith("Name and options")));
            if (name != null) Type(w, name);
            Continue(w);
            Assert.True(Gui.WaitFor(() => !w.Visible));
        }

        /// <summary>
        /// The menu item is clicked first so the profiles tab and its buttons are showing, then the
        /// button click is posted and the wizard that opens is returned.
        /// </summary>
        static ProfileWizard OpenWizard(Main m, string button) {
            Gui.Do(() => Gui.Field<ToolStripMenuItem>(m, "profilesToolStripMenuItem").PerformClick());
            Gui.Post(() => Gui.Field<Button>(m, button).PerformClick());
            return Gui.Open<ProfileWizard>();
        }

        [Fact]
        public void CreateLanProfileWithFieldChecks() {
            Main m = main.Start();
            main.LogIn();
            ProfileWizard w = OpenWizard(m, "createConnBtn");
            WaitStep(w, "Connection type");
            // Continuing without choosing keeps the default type, which leads to the LAN page.
            Continue(w);
            WaitStep(w, "LAN settings");
            Assert.Equal("IP address/prefix*:", All<Label>(w)[0].Text);
            // mandatory fields first, then the card's syntax check marks the wrong field
            Continue(w);
            // With every field empty, the first mandatory box is marked Coral.
            Assert.True(Gui.WaitFor(() => Boxes(w)[0].BackColor == System.Drawing.Color.Coral));
            // The address has an octet of 300, so it passes the mandatory check but fails the
            // card's syntax check.
            Type(w, "192.0.2.300", "192.0.2.1", "192.0.2.53", "1500", "24");
            Continue(w);
            Assert.True(Gui.WaitFor(() => Boxes(w)[0].BackColor == System.Drawing.Color.Coral && Gui.Field<ToolTip>(w, "errorToolTip").GetToolTip(Boxes(w)[0]) == "Invalid IP address"));
            // The MTU box stays White because only the invalid field is marked.
            Assert.Equal(System.Drawing.Color.White, Gui.Get(() => Boxes(w)[3].BackColor));
            Type(w, "192.0.2.30");
            Continue(w);
            Finish(w, "Lab");
            Assert.True(Gui.WaitFor(() => main.Protocol().Contains("Profile \"Lab\" created")));
            var param = Params("Lab");
            Assert.Equal("192.0.2.30", param["addresses.lan.addr"]);
            Assert.Equal("24", param["addresses.lan.addr.prefixlen"]);
            Assert.Equal("false", param["permanent"]);
            Veltanex.DeleteProfile(param["id"]);
        }

        [Fact]
        public void CreateWifiProfileFromScanWithKeyCheck() {
            Main m = main.Start();
            main.LogIn();
            ProfileWizard w = OpenWizard(m, "createConnBtn");
            WaitStep(w, "Connection type");
            ChooseType(w, "wifi");
            WaitStep(w, "WiFi network");
            // The first button on the WiFi page starts the scan, which lists two networks.
            Gui.Do(() => All<Button>(w).First().PerformClick());
            Assert.True(Gui.WaitFor(() => All<ListView>(w)[0].Items.Count == 2));
            Gui.Do(() => All<ListView>(w)[0].Items.Cast<ListViewItem>().First(i => i.Name == "cafe").Selected = true);
            Continue(w);
            WaitStep(w, "WiFi security");
            Gui.Do(() => All<ComboBox>(w)[0].SelectedIndex = 2);
            // the two keys must match
            Type(w, "secret12", "secret13", "1400");
            Continue(w);
            Assert.True(Gui.WaitFor(() => Boxes(w)[1].BackColor == System.Drawing.Color.Coral));
            Assert.Equal("The key and its repetition do not match.", Gui.Get(() => Gui.Field<ToolTip>(w, "errorToolTip").GetToolTip(Boxes(w)[1])));
            Type(w, null, "secret12");
            // The last check box is the option stored as no_wispr "1" below.
            Gui.Do(() => All<CheckBox>(w).Last().Checked = true);
            Continue(w);
            // With no name typed, the profile takes the network name "cafe".
            Finish(w, null);
            var param = Params("cafe");
            Assert.Equal("wpa", param["interfaces.3.subtype.physical.wifi_encrypt"]);
            Assert.Equal("secret12", param["interfaces.3.subtype.physical.wifi_psk"]);
            Assert.Equal("1", param["interfaces.3.no_wispr"]);
            Veltanex.DeleteProfile(param["id"]);
        }

        [Fact]
        public void CreateUsbModemAndPppoeProfiles() {
            Main m = main.Start();
            main.LogIn();
            ProfileWizard w = OpenWizard(m, "createConnBtn");
            ChooseType(w, "usb");
            WaitStep(w, "USB modem settings");
            // The fourth value, the SIM PIN, is left empty on purpose to trigger the mandatory
            // check.
            Type(w, "user", "pw", "*99#", "", "internet", "1500");
            Gui.Do(() => All<ComboBox>(w)[0].SelectedIndex = 1);
            Continue(w);
            // the SIM PIN is mandatory
            Assert.True(Gui.WaitFor(() => Boxes(w)[3].BackColor == System.Drawing.Color.Coral));
            Type(w, null, null, null, "1234");
            Continue(w);
            Finish(w, "Mobile");
            // Combo index 1 on the modem page is stored as mode "1".
            Assert.Equal("1", Params("Mobile")["interfaces.2.subtype.modem.mode"]);

            w = OpenWizard(m, "createConnBtn");
            ChooseType(w, "pppoe");
            WaitStep(w, "PPPoE settings");
            Type(w, "dsluser", "dslpw", "1492");
            Continue(w);
            Finish(w, "Dsl");
            var param = Params("Dsl");
            Assert.Equal("dsluser", param["interfaces.5.subtype.pppoe.username"]);
            Veltanex.DeleteProfile(param["id"]);
            // The modem profile's ID is looked up again here, since only the PPPoE parameters were
            // kept.
            Veltanex.DeleteProfile(Params("Mobile")["id"]);
        }

        [Fact]
        public void CreateBluetoothProfileWithScanAndPairing() {
            Main m = main.Start();
            main.LogIn();
            ProfileWizard w = OpenWizard(m, "createConnBtn");
            ChooseType(w, "bluetooth");
            WaitStep(w, "Bluetooth phone");
            Gui.Do(() => All<Button>(w).First().PerformClick());
            Assert.True(Gui.WaitFor(() => All<ListView>(w)[0].Items.Count == 2));
            Gui.Do(() => All<ListView>(w)[0].Items.Cast<ListViewItem>().First(i => i.Name == "b2").Selected = true);
            // Continue stays disabled until the selected phone has been paired.
            Assert.False(Gui.Get(() => w.continueBtn.Enabled));
            // The click is posted because pairing opens a dialog, which Gui.Answer confirms with
            // OK.
            Gui.Post(() => All<Button>(w)[1].PerformClick());
            Gui.Answer("Pairing", DialogResult.OK);
            // paired, the row shows it and the wizard may go on
            Assert.True(Gui.WaitFor(() => All<ListView>(w)[0].Items["b2"].ImageIndex == 1));
            Assert.True(Gui.Get(() => w.continueBtn.Enabled));
            Continue(w);
            WaitStep(w, "Modem settings");
            Type(w, "user", "pw", "*99#", "web", "ATD", "1500");
            Continue(w);
            Finish(w, null);
            // Without a typed name, the profile is saved under the name "tablet".
            var param = Params("tablet");
            Assert.Equal("AA:BB:CC:DD:EE:02", param["interfaces.4.subtype.modem.bt_phone"]);
            Assert.Equal("dun", param["interfaces.4.subtype.modem.bt_contype"]);

            // editing a Bluetooth profile opens at its modem settings, prefilled
            Gui.Do(() => Gui.Field<ToolStripMenuItem>(m, "profilesToolStripMenuItem").PerformClick());
            Assert.True(Gui.WaitFor(() => Gui.Field<DataGridView>(m, "profileView").Rows.Cast<DataGridViewRow>().Any(r => (string)r.Cells[1].Value == "tablet")));
            int row = Gui.Get(() => Gui.Field<DataGridView>(m, "profileView").Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[1].Value == "tablet").Index);
            // Column 2 of a profile row is the edit cell, so its click handler is called directly
            // with that row.
            Gui.Post(() => Gui.Call(m, "profileView_CellContentClick", m, new DataGridViewCellEventArgs(2, row)));
            w = Gui.Open<ProfileWizard>();
            WaitStep(w, "Edit modem settings");
            Assert.Equal("AA:BB:CC:DD:EE:02", Gui.Get(() => Boxes(w)[0].Text));
            // The edit is aborted, so the profile is deleted unchanged.
            Gui.Do(() => Gui.Call(w, "abortBtn_Click", w, EventArgs.Empty));
            Veltanex.DeleteProfile(param["id"]);
        }

        [Fact]
        public void EditLanProfilePrefilledAndBackAndCancel() {
            Main m = main.Start();
            main.LogIn();
            // back returns to the type page, cancel closes without a profile
            ProfileWizard w = OpenWizard(m, "createConnBtn");
            Continue(w);
            WaitStep(w, "LAN settings");
            Gui.Do(() => Gui.Call(w, "backBtn_Click", w, EventArgs.Empty));
            WaitStep(w, "Connection type");
            Gui.Do(() => Gui.Call(w, "abortBtn_Click", w, EventArgs.Empty));
            Assert.True(Gui.WaitFor(() => !w.Visible));

            // the last page shows without a card state (here: logged out meanwhile)
            w = OpenWizard(m, "createConnBtn");
            Continue(w);
            WaitStep(w, "LAN settings");
            Veltanex.Logout();
            // The wizard is moved straight to the page after LAN through its own showPage and
            // GetNextPage, bypassing Continue and its field checks, while no one is logged in.
            Gui.Do(() => Gui.Call(w, "showPage", Gui.Call(Gui.Field(w, "currentPage"), "GetNextPage")));
            Assert.True(Gui.WaitFor(() => Gui.Field<Label>(w, "stepLbl").Text.EndsWith("Name and options")));
            Gui.Do(() => Gui.Call(w, "abortBtn_Click", w, EventArgs.Empty));
            // Logging in again is needed before the edit part below.
            main.LogIn();

            Gui.Do(() => Gui.Field<ToolStripMenuItem>(m, "profilesToolStripMenuItem").PerformClick());
            // The "Office LAN" profile already exists on the card and is only changed, never
            // deleted, by this test.
            int row = Gui.Get(() => Gui.Field<DataGridView>(m, "profileView").Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[1].Value == "Office LAN").Index);
            Gui.Post(() => Gui.Call(m, "profileView_CellContentClick", m, new DataGridViewCellEventArgs(2, row)));
            w = Gui.Open<ProfileWizard>();
            WaitStep(w, "Edit LAN settings");
            Assert.Equal("Edit profile \"Office LAN\"", Gui.Get(() => w.Text));
            Assert.Equal("192.0.2.10", Gui.Get(() => Boxes(w)[0].Text));
            Assert.Equal("24", Gui.Get(() => Boxes(w)[4].Text));
            // Only the first four boxes are given, so the address is kept and the prefix in box 4
            // stays 24.
            Type(w, null, "192.0.2.1", "192.0.2.53", "1400");
            Continue(w);
            Finish(w, null);
            Assert.True(Gui.WaitFor(() => main.Protocol().Contains("Profile \"Office LAN\" changed")));
            // The new MTU is stored under interfaces.1.mtu of the edited profile.
            Assert.Equal("1400", Params("Office LAN")["interfaces.1.mtu"]);
        }
    }
}
