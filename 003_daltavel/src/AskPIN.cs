/*
 * Asks for the PIN. OK disables the input and runs onPin on a thread-pool thread with the form and
 * the PIN box. Retry changes controls, so the callback has to reach it through the UI thread.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace daltavel {
    /// <summary>
    /// Asks for the smartcard PIN. OK runs onPin off the UI thread; the caller closes the form on
    /// success and calls Retry after a failure.
    /// </summary>
    public class AskPIN : Form {
        private readonly Action<AskPIN, TextBox> onPin;
        private TextBox pinBox;
        private Button okBtn;
        private Label infoLbl;

        public AskPIN(Action<AskPIN, TextBox> onPin) {
            this.onPin = onPin;
            InitializeComponent();
            Theme.AdjustFont(this);
        }

        private void InitializeComponent() {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(10) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            infoLbl = new Label { Text = i18n.T("rekey_required_long"), AutoSize = true, MaximumSize = new Size(330, 0) };
            pinBox = new TextBox { Name = "pinBox", Dock = DockStyle.Fill, UseSystemPasswordChar = true };
            okBtn = new Button { Name = "okBtn", Text = i18n.T("OK"), AutoSize = true };
            var cancelBtn = new Button { Name = "cancelBtn", Text = i18n.T("Cancel"), AutoSize = true, DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
            buttons.Controls.Add(cancelBtn);
            buttons.Controls.Add(okBtn);
            layout.Controls.Add(infoLbl, 0, 0);
            layout.SetColumnSpan(infoLbl, 2);
            layout.Controls.Add(new Label { Text = i18n.T("PIN"), AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
            layout.Controls.Add(pinBox, 1, 1);
            layout.Controls.Add(buttons, 0, 2);
            layout.SetColumnSpan(buttons, 2);
            okBtn.Click += okBtn_Click;
            AcceptButton = okBtn;
            CancelButton = cancelBtn;
            Controls.Add(layout);
            Text = i18n.T("rekey_required");
            ClientSize = new Size(360, 150);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
        }

        private void okBtn_Click(object sender, EventArgs e) {
            pinBox.Enabled = false;
            okBtn.Enabled = false;
            // RekeySmartcard blocks, so the form stays responsive while it runs.
            ThreadPool.QueueUserWorkItem(_ => onPin(this, pinBox));
        }

        /// <summary>
        /// Undoes the disabling done by okBtn_Click, so another PIN can be entered.
        /// </summary>
        public void Retry() {
            pinBox.Enabled = true;
            okBtn.Enabled = true;
            pinBox.Focus();
        }
    }
}
