/*
 * Collects PPPoE credentials and the MTU for interface 5, with one translated label and one text
 * box per parameter, each box associated with its configuration key. None of the fields is
 * mandatory, and the next page is EndGenPage.
 */
using System;
using System.Windows.Forms;

namespace daltavel
{
    class PPPOEStep2Page : WizardPage
    {
        public override Tuple<string, string, string> GetStepDescr()
        {
            // All three items are translation keys, returned without the step renumbering the
            // Bluetooth pages apply.
            return Tuple.Create("steps.2_pppoe", "steps.2_pppoe_edit", "enter_information_needed");
        }

        public override void ShowControls(TableLayoutPanel panel)
        {
            panel.ColumnCount = 2;
            // Four rows for three fields; the last row stays empty.
            panel.RowCount = 4;
            var paramMap = new[]
            {
                new [] { "interfaces.5.subtype.pppoe.username", "interfaces.subtype.pppoe.username" },
                new [] { "interfaces.5.subtype.pppoe.passwd", "interfaces.subtype.pppoe.passwd" },
                new [] { "interfaces.5.mtu", "MTU" }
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
            }
        }

        public override WizardPage GetNextPage()
        {
            return CreateNextPage<EndGenPage>();
        }
    }
}
