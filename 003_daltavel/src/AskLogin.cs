/*
 * OK disables the inputs and passes the name and password to the login callback, then the dialog
 * stays open. The poller later reports back through authFailed or authSucceed, from its own
 * thread. OnUiThread moves that work onto the form's thread. The waiting flag ties the parts
 * together: it turns Cancel into Abort and decides the result when the program closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using veltanex;

namespace daltavel {
    /// <summary>
    /// Asks for login name and password and waits for the poller's answer. With a hidden password
    /// only the login name is asked and that password is sent. Abort while waiting returns Abort;
    /// Cancel or closing returns Cancel.
    /// </summary>
    public class AskLogin : Form {
        private readonly LoginCallback login;
        private readonly Action abort;
        private readonly Action cancel;
        private readonly string hiddenPassword;
        private bool waiting;

        private TextBox nameBox;
        private TextBox passwordBox;
        private Label messageLbl;
        private Button okBtn;
        private Button cancelBtn;

        public AskLogin(string title, LoginCallback login, Action abort, Action cancel, string hiddenPassword) {
            this.login = login;
            this.abort = abort;
            this.cancel = cancel;
            // An empty hidden password counts as none, so the password field is shown.
            this.hiddenPassword = String.IsNullOrEmpty(hiddenPassword) ? null : hiddenPassword;
            InitializeComponent();
            Text = title + " - " + i18n.T("Login");
            Theme.AdjustFont(this);
        }

        private void InitializeComponent() {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(10) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            nameBox = new TextBox { Name = "nameBox", Dock = DockStyle.Fill };
            passwordBox = new TextBox { Name = "passwordBox", Dock = DockStyle.Fill, UseSystemPasswordChar = true };
            messageLbl = new Label { Name = "messageLbl", AutoSize = true, ForeColor = Color.DarkRed, MaximumSize = new Size(330, 0) };
            okBtn = new Button { Name = "okBtn", Text = i18n.T("OK"), AutoSize = true };
            cancelBtn = new Button { Name = "cancelBtn", Text = i18n.T("Cancel"), AutoSize = true };
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
            buttons.Controls.Add(cancelBtn);
            buttons.Controls.Add(okBtn);

            layout.Controls.Add(new Label { Text = i18n.T("LoginName"), AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            layout.Controls.Add(nameBox, 1, 0);
            if (hiddenPassword == null) {
                layout.Controls.Add(new Label { Text = i18n.T("Password"), AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
                layout.Controls.Add(passwordBox, 1, 1);
            }
            layout.Controls.Add(messageLbl, 0, 2);
            layout.SetColumnSpan(messageLbl, 2);
            layout.Controls.Add(buttons, 0, 3);
            layout.SetColumnSpan(buttons, 2);

            okBtn.Click += okBtn_Click;
            cancelBtn.Click += cancelBtn_Click;
            FormClosing += AskLogin_FormClosing;
            // Enter logs in, Escape cancels (or aborts a running login).
            AcceptButton = okBtn;
            CancelButton = cancelBtn;
            Controls.Add(layout);
            ClientSize = new Size(360, 170);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
        }

        private void okBtn_Click(object sender, EventArgs e) {
            // Guards against a second login while one is still running.
            if (waiting) {
                return;
            }
            SetWaiting(true);
            messageLbl.Text = i18n.T("LoggingIn");
            // When a hidden password is set, it is sent and the password box is ignored.
            login(nameBox.Text, hiddenPassword ?? passwordBox.Text);
        }

        /// <summary>
        /// Setting DialogResult closes a form shown with ShowDialog.
        /// </summary>
        private void cancelBtn_Click(object sender, EventArgs e) {
            if (waiting) {
                waiting = false;
                abort();
                DialogResult = DialogResult.Abort;
            } else {
                // The cancel action may be null, and then only the Cancel result is set.
                if (cancel != null) {
                    cancel();
                }
                DialogResult = DialogResult.Cancel;
            }
        }

        private void AskLogin_FormClosing(object sender, FormClosingEventArgs e) {
            // A DialogResult that is already set means a button or authSucceed started the close,
            // so nothing more is done.
            if (DialogResult != DialogResult.None) {
                return;
            }
            // The window's close box and Alt+F4 act like the Cancel or Abort button.
            if (e.CloseReason == CloseReason.UserClosing) {
                cancelBtn_Click(this, EventArgs.Empty);
            } else {
                // Closed by the program: the main window reached READY while the login ran.
                DialogResult = waiting ? DialogResult.OK : DialogResult.Cancel;
            }
        }

        private void SetWaiting(bool on) {
            waiting = on;
            nameBox.Enabled = !on;
            passwordBox.Enabled = !on;
            okBtn.Enabled = !on;
            cancelBtn.Text = i18n.T(on ? "Abort" : "Cancel");
        }

        private void OnUiThread(Action action) {
            if (IsDisposed) {
                return;
            }
            // BeginInvoke queues the work without blocking the poller thread. A disposed form is
            // skipped, so late replies do nothing.
            if (InvokeRequired) {
                BeginInvoke(action);
            } else {
                action();
            }
        }

        /// <summary>
        /// Called on a poller thread.
        /// </summary>
        public void authFailed(string msg) {
            OnUiThread(() => {
                Logging.Debug("AskLogin: login failed: " + msg);
                SetWaiting(false);
                // The message from the poller is used as a translation key.
                messageLbl.Text = i18n.T(msg);
                passwordBox.Text = "";
                (hiddenPassword == null ? passwordBox : nameBox).Focus();
            });
        }

        /// <summary>
        /// Called on a poller thread.
        /// </summary>
        public void authSucceed() {
            OnUiThread(() => {
                waiting = false;
                DialogResult = DialogResult.OK;
                Close();
            });
        }
    }
}
