/*
 * Shows a resizable window whose read-only text holds each error translated by key, with a blank
 * line between errors. Details opens a modal Details window over the same protocol BindingSource.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace daltavel {
    /// <summary>
    /// Shows translated error messages, modeless, with a way to the Details window.
    /// </summary>
    public class Error : Form {
        private readonly BindingSource protocol;

        /// <summary>
        /// A single error is wrapped in an array for the main constructor.
        /// </summary>
        public Error(string error, BindingSource protocol) : this(new[] { error }, protocol) {
        }

        public Error(string[] errors, BindingSource protocol) {
            this.protocol = protocol;
            var text = new TextBox {
                Name = "errorBox", Text = string.Join("\r\n\r\n", errors.Select(e => i18n.T(e))), Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = SystemColors.Window
            };
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true };
            var closeBtn = new Button { Name = "closeBtn", Text = i18n.T("Close"), AutoSize = true };
            var detailsBtn = new Button { Name = "detailsBtn", Text = i18n.T("Details"), AutoSize = true };
            // Close is called directly: a DialogResult would close the form only when it is shown
            // with ShowDialog.
            closeBtn.Click += delegate { Close(); };
            detailsBtn.Click += delegate {
                // The Details window is disposed as soon as its modal loop ends.
                using (var details = new Details(this.protocol)) {
                    details.ShowDialog(this);
                }
            };
            buttons.Controls.Add(closeBtn);
            buttons.Controls.Add(detailsBtn);
            // The Fill text box is added before the Bottom-docked buttons, which puts it in front.
            // WinForms then docks the buttons first, and the text takes the remaining space.
            Controls.Add(text);
            Controls.Add(buttons);
            CancelButton = closeBtn;
            Text = i18n.T("Failure");
            Icon = Properties.Resources.error;
            ClientSize = new Size(420, 200);
            StartPosition = FormStartPosition.CenterScreen;
            Theme.AdjustFont(this);
        }
    }
}
