/*
 * Asks for the old PIN and the new PIN twice. It calls onChange synchronously on the UI thread,
 * then closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace daltavel {
    /// <summary>
    /// Asks for the old PIN and the new one twice; OK calls onChange(old, new) once both new
    /// entries match.
    /// </summary>
    public class ChangePIN : Form {
        private readonly Action<string, string> onChange;
        private TextBox oldPinBox;
        private TextBox newPinBox;
        private TextBox repeatPinBox;
        private Label messageLbl;

        public ChangePIN(Action<string, string> onChange) {
            this.onChange = onChange;
            InitializeComponent();
            Theme.AdjustFont(this);
        }

        private void InitializeComponent() {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Padding = new Padding(10) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            oldPinBox = new TextBox { Name = "oldPinBox", Dock = DockStyle.Fill, UseSystemPasswordChar = true };
            newPinBox = new TextBox { Name = "newPinBox", Dock = DockStyle.Fill, UseSystemPasswordChar = true };
            repeatPinBox = new TextBox { Name = "repeatPinBox", Dock = DockStyle.Fill, UseSystemPasswordChar = true };
            messageLbl = new Label { AutoSize = true, ForeColor = Color.DarkRed };
            var okBtn = new Button { Name = "okBtn", Text = i18n.T("OK"), AutoSize = true };
            var cancelBtn = new Button { Text = i18n.T("Cancel"), AutoSize = true, DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
            buttons.Controls.Add(cancelBtn);
            buttons.Controls.Add(okBtn);
            layout.Controls.Add(new Label { Text = i18n.T("OldPin"), AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            layout.Controls.Add(oldPinBox, 1, 0);
            layout.Controls.Add(new Label { Text = i18n.T("NewPin"), AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
            layout.Controls.Add(newPinBox, 1, 1);
            layout.Controls.Add(new Label { Text = i18n.T("repeat"), AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
            layout.Controls.Add(repeatPinBox, 1, 2);
            layout.Controls.Add(messageLbl, 0, 3);
            layout.SetColumnSpan(messageLbl, 2);
            layout.Controls.Add(buttons, 0, 4);
            layout.SetColumnSpan(buttons, 2);
            okBtn.Click += okBtn_Click;
            AcceptButton = okBtn;
            CancelButton = cancelBtn;
            Controls.Add(layout);
            Text = i18n.T("ChangePin");
            ClientSize = new Size(360, 190);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
        }

        private void okBtn_Click(object sender, EventArgs e) {
            // A mismatch keeps the dialog open and clears only the repeat box. The old PIN is not
            // checked here.
            if (newPinBox.Text != repeatPinBox.Text) {
                messageLbl.Text = i18n.T("PinsDiffer");
                repeatPinBox.Text = "";
                repeatPinBox.Focus();
                return;
            }
            onChange(oldPinBox.Text, newPinBox.Text);
            DialogResult = DialogResult.OK;
        }
    }
}
