/*
 * Shows one message, untranslated, in a scrollable read-only box with a close button.
 */
using System.Drawing;
using System.Windows.Forms;

namespace daltavel {
    /// <summary>
    /// Shows one card message in full, modeless, with a close button.
    /// </summary>
    public class Notification : Form {
        public Notification(string message) {
            // Turning CRLF into LF first, then every LF into CRLF, gives uniform CRLF line breaks,
            // which a multiline TextBox needs. Example: "a\nb\r\nc" becomes "a\r\nb\r\nc".
            var text = new TextBox {
                Name = "messageBox", Text = message.Replace("\r\n", "\n").Replace("\n", "\r\n"), Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = SystemColors.Window
            };
            var closeBtn = new Button { Text = i18n.T("Close"), Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            // Close is called as well, because the form may be shown modeless, where DialogResult
            // alone does not close it.
            closeBtn.Click += delegate { Close(); };
            Controls.Add(text);
            Controls.Add(closeBtn);
            CancelButton = closeBtn;
            Text = i18n.T("Notifications");
            ClientSize = new Size(420, 220);
            StartPosition = FormStartPosition.CenterScreen;
            Theme.AdjustFont(this);
        }
    }
}
