/*
 * Lets the user pick a scanned WiFi network or type an SSID. The scan button starts doScan on its
 * own thread. doScan fakes progress with a second thread, calls Veltanex.ScanWLANs, merges
 * duplicate networks, and fills the list on the UI thread. Selecting a list item copies its SSID
 * into the text box. The continue button is enabled only while that box is non-empty. The SSID, a
 * profile name and the selected encryption are read into configuration keys for interface 3.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using veltanex;

namespace daltavel
{
	class WLANStep2Page : WizardPage
	{
		ListView wifiList;
		ProgressBar progBar;
		Button scanBtn;
		/// <summary>
		/// Each click replaces this with a new thread and also adds it to wizardForm.OurThreads.
		/// </summary>
		Thread scanThread;
		
		public override Tuple<string,string,string> GetStepDescr() {
			// Replace changes every "3" in the translated title to the page's stepNumber; with
			// stepNumber 2, "3" becomes "2".
			return Tuple.Create(i18n.T("steps.3_wifi").Replace("3", stepNumber.ToString()), "steps.3_wifi_edit", "wifi_scan_intro");
		}
		
		void scanBtn_Click (object sender, EventArgs e)
		{
			scanThread = new Thread(doScan);
			wizardForm.OurThreads.Add(scanThread);
			
			scanThread.Start();
			
			// The button stays disabled until the finally block in doScan re-enables it, so only
			// one scan runs at a time from this page.
			scanBtn.Enabled = false;
		}
		
		/// <summary>
		/// Runs off the UI thread, so every control change goes through Invoke.
		/// </summary>
		void doScan() {
			var progStep = new Action(() => {
				progBar.PerformStep();
			});
			var finishProg = new Action(() => {
				progBar.Value = progBar.Maximum;
			});
			var resetStep = new Action(() => {
				progBar.Value = 0;
			});
			var reenableBtn = new Action(() => {
				scanBtn.Enabled = true;
			});
			// Advances the bar by Step 1 every 500 ms up to Maximum 60, about 30 seconds in all.
			// It measures only elapsed time, not scan progress, and is aborted when the scan
			// returns.
			var progThread = new Thread(() => {
				try {
					while (progBar.Value < progBar.Maximum) {
						Thread.Sleep(500);
						if (progBar.IsHandleCreated) {
							progBar.Invoke(progStep);
						}
					}
				} catch (Exception exc) {
					Logging.Debug(exc);
				}
			
			});
			// Stays false on every early return or exception, so the finally block resets the bar
			// to 0 instead of filling it.
			var success = false;
			try {
				progBar.Invoke(resetStep);
				progThread.Start();
				var wlansRet = Veltanex.ScanWLANs();
				// A failed scan is logged and shown in a message box, and the list keeps its
				// previous items.
				if (wlansRet.Failed) {
					var error = i18n.T(wlansRet.Error);
					Logging.Error("WiFi scan failed: " + error);
					MessageBox.Show(i18n.T(
						"WiFiScanFailed",
						error
					), i18n.T("Failure"), MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
				var wlans = wlansRet.Object;
				if (wlans == null) {
					Logging.Error("List of scanned WLANs was null");
					return;
				}
				// Entries with the same SSID and encryption collapse into the first one seen,
				// which takes the highest signal. For example, "home"/wpa at 40 and then at 70
				// leaves one entry at 70.
				var wlanList = new List<CardScannedWLAN>();
				foreach (var wlan in wlans) {
					var existing = wlanList.FirstOrDefault(w => w.SSID == wlan.SSID && w.GetEncrypt() == wlan.GetEncrypt());
					if (existing != null) {
						Logging.Debug("updating existing WLAN " + existing.SSID + ": " + wlan.Signal + " vs. " + existing.Signal);
						if (wlan.Signal > existing.Signal)
							existing.Signal = wlan.Signal;
					} else {
						Logging.Debug("Adding WLAN: " + wlan.SSID);
						wlanList.Add(wlan);						
					}
				}
				
				wifiList.Invoke(new Action(() => {
					wifiList.BeginUpdate();
					wifiList.Items.Clear();
					foreach (var wlan in wlanList)
					{
						ListViewItem item;
						// Networks with an empty SSID are shown by BSSID in parentheses, but
						// item.Name still holds the empty SSID.
						if (wlan.SSID != "") {
							item = new ListViewItem(new[] {
								wlan.Signal + "%",
								wlan.GetSSID(),
								wlan.GetEncrypt()
							});
						} else {
							item = new ListViewItem(new[] {
								wlan.Signal + "%",
								"(" + wlan.GetBSSID() + ")",
								wlan.GetEncrypt()
							});
						}
						item.Name = wlan.SSID;
						wifiList.Items.Add(item);
					}
					
					wifiList.EndUpdate();
				}));
				
				
				
				success = true;
			} catch(Exception exc) {
				Logging.Debug(exc);
			} finally {
				// Always stops the progress thread and re-enables the button, then fills the bar
				// on success or empties it on failure; errors here are only logged.
				try {
					progThread.Abort();
					scanBtn.Invoke(reenableBtn);
					if (progBar.IsHandleCreated) {
						if (success) {
							progBar.Invoke(finishProg);
						} else {
							progBar.Invoke(resetStep);
						}
					}
				} catch (Exception exc) {
					Logging.Debug(exc);
				}
			}
		}
		
		public override void ShowControls(TableLayoutPanel panel)
		{
			panel.RowCount = 3;
			panel.ColumnCount = 2;
			
			wifiList = new ListView();
			wifiList.Dock = DockStyle.Fill;
			wifiList.View = View.Details;
			wifiList.Columns.Add("Signal", 50);
			wifiList.Columns.Add("SSID", 180);
			wifiList.Columns.Add(i18n.T("Encryption"), 68);
			wifiList.FullRowSelect = true;
			AddToPanel(panel, wifiList, 0, 0);
			panel.SetColumnSpan(wifiList, 2);
			
			scanBtn = new Button();
			scanBtn.Text = i18n.T("scan_wifi");
			scanBtn.Click += new EventHandler(scanBtn_Click);
			AddToPanel(panel, scanBtn, 0, 1);
			
			progBar = new ProgressBar();
			progBar.Maximum = 60;
			progBar.Step = 1;
			progBar.Dock = DockStyle.Fill;
			AddToPanel(panel, progBar, 1, 1);
			
			var ssidLabel = new Label();
			ssidLabel.Text = i18n.T("wifi_enter_ssid");
			AddToPanel(panel, ssidLabel, 0, 2);
			
			var ssidBox = new TextBox();
			ssidBox.Dock = DockStyle.Fill;
			AddToPanel(panel, ssidBox, 1, 2);
			AddMandatoryValidator(ssidBox);
			
			// Continue starts disabled; the TextChanged handler below turns it on only while the
			// SSID box has text.
			wizardForm.continueBtn.Enabled = false;
			ssidBox.TextChanged += (sender, e) => {
				
				// Typing an SSID that differs from the selected item's Name drops the selection,
				// so the encryption getter yields null instead of the old network's value.
				if (wifiList.SelectedItems.Count > 0
					&& ssidBox.Text != wifiList.SelectedItems[0].Name)
				{
					wifiList.SelectedIndices.Clear();
				}
				
				wizardForm.continueBtn.Enabled = (ssidBox.Text != "");
				
			};
			// Writing the Name fires TextChanged; because the text then matches the selection, the
			// selection is kept.
			wifiList.ItemSelectionChanged += (sender, e) => {
				if (wifiList.SelectedItems.Count > 0) {
					ssidBox.Text = wifiList.SelectedItems[0].Name;
				}
			};
			panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
			panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
			panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
			panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			
			AddAssoc(ssidBox, "interfaces.3.subtype.physical.wifi_nwid");
			// profile_name is read from the SSID box, and its empty setter leaves the box
			// unchanged when a value is applied.
			AddAssoc<TextBox>(ssidBox, "profile_name",
			                  box => box.Text,
			                  (box,val) => { });
			// Encryption comes from column 2 (GetEncrypt) of the selected row, or null with no
			// selection.
			AddAssoc<ListView>(wifiList, "interfaces.3.subtype.physical.wifi_encrypt",
			                   list => list.SelectedItems.Count > 0 ? list.SelectedItems[0].SubItems[2].Text : null,
			                   (list,val) => { });
		}
		
		public override WizardPage GetNextPage() {
			return CreateNextPage<WLANStep3Page>();
		}
	}
}
