/*
 * Shows a fixed-size dialog with the program's symbol and translated name. Below them are three
 * rows giving the GUI's version, the library's (Veltanex.DllVersion) and the service's
 * (Veltanex.ServiceVersion).
 */
using System.Drawing;
using System.Windows.Forms;
using veltanex;

namespace daltavel {
    /// <summary>
    /// The program's name and the versions of GUI, library and service.
    /// </summary>
    public class About : Form {
        public About() {
            // Row 0 holds the symbol and title, rows 1 to 3 the versions, and row 4 the close
            // button.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Padding = new Padding(10) };
            var title = new Label { Text = i18n.T("AppName"), AutoSize = true, Font = new Font(Font.FontFamily, 12, FontStyle.Bold) };
            layout.Controls.Add(new PictureBox { Image = Properties.Resources.app_symbol, SizeMode = PictureBoxSizeMode.AutoSize }, 0, 0);
            layout.Controls.Add(title, 1, 0);
            AddRow(layout, 1, "GUI", Version.AsString());
            AddRow(layout, 2, "Library", Veltanex.DllVersion());
            AddRow(layout, 3, "Service", Veltanex.ServiceVersion());
            // The button is both AcceptButton and CancelButton with DialogResult OK, so Enter,
            // Escape or a click all close the dialog when it is shown with ShowDialog.
            var closeBtn = new Button { Text = i18n.T("Close"), AutoSize = true, DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right };
            layout.Controls.Add(closeBtn, 1, 4);
            AcceptButton = closeBtn;
            CancelButton = closeBtn;
            Controls.Add(layout);
            Text = i18n.T("About");
            ClientSize = new Size(420, 190);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Theme.AdjustFont(this);
        }

        private static void AddRow(TableLayoutPanel layout, int row, string name, string value) {
            layout.Controls.Add(new Label { Text = name + ":", AutoSize = true }, 0, row);
            // The value label is named after the row, for example "LibraryVersion", so it can be
            // found by name.
            layout.Controls.Add(new Label { Name = name + "Version", Text = value, AutoSize = true }, 1, row);
        }
    }
}
