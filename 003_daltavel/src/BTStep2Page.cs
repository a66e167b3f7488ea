/*
 * Builds two Bluetooth wizard steps. The first scans for nearby devices, lists them, pairs the
 * chosen one and records its MAC and name. The second collects the connection type and dial-up
 * settings. Scanning and pairing each run on a worker thread that is added to
 * wizardForm.OurThreads, while doWithProgress advances the progress bar from a further thread and
 * reaches every control through Invoke. btDevices holds the scan result in the same order as the
 * list rows, which is what lets a pair click map the selected row back to its device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using veltanex;

namespace daltavel
{
    /// <summary>
    /// A device must be selected and show the paired icon (image 1) before Continue is enabled on
    /// this page.
    /// </summary>
    class BTStep2Page : WizardPage
    {
        ListView btList;
        ProgressBar progBar;
        Button scanBtn, pairBtn;

        /// <summary>
        /// Worker threads for scan and pair; each is added to wizardForm.OurThreads when it starts.
        /// </summary>
        Thread scanThread, pairThread;

        /// <summary>
        /// Replace swaps every "3" in the translated title for stepNumber, so on step 4 the 3
        /// becomes 4; the other two items are keys returned untranslated.
        /// </summary>
        public override Tuple<string, string, string> GetStepDescr()
        {
            return Tuple.Create(
                i18n.T("steps.3_bt").Replace("3", stepNumber.ToString()),
                "steps.3_bt_edit",
                "bt_scan_intro"
            );
        }

        void scanBtn_Click(object sender, EventArgs e)
        {
            // The scan can run as long as the device takes, so it stays off the UI thread; both
            // buttons remain disabled until doScan's reset delegate turns them back on.
            scanThread = new Thread(doScan);
            wizardForm.OurThreads.Add(scanThread);
            scanThread.Start();
            scanBtn.Enabled = false;
            pairBtn.Enabled = false;
        }

        /// <summary>
        /// Devices from the last successful scan, in the same order as the rows of btList;
        /// pairBtn_Click indexes it by the selected row, so both are refilled together in doScan.
        /// </summary>
        List<CardScannedBT> btDevices;

        void pairBtn_Click(object sender, EventArgs e)
        {
            // With no selected row there is nothing to pair.
            if (btList.SelectedItems.Count == 0) return;
            var btDev = btDevices[btList.SelectedIndices[0]];
            pairThread = new Thread(doPair);
            wizardForm.OurThreads.Add(pairThread);
            // The pairing thread gets the row's Name, which doScan set to the device ID.
            pairThread.Start(btList.SelectedItems[0].Name);
            scanBtn.Enabled = false;
            pairBtn.Enabled = false;
            // The PIN box appears after the thread has started, so pairing is already under way
            // while the user reads the PIN; Show blocks this handler until OK is pressed.
            MessageBox.Show(
                i18n.T("EnterPin", btDev.GetPIN()),
                i18n.T("EnterPinCaption"),
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
        }

        /// <summary>
        /// Runs action on the calling worker thread while a ticker thread adds 500 to the bar every
        /// 500 ms, so the bar gains one unit per millisecond; e.g. maxTime 10000 gives 20 steps,
        /// about ten seconds. action's result only decides whether the bar ends full (true) or back
        /// at zero (false).
        /// </summary>
        void doWithProgress(int maxTime, Func<bool> action, Action reset)
        {
            Action progStep = () => progBar.PerformStep();
            Action progFinish = () => progBar.Value = progBar.Maximum;
            Action barSetup = () => {
                progBar.Step = 500;
                progBar.Maximum = maxTime;
                progBar.Value = 0;
            };
            // The ticker stops by itself once Value reaches Maximum, even if action is still
            // running; PerformStep never goes past Maximum.
            var progThread = new Thread(() =>
            {
                while (progBar.Value < progBar.Maximum)
                {
                    Thread.Sleep(500);
                    // Skips the Invoke when the bar has no window handle.
                    if (progBar.IsHandleCreated) progBar.Invoke(progStep);
                }
            });
            bool ret = false;
            try
            {
                // Setup goes through Invoke because this method runs on a worker thread, and it
                // finishes before the ticker starts reading Value.
                progBar.Invoke(barSetup);
                progThread.Start();
                ret = action();
            }
            finally
            {
                // This runs even when action throws: the ticker stops, reset re-enables the
                // buttons, and then the bar is set full on success or back to zero otherwise,
                // since ret stays false on an exception.
                progThread.Abort();
                reset();
                if (progBar.IsHandleCreated)
                    if (ret) progBar.Invoke(progFinish);
                    else progBar.Invoke(barSetup);
            }
        }

        void doScan()
        {
            // VeltanexTimeout only sets the bar's length; the scan call itself runs until it
            // returns.
            doWithProgress(VeltanexConfig.GetConfig().VeltanexTimeout, () =>
            {
                var scanRes = Veltanex.ScanBluetooth();
                // On failure the error key is translated, logged and shown, and btDevices and the
                // list are left untouched.
                if (scanRes.Failed)
                {
                    var errorMsg = i18n.T(scanRes.Error);
                    Logging.Error("Bluetooth scan failed: " + errorMsg);
                    MessageBox.Show(
                        i18n.T("BluetoothScanFailed", errorMsg),
                        i18n.T("Failure"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                    return false;
                }
                else
                {
                    btDevices = scanRes.Object;
                    // A null list is handled as a failure: it is logged, no message is shown, and
                    // the bar is reset.
                    if (btDevices == null)
                    {
                        Logging.Error("List of scanned Bluetooth devices was null");
                        return false;
                    }
                    // Rows are rebuilt on the UI thread between BeginUpdate and EndUpdate. The
                    // first column has blank text and shows only the icon: image 1 when
                    // GetPaired() returns "1", image 0 otherwise. Each row's Name holds the device
                    // ID that doPair looks up.
                    btList.Invoke((Action)delegate
                    {
                        btList.BeginUpdate();
                        btList.Items.Clear();
                        foreach (var btDevice in btDevices)
                        {
                            var lvi = new ListViewItem(new string[] {
                                "",
                                btDevice.GetName(),
                                btDevice.GetMAC()
                            });
                            lvi.Name = btDevice.ID;
                            lvi.ImageIndex = btDevice.GetPaired() == "1" ? 1 : 0;
                            btList.Items.Add(lvi);
                        }
                        btList.EndUpdate();
                    });
                    return true;
                }
            }, delegate
            {
                // Called from doWithProgress's finally; pairBtn is only re-enabled if a row is
                // still selected, matching the SelectedIndexChanged rule.
                scanBtn.Invoke((Action)delegate
                {
                    scanBtn.Enabled = true;
                    if (btList.SelectedItems.Count > 0)
                        pairBtn.Enabled = true;
                });
            });
        }

        void doPair(object id)
        {
            // Pairing gets four times the scan timeout on the bar, e.g. 40000 when the timeout is
            // 10000.
            doWithProgress(VeltanexConfig.GetConfig().VeltanexTimeout * 4, () =>
            {
                var pairRes = Veltanex.PairBluetooth((string)id);
                // Only the exact reply "Successful" counts. Any other reply is logged with the ID
                // and treated as failure, with no message to the user.
                if (pairRes != "Successful")
                {
                    Logging.Error("Bluetooth pairing with ID " + id + " failed, resp: " + pairRes);
                    return false;
                }
                else
                {
                    btList.Invoke((Action)delegate
                    {
                        // The row is found by its Name key rather than by position; if no row has
                        // that key (-1), nothing is marked.
                        var selectedIndex = btList.Items.IndexOfKey((string)id);
                        if (selectedIndex == -1) return;
                        btList.Items[selectedIndex].ImageIndex = 1;
                        // The selection need not change, so Continue follows the new icon here too.
                        wizardForm.continueBtn.Enabled = btList.SelectedItems.Count > 0 && btList.SelectedItems[0].ImageIndex == 1;
                    });
                    return true;
                }
            }, delegate
            {
                pairBtn.Invoke((Action)delegate
                {
                    scanBtn.Enabled = true;
                    if (btList.SelectedItems.Count > 0)
                        pairBtn.Enabled = true;
                });
            });
        }

        public override void ShowControls(TableLayoutPanel panel)
        {
            // Layout: the device list fills the top row, the scan and pair buttons sit one above
            // the other in column 0, and the progress bar spans both of their rows beside them.
            panel.RowCount = 3;
            panel.ColumnCount = 2;
            
            btList = new ListView();
            btList.Dock = DockStyle.Fill;
            btList.View = View.Details;
            btList.Columns.Add("", 30); // status/connected
            btList.Columns.Add("Name", 134);
            btList.Columns.Add("MAC", 134);
            btList.FullRowSelect = true;
            // Icons come from wizardForm.imageList; doScan and doPair use index 0 for unpaired and
            // 1 for paired devices.
            btList.SmallImageList = wizardForm.imageList;
            AddToPanel(panel, btList, 0, 0);
            panel.SetColumnSpan(btList, 2);

            scanBtn = new Button();
            scanBtn.Text = i18n.T("scan_bt");
            scanBtn.Click += scanBtn_Click;
            scanBtn.Dock = DockStyle.Fill;
            AddToPanel(panel, scanBtn, 0, 1);

            pairBtn = new Button();
            pairBtn.Text = i18n.T("PairPhone");
            pairBtn.Click += pairBtn_Click;
            pairBtn.Dock = DockStyle.Fill;
            pairBtn.Enabled = false;
            AddToPanel(panel, pairBtn, 0, 2);

            progBar = new ProgressBar();
            progBar.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            AddToPanel(panel, progBar, 1, 1);
            panel.SetRowSpan(progBar, 2);

            // Continue starts disabled and is turned on only for a selected row with the paired
            // icon, while pairBtn needs just a selection.
            wizardForm.continueBtn.Enabled = false;
            btList.SelectedIndexChanged += delegate(object sender, EventArgs e) {
                var hasSelection = (btList.SelectedItems.Count > 0);
                wizardForm.continueBtn.Enabled = hasSelection && 
                    (btList.SelectedItems[0].ImageIndex == 1);
                pairBtn.Enabled = hasSelection;
            };

            // The first row takes all spare height for the list; the button rows size to their
            // content.
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // The phone key reads the selected row's MAC (column 2), or null with no selection.
            // The setter is empty, so loading saved values leaves the list unchanged.
            AddAssoc(btList, "interfaces.4.subtype.modem.bt_phone",
                delegate(ListView list) {
                    if(list.SelectedItems.Count <= 0) return null;
                    else return list.SelectedItems[0].SubItems[2].Text;
                },
                delegate(ListView list, string val) { }
            );

            // The selected device's name (column 1) becomes profile_name, the same key EndGenPage
            // binds to its name box.
            AddAssoc(btList, "profile_name",
                delegate(ListView list) {
                    if(list.SelectedItems.Count <= 0) return null;
                    else return list.SelectedItems[0].SubItems[1].Text;
                },
                delegate(ListView list, string val) { }
            );
        }

        public override WizardPage GetNextPage()
        {
            return CreateNextPage<BTStep3Page>();
        }
    }

    /// <summary>
    /// Collects the Bluetooth connection type and dial-up settings; when editing, it adds a
    /// bt_phone row at the top so the stored address can be changed by hand.
    /// </summary>
    class BTStep3Page : WizardPage
    {
        public override Tuple<string, string, string> GetStepDescr()
        {
            // Same renumbering as step 2, with every "5" in the title replaced by stepNumber.
            return Tuple.Create(
                i18n.T("steps.5_bt").Replace("5", stepNumber.ToString()),
                "steps.5_bt_edit",
                "enter_information_if_needed"
            );
        }

        public override void ShowControls(TableLayoutPanel panel)
        {
            panel.ColumnCount = 2;
            // Row 0 holds the intro and type box, and parameter i takes row i+1, so the six
            // parameters fill rows 1 to 6, or 1 to 7 with the editing row.
            panel.RowCount = isEditing ? 9 : 8;
            
            var lblIntl = new Label();
            lblIntl.Text = i18n.T("bt_edit");
            lblIntl.Anchor = AnchorStyles.Left;
            // Width is capped at 150 pixels; a height of 0 means no height limit.
            lblIntl.MaximumSize = new System.Drawing.Size(150, 0);
            AddToPanel(panel, lblIntl, 0, 0);
            
            // contypes lines up with the displayed DUN and PAN items and is handed to the
            // association in that order.
            var contypes = new string[]{ "dun", "pan" };
            var conTypeBox = new ComboBox();
            conTypeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            conTypeBox.Items.AddRange(new string[]{"DUN", "PAN"});
            conTypeBox.SelectedIndex = 0;
            conTypeBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            AddToPanel(panel, conTypeBox, 1, 0);
            AddAssoc(conTypeBox, "interfaces.4.subtype.modem.bt_contype", contypes);

            // Each entry pairs a configuration key with the translation key for its label.
            var paramMap = new [] {
                new [] { "interfaces.4.subtype.modem.username", "interfaces.subtype.pppoe.username" },
                new [] { "interfaces.4.subtype.modem.passwd", "interfaces.subtype.pppoe.passwd" },
                new [] { "interfaces.4.subtype.modem.phone_nr", "interfaces.subtype.modem.phone_nr" },
                new [] { "interfaces.4.subtype.modem.apn", "interfaces.subtype.modem.apn" },
                new [] { "interfaces.4.subtype.modem.dialstr", "interfaces.subtype.modem.dialstr" },
                new [] { "interfaces.4.mtu", "MTU" },
            };

            // Union keeps the first sequence first, and because the inner arrays compare by
            // reference no entry is dropped, so bt_phone becomes row 1.
            if (isEditing)
                paramMap = new[] {
                    new [] { "interfaces.4.subtype.modem.bt_phone", "interfaces.subtype.modem.bt_phone" }
                }.Union(paramMap).ToArray();

            for (int i = 0; i < paramMap.Length; i++)
            {
                var label = new Label();
                label.Text = i18n.T(paramMap[i][1]) + ":";
                label.Anchor = AnchorStyles.Left;
                AddToPanel(panel, label, 0, i+1);
                var inBox = new TextBox();
                inBox.Dock = DockStyle.Fill;
                AddToPanel(panel, inBox, 1, i+1);
                AddAssoc(inBox, paramMap[i][0], false);
            }
        }

        public override WizardPage GetNextPage()
        {
            return CreateNextPage<EndGenPage>();
        }
    }
}
