/*
 * Builds the LAN settings step of the wizard. It adds four label and text box rows for address,
 * default gateway, primary DNS and MTU, each bound to a configuration key through AddAssoc, plus a
 * mandatory prefix length box beside the address. The primary DNS key depends on the current
 * card's API version. DHCP on interface 1 is set to "0", and the wizard then continues to
 * EndGenPage.
 */
using System;
using System.Windows.Forms;

namespace daltavel
{
	class LANStep2Page : WizardPage
	{
		public override Tuple<string, string, string> GetStepDescr() {
			return Tuple.Create("steps.2_lan", "steps.2_lan_edit", "enter_information_needed");
		}
		public override void ShowControls(TableLayoutPanel panel) {
			panel.ColumnCount = 4;
			panel.RowCount = 6;
			
			// Column 0 takes half the width for labels and column 1 sizes to its box. The fixed 15
			// and 28 pixel columns hold the slash and the prefix box of row 0.
			panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
			panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 15));
			panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28));
			
			// With no card state, or when NewDns() is false, primary DNS binds to
			// "dnssrv.parent.1" instead of "dnssrv.0.parent.1"; the other three keys are the same
			// in both branches.
			var state = veltanex.Veltanex.GetCurrentCardState();
			string[][] labelsAndKeys;
			if (state != null && state.APIVersion.NewDns()) {
				labelsAndKeys = new[] {
					new[] { "addr_prefix", "addresses.lan.addr" },
					new[] { "general.defaultgw", "general.defaultgw" },
					new[] { "primary_dns", "dnssrv.0.parent.1" },
					new[] { "MTU", "interfaces.1.mtu" }
				};
			} else {
				labelsAndKeys = new[] {
					new[] { "addr_prefix", "addresses.lan.addr" },
					new[] { "general.defaultgw", "general.defaultgw" },
					new[] { "primary_dns", "dnssrv.parent.1" },
					new[] { "MTU", "interfaces.1.mtu" }
				};
			}
			// Row i holds the label in column 0 and the box in column 1, so the rows follow the
			// order of labelsAndKeys.
			for (int i = 0; i < labelsAndKeys.Length; i++) {
				var label = new Label();
				label.Anchor = AnchorStyles.Left;
				AddToPanel(panel, label, 0, i);
				var box = new TextBox();
				box.Dock = DockStyle.Fill;
				AddToPanel(panel, box, 1, i);
				
				// Only the address row is mandatory, and it shares its line with the prefix box,
				// so only rows 1 to 3 span columns 1 to 3. Tab order is address 0, prefix box 1,
				// then i+1 gives 2, 3 and 4.
				if (i == 0) {
					label.Text = i18n.T(labelsAndKeys[i][0]) + "*:";
					AddMandatoryValidator(box);
					box.TabIndex = 0;
				} else {
					label.Text = i18n.T(labelsAndKeys[i][0]) + ":";
					panel.SetColumnSpan(box, 3);
					box.TabIndex = i+1;
				}
				AddAssoc(box, labelsAndKeys[i][1]);
			}
			
			var slash = new Label();
			// It would like to be centered, but no matter what I do,
			// the layout gets messed up. Remains an enigma.
			slash.Anchor = AnchorStyles.None;
			slash.Text="/";
			AddToPanel(panel, slash, 2, 0);
			
			var prefBox = new TextBox();
			prefBox.Dock = DockStyle.Fill;
			prefBox.TabIndex = 1;
			AddToPanel(panel, prefBox, 3, 0);
			AddMandatoryValidator(prefBox);
			AddAssoc(prefBox, "addresses.lan.addr.prefixlen");
			
			var explain = new Label();
			explain.Anchor = AnchorStyles.Left;
			explain.Text = i18n.T("mandatory_input");
			// Row 4 is the first row below input rows 0 to 3.
			AddToPanel(panel, explain, 0, 4);
			
			
			// Disable DHCP
			AddAssoc("0", "interfaces.1.dhcp");
		}
		
		public override WizardPage GetNextPage() {
			return CreateNextPage<EndGenPage>();
		}
	}
}
