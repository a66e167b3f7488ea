/*
 * Collects USB modem settings for interface 2: six text fields from paramMap, then a mode
 * drop-down and a roaming check box, one per row from 0 to 7. A non-empty third entry in a
 * paramMap row makes that field mandatory, which adds an asterisk to its label and a mandatory
 * validator to its box. Every value is tied to its configuration key through AddAssoc.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace daltavel
{
    class USBStep2Page : WizardPage
    {
        public override Tuple<string, string, string> GetStepDescr()
        {
            return Tuple.Create("steps.2_usb", "steps.2_usb_edit", "enter_information_needed");
        }

        public override void ShowControls(TableLayoutPanel panel)
        {
            panel.ColumnCount = 2;
            panel.RowCount = 8;
            var paramMap = new[]
            {
                new [] { "interfaces.2.subtype.modem.username", "interfaces.subtype.pppoe.username", null },
                new [] { "interfaces.2.subtype.modem.passwd", "interfaces.subtype.pppoe.passwd", null },
                new [] { "interfaces.2.subtype.modem.phone_nr", "interfaces.subtype.modem.phone_nr", null },
                new [] { "interfaces.2.subtype.modem.pin", "interfaces.subtype.modem.pin", "true" },
                new [] { "interfaces.2.subtype.modem.apn", "interfaces.subtype.modem.apn", "true" },
                new [] { "interfaces.2.mtu", "MTU", null }
            };
            for (int i = 0; i < paramMap.Length; i++)
            {
                var label = new Label();
                label.Text = i18n.T(paramMap[i][1]) + ":";
                label.Anchor = AnchorStyles.Left;
                AddToPanel(panel, label, 0, i);
                var inBox = new TextBox();
                inBox.Dock = DockStyle.Fill;
                AddToPanel(panel, inBox, 1, i);
                AddAssoc(inBox, paramMap[i][0], false);
                if(!String.IsNullOrEmpty(paramMap[i][2])) {
                    // The label is rebuilt with "*" before the colon, so mandatory fields read as
                    // the translated name followed by "*:".
                    label.Text = i18n.T(paramMap[i][1]) + "*:";
                    AddMandatoryValidator(inBox);
                }
            }

            var modeLbl = new Label();
            modeLbl.Text = i18n.T("interfaces.subtype.modem.mode") + ":";
            modeLbl.Anchor = AnchorStyles.Left;
            AddToPanel(panel, modeLbl, 0, 6);
            // Stored mode codes; each displayed entry is the translation of
            // "interfaces.subtype.modem.mode.values." plus the code, in the same order as
            // modeVals, which is handed to AddAssoc.
            var modeVals = new string[]{ "0", "1", "200", "201", "100" };
            var modeBox = new ComboBox();
            modeBox.Dock = DockStyle.Fill;
            modeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            modeBox.Items.AddRange(modeVals.Select(m => i18n.T("interfaces.subtype.modem.mode.values." + m)).ToArray());
            // Index 0 preselects the first entry, the one built from code "0".
            modeBox.SelectedIndex = 0;
            AddToPanel(panel, modeBox, 1, 6);
            AddAssoc(modeBox, "interfaces.2.subtype.modem.mode", modeVals);

            var roamLbl = new Label();
            roamLbl.Text = i18n.T("interfaces.subtype.modem.roaming") + ":";
            roamLbl.Anchor = AnchorStyles.Left;
            AddToPanel(panel, roamLbl, 0, 7);
            var roamBox = new CheckBox();
            AddToPanel(panel, roamBox, 1, 7);
            // The roaming check box association is given the strings "1" and "0".
            AddAssoc(roamBox, "interfaces.2.subtype.modem.roaming", "1", "0");
        }

        public override WizardPage GetNextPage()
        {
            return CreateNextPage<EndGenPage>();
        }
    }
}
