/*
 * Builds its own modal, topmost form with a question icon and Yes and No buttons. A WinForms timer
 * fires on the UI thread and ends the dialog with the default button's result unless the user
 * answers first.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace daltavel {
    /// <summary>
    /// A message box that closes itself with its default button after a timeout. Its caller asks
    /// a Yes/No question, so that is the one set of buttons and the one icon it shows.
    /// </summary>
    public static class MessageBoxEx {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, uint timeoutMs) {
            DialogResult[] results = { DialogResult.Yes, DialogResult.No };
            // Button2 selects No, and any other default selects Yes.
            int defaultIndex = defaultButton == MessageBoxDefaultButton.Button2 ? 1 : 0;
            using (var form = new Form { Text = caption, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                                         StartPosition = FormStartPosition.CenterScreen, TopMost = true, ClientSize = new Size(400, 140) })
            using (var timer = new Timer { Interval = (int)Math.Max(1, Math.Min(timeoutMs, int.MaxValue)) }) {
                var label = new Label { Text = text, Dock = DockStyle.Fill, Padding = new Padding(10), TextAlign = ContentAlignment.MiddleLeft };
                var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Bottom, AutoSize = true };
                form.Controls.Add(new PictureBox { Image = SystemIcons.Question.ToBitmap(), Dock = DockStyle.Left, Width = 48, SizeMode = PictureBoxSizeMode.CenterImage });
                // In a right-to-left flow the first control added is the rightmost, so adding No
                // first gives "Yes No" from left to right.
                for (int i = results.Length - 1; i >= 0; i--) {
                    var button = new Button { Text = results[i].ToString(), DialogResult = results[i], AutoSize = true };
                    panel.Controls.Add(button);
                    if (i == defaultIndex) {
                        form.AcceptButton = button;
                        // AcceptButton only handles Enter, so the default button also gets focus
                        // once the form is shown.
                        form.Shown += delegate { button.Focus(); };
                    }
                }
                form.Controls.Add(label);
                form.Controls.Add(panel);
                // Bringing the label to the front makes it dock last, so it fills the space left
                // by the panel and the icon.
                label.BringToFront();
                // Setting DialogResult ends ShowDialog. Stopping first keeps a second tick from
                // firing.
                timer.Tick += delegate {
                    timer.Stop();
                    form.DialogResult = results[defaultIndex];
                };
                timer.Start();
                // The timer starts before the form is shown. Both are disposed after the answer is
                // returned.
                return form.ShowDialog();
            }
        }
    }
}
