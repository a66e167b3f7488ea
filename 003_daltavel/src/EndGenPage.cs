/*
 * Final wizard page. It asks for a required profile name and two yes/no choices: whether the
 * profile is saved permanently and whether it connects automatically. Each radio button is
 * associated with the value it stores when chosen, and No is preselected for both questions.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using veltanex;

namespace daltavel
{
    class EndGenPage : WizardPage
    {
        public override Tuple<string, string, string> GetStepDescr()
        {
            // With stepNumber 6 this gives the translated step word, then " 6: ", then the
            // translated end text; the third tuple item is empty.
            var stTxt = String.Format("{0} {1}: {2}",
                i18n.T("steps.step_gen"),
                stepNumber,
                i18n.T("steps.end_gen")
            );
            return Tuple.Create(stTxt, "steps.end_gen", "");
        }

        public override void ShowControls(TableLayoutPanel panel)
        {

            var lblName = new Label()
            {
                Text = i18n.T("choose_name"),
                MaximumSize = new Size(150, 0),
            };
            var txtName = new TextBox()
            {
                Dock = DockStyle.Fill
            };
            AddMandatoryValidator(txtName);
            var lblPerPrompt = new Label()
            {
                Text = i18n.T("save_permanent").Replace(" <br> ", "\n"),
                MaximumSize = new Size(230, 0),
            };
            var radPerY = new RadioButton()
            {
                Text = i18n.T("yes"),
                Tag = "true",
                Location = new Point(10, 0),
            };
            // No is checked by default, so permanent stays "false" unless the user picks Yes.
            var radPerN = new RadioButton()
            {
                Text = i18n.T("no"),
                Tag = "false",
                Checked = true,
                Location = new Point(10, 20),
            };
            // Each pair sits in its own Panel because WinForms groups radio buttons by container;
            // if both pairs shared one panel, choosing an answer to one question would clear the
            // other.
            var panPer = new Panel();
            panPer.Controls.Add(radPerY);
            panPer.Controls.Add(radPerN);
            var lblAutoPrompt = new Label()
            {
                Text = i18n.T("autoconnect").Replace(" <br> ", "\n"),
                MaximumSize = new Size(230, 0),
            };
            var radAutoY = new RadioButton()
            {
                Text = i18n.T("yes"),
                Tag = "true",
                Location = new Point(10, 0),
            };
            var radAutoN = new RadioButton()
            {
                Text = i18n.T("no"),
                Tag = "false",
                Checked = true,
                Location = new Point(10, 20),
            };
            var panAuto = new Panel();
            panAuto.Controls.Add(radAutoY);
            panAuto.Controls.Add(radAutoN);

            var cardState = Veltanex.GetCurrentCardState();
            // The auto-connect prompt is hidden when the device's API version does not support it,
            // or no card state is to be had. The panel is still added and associated, so "No"
            // ("0") is still recorded.
            if (cardState == null || !cardState.APIVersion.SupportsAutoConnect())
            {
                lblAutoPrompt.Visible = false;
                radAutoY.Visible = false;
                radAutoN.Visible = false;
            }
            
            // Six rows in pairs: each prompt spans an auto-sized row plus a fixed 30-pixel row and
            // two columns.
            panel.RowCount = 6;
            panel.ColumnCount = 3;
            AddToPanel(panel, lblName, 0, 0);
            AddToPanel(panel, txtName, 1, 0);
            panel.SetColumnSpan(txtName, 2);
            AddToPanel(panel, lblPerPrompt, 0, 2);
            panel.SetRowSpan(lblPerPrompt, 2);
            panel.SetColumnSpan(lblPerPrompt, 2);

            AddToPanel(panel, panPer, 3, 2);
            
            AddToPanel(panel, lblAutoPrompt, 0, 4);
            panel.SetRowSpan(lblAutoPrompt, 2);
            panel.SetColumnSpan(lblAutoPrompt, 2);
            AddToPanel(panel, panAuto, 3, 4);

            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

            // Both buttons of a pair share one key, each with its own value: permanent stores
            // "true" or "false", and profile_isauto stores "1" or "0".
            AddAssoc(txtName, "profile_name", false);
            AddAssoc(radPerY, "permanent", "true");
            AddAssoc(radPerN, "permanent", "false");
            AddAssoc(radAutoY, "profile_isauto", "1");
            AddAssoc(radAutoN, "profile_isauto", "0");
        }

        /// <summary>
        /// IsLastPage returns true, so this page has no successor, and asking for one throws
        /// ApplicationException.
        /// </summary>
        public override WizardPage GetNextPage()
        {
            throw new System.ApplicationException();
        }

        public override bool IsLastPage()
        {
            return true;
        }
    }
}
