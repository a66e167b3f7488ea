/*
 * Collects WiFi settings for interface 3: SSID, encryption type, pre-shared key with repeat, MTU
 * and a WISPr checkbox. The SSID is a read-only label unless isEditing, in which case it is a text
 * box bound to the same key. The key boxes are enabled only while the encryption choice is not
 * index 0 ("none"), and validators require a key and a matching repeat in that case. DHCP on
 * interface 3 is set to "1", and the wizard then continues to EndGenPage.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace daltavel
{
	class WLANStep3Page : WizardPage
	{
		public override Tuple<string, string, string> GetStepDescr() {
			// Every "4" in the translated title is replaced with stepNumber, as on the previous
			// page.
			return Tuple.Create(i18n.T("steps.4_wifi").Replace("4", stepNumber.ToString()), "steps.4_wifi_edit", "wifi_options_text");
		}
		
		public override void ShowControls(TableLayoutPanel panel)
		{
			panel.ColumnCount = 2;
			panel.RowCount = 7;
			
			var labelKeys = new [] {
				"SSID",
				"interfaces.subtype.physical.wifi_encrypt",
				"interfaces.subtype.physical.wifi_psk",
				"repeat",
				"MTU",
				"wispr.disable"
			};
			for (int i = 0; i < labelKeys.Length; i++)
			{
				var label = new Label();
				// The star marks rows 1 to 3 (encryption, key, repeat); SSID, MTU and WISPr are
				// unmarked.
				if (i <= 3 && i != 0)
					label.Text = i18n.T(labelKeys[i]) + "*:";
				else
					label.Text = i18n.T(labelKeys[i]) + ":";
				label.Anchor = AnchorStyles.Left;
				AddToPanel(panel, label, 0, i);
				
				// Rows are 30 pixels, except the key row, which is 60 so the key box and its
				// "show" checkbox fit. The trailing percent row takes the rest and holds the
				// mandatory note in row 6.
				if (i == 2) // psk height
					panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
				else
					panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
			}
			panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			
			// When not editing, the SSID shows as a label bound to the key that WLANStep2Page
			// binds its SSID box to.
			if (!isEditing) {
				var ssidLabel = new Label();
				ssidLabel.Anchor = AnchorStyles.Left;
				AddToPanel(panel, ssidLabel, 1, 0);
				AddAssoc(ssidLabel, "interfaces.3.subtype.physical.wifi_nwid");
			} else {
				var ssidBox = new TextBox();
				ssidBox.Anchor = AnchorStyles.Left;
				ssidBox.Dock = DockStyle.Fill;
				AddToPanel(panel, ssidBox, 1, 0);
				AddAssoc(ssidBox, "interfaces.3.subtype.physical.wifi_nwid");
			}
			
			// The order fixes the combo indices at 0 none, 1 wep and 2 wpa. The validators and the
			// enable handler treat index 0 as no encryption, and the same array is passed to
			// AddAssoc for encBox.
			var encLabs = new[] {"none", "wep", "wpa"};
			var encBox = new ComboBox();
			encBox.Dock = DockStyle.Fill;
			encBox.DropDownStyle = ComboBoxStyle.DropDownList;
			encBox.Items.AddRange(encLabs.Select(e => i18n.T("interfaces.subtype.physical.wifi_encrypt.values." + e)).ToArray());
			encBox.SelectedIndex = 0;
			AddToPanel(panel, encBox, 1, 1);
			
			var passwdBox = new TextBox();
			var repeatBox = new TextBox();
			// The boxes start disabled and masked to match the default selection of index 0.
			passwdBox.Enabled = repeatBox.Enabled = false;
			passwdBox.UseSystemPasswordChar = repeatBox.UseSystemPasswordChar = true;
			passwdBox.Dock = repeatBox.Dock = DockStyle.Fill;
			
			var revealPasswd = new CheckBox();
			revealPasswd.Text = i18n.T("show");
			revealPasswd.Enabled = false;
			revealPasswd.CheckedChanged += (sender, e) => {
				passwdBox.UseSystemPasswordChar = !revealPasswd.Checked;
				repeatBox.UseSystemPasswordChar = !revealPasswd.Checked;
			};
			revealPasswd.Anchor = AnchorStyles.Left;
			
			// A nested one-column table stacks the key box above the "show" checkbox inside the
			// single 60-pixel cell.
			var wpaOptions = new TableLayoutPanel();
			wpaOptions.Margin = Padding.Empty;
			wpaOptions.Padding = Padding.Empty;
			wpaOptions.Dock = DockStyle.Fill;
			wpaOptions.RowCount = isEditing ? 1 : 2;
			wpaOptions.ColumnCount = 1;
			wpaOptions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			passwdBox.AutoSize = true;
			wpaOptions.Controls.Add(passwdBox);
			wpaOptions.SetCellPosition(passwdBox, new TableLayoutPanelCellPosition(0, 0));
			revealPasswd.AutoSize = true;
			wpaOptions.Controls.Add(revealPasswd);
			wpaOptions.SetCellPosition(revealPasswd, new TableLayoutPanelCellPosition(0, 1));
			AddToPanel(panel, wpaOptions, 1, 2);
			AddToPanel(panel, repeatBox, 1, 3);
			
			// A key is required only when the encryption index is not 0. The repeat must equal the
			// key exactly, so with "none" two empty boxes pass.
			AddValidator(passwdBox, (ctrl) => encBox.SelectedIndex == 0 || passwdBox.Text != "", i18n.T("error.no_wifi_psk"));
			AddValidator(repeatBox, (ctrl) => ctrl.Text == passwdBox.Text, i18n.T("password.help"));
			
			encBox.SelectedIndexChanged += (sender, e) => {
				// Switching back to index 0 disables the boxes but does not clear their text.
				revealPasswd.Enabled = passwdBox.Enabled = repeatBox.Enabled = (encBox.SelectedIndex != 0);
			};
			var mtuBox = new TextBox();
			mtuBox.Dock = DockStyle.Fill;
			AddToPanel(panel, mtuBox, 1, 4);
			
			var disableWispr = new CheckBox();
			disableWispr.Text = "";
			disableWispr.Anchor = AnchorStyles.Left;
			AddToPanel(panel, disableWispr, 1, 5);
			
			var instrucBox = new Label();
			instrucBox.Text = i18n.T("mandatory_input");
			instrucBox.Anchor = AnchorStyles.Left;
			AddToPanel(panel, instrucBox, 0, 6);
			
			AddAssoc(encBox, "interfaces.3.subtype.physical.wifi_encrypt", encLabs);
			
			AddAssoc(passwdBox, "interfaces.3.subtype.physical.wifi_psk", emptyWhenDisabled: true);
			// The getter returns null, so the repeat box contributes no value of its own. Its
			// setter copies a stored key into it so both boxes match and the repeat validator
			// passes.
			AddAssoc<TextBox>(repeatBox, "interfaces.3.subtype.physical.wifi_psk",
			                  mtb => null,
			                  (mtb, val) => mtb.Text = val);
			AddAssoc(mtuBox, "interfaces.3.mtu");
			// "1" and "0" are the two values passed for the WISPr checkbox.
			AddAssoc(disableWispr, "interfaces.3.no_wispr", "1", "0");
			// Enable DHCP
			AddAssoc("1", "interfaces.3.dhcp");
		}
		
		public override WizardPage GetNextPage() {
			return CreateNextPage<EndGenPage>();
		}
	}
}
