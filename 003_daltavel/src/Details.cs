/*
 * Shows a diagnostics window that gathers system, service, network, log, session and configuration
 * details into a tree, lets the user search it with a regular expression, and saves it as an
 * indented text report. Collection runs on a BackgroundWorker: SetData builds a detached tree, and
 * ProgressChanged moves it into treeView on the UI thread. UpdateTreeView restarts that collection
 * when the form opens and on update. Each leaf keeps its label in Text and its content in Name,
 * which the right-hand pane shows and which the search and the report read. A search numbers every
 * hit in tree order and maps it to its node in _matchedContent; the forward and back buttons move
 * _searchCount through those numbers, while selection and ColorizeMatch highlight the current hit
 * and scroll to it. Session details come from the Windows Terminal Services API through the
 * P/Invoke declarations near the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using veltanex;

namespace daltavel {
    /// <summary>
    /// Form whose controls come from InitializeComponent; the constructor localises the labels and
    /// starts the first collection, so the tree fills in after the form opens.
    /// </summary>
    public class Details : Form {
        /// <summary>
        /// Passed together with MaxEntriesShow to the service event log query in SetData.
        /// </summary>
        private const int MaxEntriesCheck = 5000;
        /// <summary>
        /// Also the progress value DoWork reports on success; ProgressChanged treats any other
        /// value as a failure, so both sides rely on this one constant.
        /// </summary>
        private const int MaxEntriesShow = 100;

        // internal constants
        public const int WTS_CURRENT_SESSION = -1;

        /// <summary>
        /// Pattern of the last search, read from searchField by DoSearch and reused by
        /// ColorizeMatch; an empty pattern means no highlight.
        /// </summary>
        private string _searchedString = "";
        /// <summary>
        /// True until the first hit of a search has selected its node, so only that node is
        /// selected and expanded.
        /// </summary>
        private bool _firstMatch;
        /// <summary>
        /// Hits counted so far; while a search runs it is also the key the next hit gets in
        /// _matchedContent.
        /// </summary>
        private int _hits;
        /// <summary>
        /// Number of the current hit, kept between 0 and _hits - 1 by the navigation buttons.
        /// </summary>
        private int _searchCount;
        /// <summary>
        /// Maps hit number to node; a node appears under several keys when it matches more than
        /// once. Example: a node whose content matches twice after 3 earlier hits gets keys 3 and
        /// 4.
        /// </summary>
        private Dictionary<int, TreeNode> _matchedContent;
        /// <summary>
        /// Protocol entries given by the caller; SetData reads them on the worker thread into the
        /// GUI-Protocol node.
        /// </summary>
        private readonly BindingSource _protocollEntries;

        public Details(BindingSource protocolBinding) {
            InitializeComponent();
            Theme.AdjustFont(this);
            Text = i18n.T("Details");
            saveAsBtn.Text = i18n.T("SaveAs");
            closeBtn.Text = i18n.T("Close");
            headerLbl.Text = i18n.T("DetailsHeader");
            // Set after Theme.AdjustFont, so that call does not replace the header size.
            headerLbl.Font = new Font(headerLbl.Font.Name, 11.0f, FontStyle.Regular, GraphicsUnit.Point, 0);

            _matchedContent = new Dictionary<int, TreeNode>();
            _protocollEntries = protocolBinding;

            toolTip.SetToolTip(searchPicture, i18n.T("Search"));
            toolTip.SetToolTip(searchField, i18n.T("SearchField"));

            // Starts the first collection at once; the tree stays hidden until ProgressChanged
            // fills it.
            UpdateTreeView();
        }

        /// <summary>
        /// Runs on the worker thread. The result goes back through ReportProgress, with
        /// MaxEntriesShow as the success value and the built tree as user state, because nodes may
        /// only join treeView on the UI thread.
        /// </summary>
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e) {
            try {
                TreeNode collected = SetData();
                backgroundWorker.ReportProgress(MaxEntriesShow, collected);
            } catch (Exception ex) {
                // Progress 0 tells ProgressChanged that collection failed; no tree is sent.
                backgroundWorker.ReportProgress(0);
                Logging.Error("Error while collecting details", ex);
            }
        }

        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e) {
            // Once Close or FormClosed has called CancelAsync, a result that still arrives is
            // dropped instead of being written to the form.
            if (backgroundWorker.CancellationPending) {
                return;
            }

            if (e.ProgressPercentage != MaxEntriesShow) {
                currentPathLbl.Text = i18n.T("ErrorCollecting");
                toolStripProgressBar.Visible = false;
                return;
            }

            // The collected nodes move into the tree here, on the UI thread.
            TreeNode collected = (TreeNode)e.UserState;
            // The list is copied first because each node is removed from the detached root inside
            // the loop, and a node must leave one collection before it can be added to another.
            foreach (TreeNode node in collected.Nodes.Cast<TreeNode>().ToList()) {
                node.Remove();
                treeView.Nodes.Add(node);
            }
            currentPathLbl.Text = "";
            toolStripProgressBar.Visible = false;
            treeView.Visible = true;
            updateBtn.Enabled = true;
        }

        /// <summary>
        /// Called on the worker thread, where all collection runs. The nodes are built below a
        /// root of their own, apart from the form's tree, and this returns once all exist; an
        /// exception thrown while building them reaches DoWork's catch.
        /// </summary>
        private TreeNode SetData() {
            // Unnamed root that holds the top-level nodes; it is never shown itself, only its
            // children move into treeView.
            var collected = new TreeNode();
            // Nodes.Add(key, text) puts the content in Name and the label in Text; the
            // one-argument form used for headings gives an empty Name.
            var system = collected.Nodes.Add("System");
            system.Nodes.Add(Environment.MachineName, "Hostname");
            system.Nodes.Add(Environment.UserName, "User");
            system.Nodes.Add(
                Environment.OSVersion + (Is64BitProcess ? " 64bit" : " 32bit"),
                "Windows Version");
            system.Nodes.Add(Veltanex.Culture(), "Current-Culture");
            system.Nodes.Add(
                Version.AsString() + " (" + (Environment.Is64BitProcess ? "64bit" : "32bit") + ")",
                "GUI-Version");
            system.Nodes.Add(Veltanex.DllVersion(), "Library-Version");
            system.Nodes.Add(Veltanex.ServiceVersion(), "Service-Version");

            // Runs each tool and blocks the worker until it exits.
            system.Nodes.Add(executeCommand("netstat", "-rn"), "Routing-Table");
            system.Nodes.Add(executeCommand("ipconfig", "/all"), "IP-Config");
            system.Nodes.Add(SessionDump(), "Session-Dump");
            system.Nodes.Add(ProcessDump(), "Process-Dump");

            // The node label shows how many entries came back; each entry becomes a child labelled
            // with its write time in invariant culture, with a multi-line field dump as its
            // content.
            var eventLog = Veltanex.GetServiceEventLogAsList(
                MaxEntriesCheck, MaxEntriesShow);
            var eventLogNode = collected.Nodes.Add("EventLog (" + eventLog.Count + ")");
            foreach (EventLogEntry logEntry in eventLog) {
                string text = "[Index] " + logEntry.Index +
                                     "\n" + "[EventID] " + logEntry.InstanceId +
                                     "\n" + "[TimeWritten] " + logEntry.TimeWritten +
                                     "\n" + "[MachineName] " + logEntry.MachineName +
                                     "\n" + "[Source] " + logEntry.Source +
                                     "\n" + "[UserName] " + logEntry.UserName +
                                     "\n" + "[Message] " + logEntry.Message +
                                     "\n";
                string item = logEntry.TimeWritten.ToString(
                    CultureInfo.InvariantCulture);
                eventLogNode.Nodes.Add(text, item);
            }

            // A missing log file just leaves its node out. Otherwise the content is read with
            // Encoding.Default from a copy under a fresh GUID name in the temp folder, and that
            // copy is deleted right after.
            string myFile = Logging.Logfile;
            string guiLogFilePath;
            if (File.Exists(myFile)) {
                guiLogFilePath = Path.GetTempPath() + Guid.NewGuid() + ".txt";
                File.Copy(myFile, guiLogFilePath);
                collected.Nodes.Add(File.ReadAllText(guiLogFilePath, Encoding.Default), "GUI-Log");
                File.Delete(guiLogFilePath);
            }

            // Same copy, read and delete steps for the logon log.
            myFile = Logging.LogonLogfile;
            string logonLogFilePath;
            if (File.Exists(myFile)) {
                logonLogFilePath = Path.GetTempPath() + Guid.NewGuid() + ".txt";
                File.Copy(myFile, logonLogFilePath);
                collected.Nodes.Add(File.ReadAllText(logonLogFilePath, Encoding.Default), "LogonUI-Log");
                File.Delete(logonLogFilePath);
            }

            // One line per protocol entry, holding the date, severity and message.
            var protocolContent = new StringBuilder();
            foreach (ProtocolEntry entry in _protocollEntries) {
                protocolContent.AppendLine(
                    entry.Date + " => " + entry.SeverityEnum + ": " + entry.Message);
            }
            collected.Nodes.Add(protocolContent.ToString(), "GUI-Protocol");

            var veltanex = collected.Nodes.Add("veltanex Infos");

            var connections = veltanex.Nodes.Add("Connections");
            // Without a state object, the Connections node stays empty, Login and the xml node are
            // left out and State-Dump gets an empty text; the missing state is only logged.
            var cState = Veltanex.GetCurrentCardState("full_state_object");
            var cStateSb = new StringBuilder();
            if (cState == null) {
                Logging.Error("Unable to get current state for details");
            } else {
                connections.Nodes.Add(cState.getConnectionsOverview(), "Active Connection");
                connections.Nodes.Add(cState.getNetworkOverview(), "All Connections");
                // Each card error becomes its own leaf, labelled with its type.
                foreach (CardError error in cState.Errors) {
                    connections.Nodes.Add(error.Message, "Error-" + error.Type);
                }
                cState.GetInstanceDump(cStateSb, true);
            }

            // Needed both for the interface leaf and for picking the matching adapter below; a
            // null name makes Regex.Escape throw, which ends collection in DoWork's catch.
            var interfaceName = Veltanex.GetVeltanexHwName();

            if (cState != null) {
                veltanex.Nodes.Add(cState.LoginResponse, "Login");
            }
            veltanex.Nodes.Add(Veltanex.MachineAuthStatus(), "Machine Auth");
            veltanex.Nodes.Add(Veltanex.GetVeltanexIp(), "veltanex IP");
            veltanex.Nodes.Add(interfaceName, "veltanex Interface");
            veltanex.Nodes.Add(Veltanex.GetVeltanexSerial(), "veltanex Serial");

            var networkString = new StringBuilder();

            // Only adapters whose description equals the hardware name are listed; if several
            // match, their blocks are appended one after another.
            var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface networkInterface in networkInterfaces) {
                // The whole description must match the hardware name,
                // ignoring case. The name is escaped, so it matches as text.
                var regEx = new Regex("^" + Regex.Escape(interfaceName) + "$", RegexOptions.IgnoreCase);
                Match m = regEx.Match(networkInterface.Description);
                if (!m.Success) {
                    continue;
                }
                networkString.AppendLine("Description: " + networkInterface.Description);
                networkString.AppendLine("Id:" + networkInterface.Id);
                networkString.AppendLine("Name: " + networkInterface.Name);
                networkString.AppendLine(
                    "NetworkInterfaceType: " + networkInterface.NetworkInterfaceType);
                networkString.AppendLine("OperationalStatus: " + networkInterface.OperationalStatus);
                networkString.AppendLine("Speed: " + networkInterface.Speed);
                networkString.AppendLine("SupportsMulticast: " + networkInterface.SupportsMulticast);
                networkString.AppendLine("MAC-Adress: " + networkInterface.GetPhysicalAddress());
                IPInterfaceProperties ipProps = networkInterface.GetIPProperties();
                foreach (UnicastIPAddressInformation ipInfo in ipProps.UnicastAddresses) {
                    networkString.AppendLine("Address: " + ipInfo.Address);
                    // Only IPv4 addresses carry a mask.
                    if (ipInfo.Address.AddressFamily == AddressFamily.InterNetwork) {
                        networkString.AppendLine("Mask: " + ipInfo.IPv4Mask);
                    }
                    networkString.AppendLine(
                        "DuplicateAddressDetectionState: " + ipInfo.DuplicateAddressDetectionState);
                    networkString.AppendLine("DhcpLeaseLifetime: " + ipInfo.DhcpLeaseLifetime);
                    networkString.AppendLine(
                        "AddressPreferredLifetime: " + ipInfo.AddressPreferredLifetime);
                    networkString.AppendLine(
                        "AddressValidLifetime: " + ipInfo.AddressValidLifetime);
                }
            }

            // The adapter properties from the library follow the adapter list after a blank line.
            networkString.AppendLine();
            networkString.AppendLine("Adapter Properties:");
            networkString.AppendLine(Veltanex.GetAdapterProperties());

            veltanex.Nodes.Add(networkString.ToString(), "Network");

            veltanex.Nodes.Add(cStateSb.ToString(), "State-Dump");

            // The raw xml is shown indented; FormatXml returns an empty text if it cannot be
            // parsed.
            if (cState != null && cState.xmlSource != null) {
                veltanex.Nodes.Add(FormatXml(cState.xmlSource), "veltanex xml");
            }
            var sb = new StringBuilder();
            // The client configuration dump and the service's running configuration go under one
            // Configuration heading.
            VeltanexConfig.GetConfig().GetInstanceDump(sb, false);
            TreeNode configNode = collected.Nodes.Add("Configuration");
            configNode.Nodes.Add(sb.ToString(), "Client Config");
            configNode.Nodes.Add(Veltanex.RunningConfig(), "Service Config");

            // Icons are set while the nodes are still detached, so the whole tree has them before
            // it is shown.
            foreach (TreeNode node in collected.Nodes) {
                setIcons(node);
            }
            return collected;
        }

        /// <summary>
        /// Lists all processes sorted by id, one line each: the id right-aligned to five
        /// characters, the session, the name and the main module path. Example: id 42 in session 1
        /// named svchost gives "   42 (1): svchost (...)". Reading MainModule throws for processes
        /// that cannot be opened or that have another bitness; the path then stays empty and the
        /// line is still written.
        /// </summary>
        private string ProcessDump() {
            Process[] processList = Process.GetProcesses();
            var processString = new StringBuilder();

            Array.Sort(
                processList,
                (p1, p2) => {
                    return p1.Id.CompareTo(p2.Id);
                });

            foreach (Process p in processList) {
                string moduleName = String.Empty;
                try {
                    moduleName = p.MainModule.FileName;
                } catch (Exception ex) {
                    Logging.Debug(ex);
                }
                try {
                    processString.AppendLine(
                        String.Format(
                            "{0,5} ({1}): {2} ({3})", p.Id,
                            p.SessionId,
                            p.ProcessName,
                            moduleName));
                } catch (InvalidOperationException ex) {
                    // The process exited after the list was taken: it is skipped.
                    Logging.Debug(ex);
                }
            }
            return processString.ToString();
        }

        /// <summary>
        /// Parses the xml and writes it back indented; a parse error is logged and gives an empty
        /// text.
        /// </summary>
        private string FormatXml(string sUnformattedXml) {
            var xd = new XmlDocument();
            try {
                xd.LoadXml(sUnformattedXml);
            } catch (Exception e) {
                Logging.Error("Error while loading in FormatXml", e);
                return "";
            }
            var sb = new StringBuilder();
            var sw = new StringWriter(sb);
            XmlTextWriter xtw = null;
            try {
                xtw = new XmlTextWriter(sw) {Formatting = System.Xml.Formatting.Indented};
                xd.WriteTo(xtw);
            } finally {
                if (xtw != null) {
                    xtw.Close();
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sets index 0 (closed folder) on nodes with children and 2 (text page) on leaves, for
        /// both the normal and the selected image, and repeats this down the whole subtree; index 1
        /// is only set on expand.
        /// </summary>
        private void setIcons(TreeNode treeNode) {
            Logging.Debug("SetIcons: " + treeNode.Text + treeNode.Nodes.Count);
            if (treeNode.Nodes.Count >= 1) {
                treeNode.ImageIndex = 0;
                treeNode.SelectedImageIndex = 0;
            } else {
                treeNode.SelectedImageIndex = 2;
                treeNode.ImageIndex = 2;
            }
            foreach (TreeNode childNode in treeNode.Nodes) {
                setIcons(childNode);
            }
        }

        /// <summary>
        /// Cancelling does not stop SetData, which never checks for it; it only makes
        /// ProgressChanged drop the result.
        /// </summary>
        private void closeBtn_Click(object sender, EventArgs e) {
            backgroundWorker.CancelAsync();
            Close();
        }

        private void saveAsBtn_Click(object sender, EventArgs e) {
            // The default name comes from the current time, with no leading zeros and a 12-hour
            // hour. The file itself is written in saveFileDialog_FileOk, which runs only when the
            // user confirms.
            saveFileDialog.FileName = "veltanex-report-" + DateTime.Now.ToString("d-M-yyyy-h-m-s");
            saveFileDialog.ShowDialog();
        }

        /// <summary>
        /// Writes a node as "Text =&gt; Name", indented by one tab per level, then its children one
        /// level deeper. Example: the System heading gives "System =&gt; " with an empty Name, and
        /// its Hostname leaf gives a tab, "Hostname =&gt; " and the machine name. Lines inside a
        /// multi-line Name are not indented.
        /// </summary>
        private void PrintRecursive(TreeNode treeNode, StringBuilder sb, int level = 0) {
            string prefixString = new string('\t', level);
            sb.AppendLine(prefixString + treeNode.Text + " => " + treeNode.Name);
            level++;
            foreach (TreeNode node in treeNode.Nodes) {
                PrintRecursive(node, sb, level);
            }
        }

        /// <summary>
        /// The report is built from the tree as shown, so it holds only the headers until
        /// collection has finished. A write error is shown with the translated text as the message
        /// and the exception text as the caption.
        /// </summary>
        private void saveFileDialog_FileOk(object sender, CancelEventArgs e) {
            string filename = saveFileDialog.FileName;
            var content = new StringBuilder();
            content.AppendLine("veltanex state report");
            content.AppendLine("Generated at " + DateTime.Now + " by " + Environment.UserName + " on " +
                               Environment.MachineName + "\n");

            foreach (TreeNode node in treeView.Nodes) {
                PrintRecursive(node, content);
            }

            try {
                File.WriteAllText(filename, content.ToString());
            } catch (Exception ex) {
                MessageBox.Show(
                    this, i18n.T("ErroSavingFile"), ex.Message,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void searchField_KeyPress(object sender, KeyPressEventArgs e) {
            // Enter runs the search; marking the key as handled keeps it out of the text box.
            if (e.KeyChar == '\r') {
                e.Handled = true;
                searchPicture_Click(sender, e);
            }
        }

        /// <summary>
        /// Resets all search state and then searches each top-level subtree in turn; the field
        /// stays disabled while this runs on the UI thread.
        /// </summary>
        private void searchPicture_Click(object sender, EventArgs e) {
            searchField.Enabled = false;
            _firstMatch = true;
            _hits = 0;
            _searchCount = 0;
            _matchedContent = new Dictionary<int, TreeNode>();

            Logging.Debug("Searching for " + searchField.Text);
            searchResultLbl.Text = "";
            foreach (TreeNode node in treeView.Nodes) {
                DoSearch(node);
            }
            // An error that DoSearch shows stays.
            if (searchResultLbl.Text != i18n.T("ErrorSearching"))
                searchResultLbl.Text = String.Format("{0}: {1} {2} ({3})",
                                                     i18n.T("Search"),
                                                     _hits,
                                                     i18n.T("Results"), _searchedString);
            // After a search _searchCount is 0, so the back button starts grey and forward is
            // active only when there is a second hit.
            if (_hits > 1) {
                searchbackward.Image = Properties.Resources.skip_backward_grey_16;
                searchforward.Image = Properties.Resources.skip_forward_16;
            } else {
                searchbackward.Image = Properties.Resources.skip_backward_grey_16;
                searchforward.Image = Properties.Resources.skip_forward_grey_16;
            }
            searchField.Enabled = true;
        }

        /// <summary>
        /// Numbers each match in the node's Name first, then each match in its Text, under
        /// consecutive keys, then recurses into the children in order, so hit numbers follow a
        /// depth-first walk. Example: two Name matches and one Text match with _hits at 3 give keys
        /// 3, 4 and 5 and leave _hits at 6. The first node with any hit is selected, its parent is
        /// expanded and its content is coloured.
        /// </summary>
        private void DoSearch(TreeNode node) {
            _searchedString = searchField.Text;
            // With an empty pattern, this node and all below it lose their highlight, and the
            // selected node's text is reloaded without highlighting.
            if (_searchedString.Equals("")) {
                Action<TreeNode> clear = null;
                clear = n => {
                    n.BackColor = Color.White;
                    foreach (TreeNode childNode in n.Nodes) clear(childNode);
                };
                clear(node);
                ResetMatch(treeView.SelectedNode);
                searchResultLbl.Text = "";
                return;
            }

            try {
                // The field holds a regular expression, not plain text; an invalid pattern throws
                // here and is caught below on each top-level call.
                var regEx = new Regex(
                    _searchedString,
                    RegexOptions.IgnoreCase);
                MatchCollection matchesName = regEx.Matches(node.Name);
                MatchCollection matchesText = regEx.Matches(node.Text);
                if (matchesName.Count > 0) {
                    for (int i = 0; i < matchesName.Count; i++) {
                        Logging.Debug("Adding treenode to " + (_hits + i));
                        _matchedContent.Add((_hits + i), node);
                    }
                    node.BackColor = Color.LightBlue;
                    if (_firstMatch) {
                        _firstMatch = false;
                        treeView.SelectedNode = node;
                        if (node.Parent != null) {
                            node.Parent.Expand();
                        }
                        ResetMatch(node);
                        ColorizeMatch();
                    }
                    _hits += matchesName.Count;
                }
                if (matchesText.Count > 0) {
                    for (int i = 0; i < matchesText.Count; i++) {
                        Logging.Debug("Adding treenode to " + (_hits + i));
                        _matchedContent.Add((_hits + i), node);
                    }
                    node.BackColor = Color.LightBlue;
                    if (_firstMatch) {
                        _firstMatch = false;
                        treeView.SelectedNode = node;
                        if (node.Parent != null) {
                            node.Parent.Expand();
                        }
                        ResetMatch(node);
                        ColorizeMatch();
                    }
                    _hits += matchesText.Count;
                }
                // Nodes without a match lose the highlight of an earlier search.
                if (matchesName.Count <= 0 && matchesText.Count <= 0) {
                    node.BackColor = Color.White;
                }

                foreach (TreeNode childNode in node.Nodes) {
                    DoSearch(childNode);
                }
            } catch (Exception ex) {
                // An error stops the search below this node only; the label then shows the search
                // error, which searchPicture_Click keeps.
                Logging.Error("Error in Regex-Search", ex);
                searchResultLbl.Text = i18n.T("ErrorSearching");
            }
        }

        /// <summary>
        /// Runs on every selection, whether by click or through the search buttons, and reloads the
        /// node's content into the pane and colours its hits.
        /// </summary>
        private void treeView_AfterSelect(object sender, TreeViewEventArgs e) {
            TreeNode node = treeView.SelectedNode;

            // When the node has hits, _searchCount moves to its first one unless the current hit
            // already lies in its range. Example: with node hits 3 to 5, a _searchCount of 7
            // becomes 3, while a _searchCount of 4 stays.
            if (_matchedContent.Count > 0) {
                Dictionary<int, TreeNode> nodeHits = _matchedContent.Where(
                    a => a.Value == node).ToDictionary(
                        a => a.Key, a => a.Value);
                if (nodeHits.Count > 0) {
                    int min = nodeHits.First().Key;
                    int max = nodeHits.Last().Key;
                    if (_searchCount < min || _searchCount > max) {
                        _searchCount = min;
                    }
                    SetSearchIcons();
                }
            }
            currentPathLbl.Text = i18n.T("Path") + ": " + node.FullPath;
            ResetMatch(node);
            ColorizeMatch();
        }

        /// <summary>
        /// Loads the node's content (its Name) into the pane, clears earlier colouring and font
        /// changes and puts the caret and view back at the start; a null node leaves the pane
        /// unchanged.
        /// </summary>
        private void ResetMatch(TreeNode node) {
            if (node == null) {
                return;
            }
            richTextBox.Text = node.Name;
            richTextBox.Select(0, richTextBox.Text.Length);
            richTextBox.SelectionBackColor = Color.Transparent;
            richTextBox.SelectionFont = richTextBox.Font;

            richTextBox.SelectionStart = 0;
            richTextBox.ScrollToCaret();
        }

        private void ColorizeMatch() {
            // With no pattern, only the selection is cleared.
            if (_searchedString.Equals("")) {
                richTextBox.Select(0, 0);
                return;
            }
            Regex regEx;
            try {
                regEx = new Regex(_searchedString, RegexOptions.IgnoreCase);
            } catch (ArgumentException) {
                // The search has shown that the pattern is invalid; there is nothing to mark.
                return;
            }
            MatchCollection matches = regEx.Matches(richTextBox.Text);
            // The pane holds the hits numbered from the node's first key on.
            int first = _matchedContent.FirstOrDefault(a => a.Value == treeView.SelectedNode).Key;
            int count = 0;
            // Every match in the pane is coloured, but only the current hit is scrolled into view.
            foreach (Match m in matches) {
                int start = m.Index;
                int length = m.Length;
                richTextBox.Select(start, length);
                richTextBox.SelectionBackColor = Color.LightBlue;
                Logging.Debug("searchCount: " + _searchCount + " matchesCount: " + matches.Count + " count: " + count);
                // Scrolls to the current hit: the one whose position in this text is _searchCount
                // less the node's first key. Example: _searchCount 4 in a node whose hits start at
                // 3 scrolls to the second one.
                if (_searchCount - first == count) {
                    Logging.Debug("ScrollToCaret: " + count);
                    richTextBox.ScrollToCaret();
                }
                count++;
            }
        }

        /// <summary>
        /// A pointer size of 8 bytes means a 64-bit process.
        /// </summary>
        private static bool Is64BitProcess {
            get { return IntPtr.Size == 8; }
        }

        /// <summary>
        /// Closing by any route marks the worker as cancelled, so a late result is dropped.
        /// </summary>
        private void Details_FormClosed(object sender, FormClosedEventArgs e) {
            backgroundWorker.CancelAsync();
        }

        /// <summary>
        /// Clicks run on the UI thread, so InvokeIfRequired calls UpdateTreeView directly.
        /// </summary>
        private void updateBtn_Click(object sender, EventArgs e) {
            InvokeIfRequired(this, new MethodInvoker(UpdateTreeView), false);
        }

        /// <summary>
        /// Runs the delegate on target's thread. From another thread it uses Invoke when blocking
        /// and BeginInvoke otherwise; on the owning thread it calls DynamicInvoke directly.
        /// Exceptions from the direct call or from queuing are logged and not rethrown; one thrown
        /// later inside a BeginInvoke delegate is not caught here.
        /// </summary>
        private void InvokeIfRequired(Control target, Delegate methodToInvoke, bool blocking = false) {
            Logging.Debug("InvokeIfRequired");
            try {
                if (target.InvokeRequired) {
                    if (blocking) {
                        target.Invoke(methodToInvoke);
                    } else {
                        target.BeginInvoke(methodToInvoke);
                    }
                } else {
                    methodToInvoke.DynamicInvoke();
                }
            } catch (Exception ex) {
                Logging.Error("Caught exception while Invoking", ex);
            }
        }

        /// <summary>
        /// Clears the tree and the pane and shows progress before starting the worker. The update
        /// button stays disabled until ProgressChanged gets a result, so a second RunWorkerAsync,
        /// which throws while the worker is busy, cannot start from that button.
        /// </summary>
        private void UpdateTreeView() {
            treeView.Visible = false;
            treeView.Nodes.Clear();
            richTextBox.Text = "";
            updateBtn.Enabled = false;
            toolStripProgressBar.Visible = true;
            currentPathLbl.Text = i18n.T("Collecting") + "...";
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// KeyPreview is set, so these shortcuts reach the form before the focused control; they go
        /// through the buttons, so a disabled button ignores its shortcut.
        /// </summary>
        private void Details_KeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.F5) {
                updateBtn.PerformClick();
                return;
            }
            if (e.Control && e.KeyCode == Keys.S) {
                saveAsBtn.PerformClick();
                return;
            }
            if (e.Control && e.KeyCode == Keys.X) {
                closeBtn.PerformClick();
            }
        }

        /// <summary>
        /// Only the normal image switches between closed (0) and open (1); the selected image keeps
        /// the index setIcons gave it.
        /// </summary>
        private void treeView_BeforeCollapse(object sender, TreeViewCancelEventArgs e) {
            e.Node.ImageIndex = 0;
        }

        private void treeView_BeforeExpand(object sender, TreeViewCancelEventArgs e) {
            e.Node.ImageIndex = 1;
        }

        /// <summary>
        /// Greys the forward button at the last hit and the back button at the first, clamping a
        /// negative _searchCount to 0. Example: with 4 hits, a _searchCount of 3 greys forward, 0
        /// greys back, and 1 or 2 leave both active.
        /// </summary>
        private void SetSearchIcons() {
            if (_searchCount >= (_hits - 1)) {
                searchbackward.Image = Properties.Resources.skip_backward_16;
                searchforward.Image = Properties.Resources.skip_forward_grey_16;
            } else if (_searchCount <= 0) {
                _searchCount = 0;
                searchbackward.Image = Properties.Resources.skip_backward_grey_16;
                searchforward.Image = Properties.Resources.skip_forward_16;
            } else {
                searchbackward.Image = Properties.Resources.skip_backward_16;
                searchforward.Image = Properties.Resources.skip_forward_16;
            }
        }

        /// <summary>
        /// Steps to the previous hit, never below 0, and does nothing more when there are fewer
        /// than two hits.
        /// </summary>
        private void searchbackward_Click(object sender, EventArgs e) {
            _searchCount--;
            if (_searchCount <= 0) {
                _searchCount = 0;
            }

            Logging.Debug("searchbackward_Click: " + _searchCount + "/" + _matchedContent.Count);
            if (_hits <= 1) {
                Logging.Debug("none or one hit. returning");
                return;
            }
            SetSearchIcons();

            // Within the same node the selection does not change, so ColorizeMatch is called to
            // scroll to the new hit; a move to another node goes through treeView_AfterSelect.
            if (treeView.SelectedNode == _matchedContent[_searchCount]) {
                treeView.SelectedNode = _matchedContent[_searchCount];
                ColorizeMatch();
            } else {
                treeView.SelectedNode = _matchedContent[_searchCount];
            }
        }

        /// <summary>
        /// Steps to the next hit, never past _hits - 1.
        /// </summary>
        private void searchforward_Click(object sender, EventArgs e) {
            _searchCount++;
            if (_searchCount >= _hits) {
                _searchCount = _hits - 1;
            }

            Logging.Debug("searchforward_Click: " + _searchCount + "/" + _matchedContent.Count);
            if (_hits <= 1 || _searchCount >= _hits) {
                Logging.Debug("none or one hit. returning");
                return;
            }
            SetSearchIcons();
            if (treeView.SelectedNode == _matchedContent[_searchCount]) {
                treeView.SelectedNode = _matchedContent[_searchCount];
                ColorizeMatch();
            } else {
                treeView.SelectedNode = _matchedContent[_searchCount];
            }
        }

        /// <summary>
        /// Starts the tool without a window and collects stdout and stderr line by line through the
        /// async handlers. The end of each stream arrives as null Data, which appends an empty
        /// line. The parameterless WaitForExit also waits until both redirected streams are read to
        /// the end, so the output is complete when it returns.
        /// </summary>
        private string executeCommand(string cmd, string args) {
            var ps = new ProcessStartInfo(cmd, args);
            var output = new StringBuilder();
            ps.CreateNoWindow = true;
            ps.ErrorDialog = false;
            ps.UseShellExecute = false;
            ps.RedirectStandardOutput = true;
            ps.RedirectStandardError = true;
            ps.Verb = "runas";
            ps.WindowStyle = ProcessWindowStyle.Hidden;
            var proc = new Process {
                EnableRaisingEvents = true,
                StartInfo = ps
            };

            proc.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { output.AppendLine(e.Data); };
            proc.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { output.AppendLine(e.Data); };
            proc.Start();
            proc.BeginErrorReadLine();
            proc.BeginOutputReadLine();
            proc.WaitForExit();
            proc.Close();
            return output.ToString();
        }

        #region Terminal session information

        #region Imports

        /// <summary>
        /// Fills pSessionInfo with an array of iCount WTS_SESSION_INFO records, which must be
        /// released with WTSFreeMemory, and returns nonzero on success. With no CharSet, the
        /// runtime binds the ANSI entry point, which matches the LPStr name field.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        static extern Int32 WTSEnumerateSessions(
            IntPtr pServer,
            [MarshalAs(UnmanagedType.U4)] Int32 iReserved,
            [MarshalAs(UnmanagedType.U4)] Int32 iVersion,
            ref IntPtr pSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref Int32 iCount);

        /// <summary>
        /// Returns a buffer for one info class of one session; the ANSI entry point is bound here
        /// too, so strings are read with PtrToStringAnsi.
        /// </summary>
        [DllImport("Wtsapi32.dll")]
        public static extern bool WTSQuerySessionInformation(
            System.IntPtr pServer,
            int iSessionID,
            WTS_INFO_CLASS oInfoClass,
            out System.IntPtr pBuffer,
            out uint iBytesReturned
            );

        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(
            IntPtr pMemory);

        /// <summary>
        /// Returns the id of the session attached to the physical console.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern uint WTSGetActiveConsoleSessionId();

        #endregion

        #region Enumerates

        /// <summary>
        /// The values are passed to the native call as numbers, so their order must not change.
        /// </summary>
        public enum WTS_INFO_CLASS {
            WTSInitialProgram = 0,
            WTSApplicationName, // 1
            WTSWorkingDirectory, // 2
            WTSOEMId, // 3
            WTSSessionId, // 4
            WTSUserName, // 5
            WTSWinStationName, // 6
            WTSDomainName, // 7
            WTSConnectState, // 8
            WTSClientBuildNumber, // 9
            WTSClientName, // 10
            WTSClientDirectory, // 11
            WTSClientProductId, // 12
            WTSClientHardwareId, // 13
            WTSClientAddress, // 14
            WTSClientDisplay, // 15
            WTSClientProtocolType, // 16
            WTSIdleTime, // 17
            WTSLogonTime, // 18
            WTSIncomingBytes, // 19
            WTSOutgoingBytes, // 20
            WTSIncomingFrames, // 21
            WTSOutgoingFrames, // 22
            WTSClientInfo, // 23
            WTSSessionInfo, // 24
            WTSConfigInfo, // 25
            WTSValidationInfo, // 26
            WTSSessionAddressV4, // 27
            WTSIsRemoteSession // 28
        }

        /// <summary>
        /// Native connect states in native order; SessionDump prints the member name.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit,
        }

        #endregion

        #region Structures

        /// <summary>
        /// One record of the enumerated array, with sequential layout and a pointer-sized string
        /// field. Marshal.SizeOf gives 12 bytes in a 32-bit process and 24 in a 64-bit one because
        /// of padding around the pointer, and SessionDump steps through the array by that size.
        /// </summary>
        private struct WTS_SESSION_INFO {
            public Int32 iSessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            public String sWinsWorkstationName;
            public WTS_CONNECTSTATE_CLASS oState;
        }

        /// <summary>
        /// An address family followed by 20 raw address bytes; SessionDump reads bytes 2 to 5 as a
        /// dotted IPv4 address.
        /// </summary>
        private struct WTS_CLIENT_ADDRESS {
            public int iAddressFamily;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] bAddress;
        };

        /// <summary>
        /// Client display resolution and colour depth as three ints.
        /// </summary>
        private struct WTS_CLIENT_DISPLAY {
            public int iHorizontalResolution;
            public int iVerticalResolution;
            public int iColorDepth;
        };

        #endregion

        private uint GetActiveSessionId() {
            return WTSGetActiveConsoleSessionId();
        }

        /// <summary>
        /// Writes the console session id, then one block per session on the local server (server
        /// handle zero) with its state, workstation, client address, domain and user, display and
        /// client directory, each block closed by a dashed line. If enumeration fails, only the
        /// console line and the first separator are written.
        /// </summary>
        private string SessionDump() {
            var pServerHan = IntPtr.Zero;
            string sUName = string.Empty;
            string sDomain = string.Empty;
            string directory = string.Empty;
            string sIpAddress = string.Empty;

            var clientAddress = new WTS_CLIENT_ADDRESS();
            var clientDisplay = new WTS_CLIENT_DISPLAY();

            var sb = new StringBuilder();

            IntPtr pSessionInfo = IntPtr.Zero;
            int iSessionCount = 0;
            Int32 retVal = WTSEnumerateSessions(
                pServerHan,
                0,
                1,
                ref pSessionInfo,
                ref iSessionCount);

            var iDataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

            // Kept as a 64-bit integer so that adding the record size works for both pointer
            // widths.
            var pNextSession = (Int64) pSessionInfo;

            sb.AppendLine("WTSGetActiveConsoleSessionId: " + WTSGetActiveConsoleSessionId());
            sb.AppendLine("-----------------------");

            if (retVal != 0) {
                for (int i = 0; i < iSessionCount; i++) {
                    WTS_SESSION_INFO data =
                        (WTS_SESSION_INFO)
                        Marshal.PtrToStructure((System.IntPtr) pNextSession, typeof(WTS_SESSION_INFO));
                    pNextSession += iDataSize;
                    uint iRet = 0;
                    IntPtr ptrBuffer = IntPtr.Zero;

                    // get IP address
                    if (WTSQuerySessionInformation(pServerHan, data.iSessionID, WTS_INFO_CLASS.WTSClientAddress,
                                                   out ptrBuffer,
                                                   out iRet)) {
                        clientAddress =
                            (WTS_CLIENT_ADDRESS) Marshal.PtrToStructure(ptrBuffer, clientAddress.GetType());
                        sIpAddress = clientAddress.bAddress[2] + "." +
                                     clientAddress.bAddress[3] + "." +
                                     clientAddress.bAddress[4] + "." +
                                     clientAddress.bAddress[5];
                    }

                    // get user name
                    if (WTSQuerySessionInformation(pServerHan, data.iSessionID, WTS_INFO_CLASS.WTSUserName,
                                                   out ptrBuffer,
                                                   out iRet)) {
                        sUName = Marshal.PtrToStringAnsi(ptrBuffer);
                    }

                    // get domain
                    if (WTSQuerySessionInformation(pServerHan, data.iSessionID, WTS_INFO_CLASS.WTSDomainName,
                                                   out ptrBuffer,
                                                   out iRet)) {
                        sDomain = Marshal.PtrToStringAnsi(ptrBuffer);
                    }

                    // get client display resolutions & color depth
                    if (WTSQuerySessionInformation(pServerHan, data.iSessionID, WTS_INFO_CLASS.WTSClientDisplay,
                                                   out ptrBuffer,
                                                   out iRet)) {
                        clientDisplay =
                            (WTS_CLIENT_DISPLAY)
                            Marshal.PtrToStructure(ptrBuffer, clientDisplay.GetType());
                    }

                    // application directory
                    if (WTSQuerySessionInformation(pServerHan, data.iSessionID, WTS_INFO_CLASS.WTSClientDirectory,
                                                   out ptrBuffer,
                                                   out iRet)) {
                        directory = Marshal.PtrToStringAnsi(ptrBuffer);
                    }

                    sb.AppendLine("Session ID : " + data.iSessionID);
                    sb.AppendLine("Session State : " + data.oState);
                    sb.AppendLine("Workstation Name : " + data.sWinsWorkstationName);
                    sb.AppendLine("IP Address : " + sIpAddress);
                    sb.AppendLine("User Name : " + sDomain + "\\" + sUName);
                    sb.AppendLine(
                        "Client Display Resolution: " + clientDisplay.iHorizontalResolution + " x " +
                        clientDisplay.iVerticalResolution);
                    sb.AppendLine("Client Display Colour Depth: " + clientDisplay.iColorDepth);
                    sb.AppendLine("Client Application Directory: " + directory);
                    sb.AppendLine("-----------------------");
                }
                // The session array is freed once all its records have been read; it must not be
                // touched afterwards.
                WTSFreeMemory(pSessionInfo);
            }
            return sb.ToString();
        }

        #endregion
        #region Windows-Forms designer generated
        /// <summary>
        /// Container that holds designer components such as imageList and toolTip; Dispose releases
        /// it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel2;
        private System.Windows.Forms.Button saveAsBtn;
        private System.Windows.Forms.Button closeBtn;
        private System.Windows.Forms.Label headerLbl;
        private System.Windows.Forms.SaveFileDialog saveFileDialog;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel3;
        private System.Windows.Forms.TextBox searchField;
        private daltavel.OvalPictureBox searchPicture;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.TreeView treeView;
        private System.Windows.Forms.RichTextBox richTextBox;
        private System.Windows.Forms.ImageList imageList;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel currentPathLbl;
        private System.Windows.Forms.ToolStripStatusLabel searchResultLbl;
        private System.ComponentModel.BackgroundWorker backgroundWorker;
        private System.Windows.Forms.ToolStripProgressBar toolStripProgressBar;
        private System.Windows.Forms.Button updateBtn;
        private daltavel.OvalPictureBox searchbackward;
        private daltavel.OvalPictureBox searchforward;

        /// <summary>
        /// Disposes the designer components only when disposing is true, then the form itself.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a five-row table with the header, the search bar (field, search icon,
        /// back, forward), a split of tree and content pane, the buttons and the status strip. It
        /// also wires every event handler used above, so a renamed handler must be renamed here
        /// too.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Details));
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanel2 = new System.Windows.Forms.TableLayoutPanel();
            this.closeBtn = new System.Windows.Forms.Button();
            this.updateBtn = new System.Windows.Forms.Button();
            this.saveAsBtn = new System.Windows.Forms.Button();
            this.headerLbl = new System.Windows.Forms.Label();
            this.tableLayoutPanel3 = new System.Windows.Forms.TableLayoutPanel();
            this.searchField = new System.Windows.Forms.TextBox();
            this.searchPicture = new daltavel.OvalPictureBox();
            this.searchbackward = new daltavel.OvalPictureBox();
            this.searchforward = new daltavel.OvalPictureBox();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.treeView = new System.Windows.Forms.TreeView();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.richTextBox = new System.Windows.Forms.RichTextBox();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.currentPathLbl = new System.Windows.Forms.ToolStripStatusLabel();
            this.searchResultLbl = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripProgressBar = new System.Windows.Forms.ToolStripProgressBar();
            this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.backgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.tableLayoutPanel1.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.tableLayoutPanel3.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.searchPicture)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.searchbackward)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.searchforward)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel2, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.headerLbl, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.tableLayoutPanel3, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.splitContainer1, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.statusStrip, 0, 4);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 5;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 64F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 55F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 25F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(584, 562);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // tableLayoutPanel2
            // 
            this.tableLayoutPanel2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.tableLayoutPanel2.AutoScroll = true;
            this.tableLayoutPanel2.ColumnCount = 3;
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel2.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableLayoutPanel2.Controls.Add(this.closeBtn, 2, 0);
            this.tableLayoutPanel2.Controls.Add(this.updateBtn, 0, 0);
            this.tableLayoutPanel2.Controls.Add(this.saveAsBtn, 1, 0);
            this.tableLayoutPanel2.Location = new System.Drawing.Point(274, 486);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";
            this.tableLayoutPanel2.Padding = new System.Windows.Forms.Padding(10);
            this.tableLayoutPanel2.RowCount = 1;
            this.tableLayoutPanel2.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel2.Size = new System.Drawing.Size(307, 48);
            this.tableLayoutPanel2.TabIndex = 0;
            // 
            // closeBtn
            // 
            this.closeBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.closeBtn.AutoSize = true;
            this.closeBtn.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.closeBtn.Location = new System.Drawing.Point(226, 13);
            this.closeBtn.Name = "closeBtn";
            this.closeBtn.Size = new System.Drawing.Size(68, 22);
            this.closeBtn.TabIndex = 1;
            this.closeBtn.Text = "Schliessen";
            this.closeBtn.UseVisualStyleBackColor = true;
            this.closeBtn.Click += new System.EventHandler(this.closeBtn_Click);
            // 
            // updateBtn
            // 
            this.updateBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.updateBtn.AutoSize = true;
            this.updateBtn.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.updateBtn.Location = new System.Drawing.Point(13, 13);
            this.updateBtn.Name = "updateBtn";
            this.updateBtn.Size = new System.Drawing.Size(52, 22);
            this.updateBtn.TabIndex = 2;
            this.updateBtn.Text = "Update";
            this.updateBtn.UseVisualStyleBackColor = true;
            this.updateBtn.Click += new System.EventHandler(this.updateBtn_Click);
            // 
            // saveAsBtn
            // 
            this.saveAsBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.saveAsBtn.AutoSize = true;
            this.saveAsBtn.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.saveAsBtn.Location = new System.Drawing.Point(71, 13);
            this.saveAsBtn.Name = "saveAsBtn";
            this.saveAsBtn.Size = new System.Drawing.Size(81, 22);
            this.saveAsBtn.TabIndex = 0;
            this.saveAsBtn.Text = "Speichern als";
            this.saveAsBtn.UseVisualStyleBackColor = true;
            this.saveAsBtn.Click += new System.EventHandler(this.saveAsBtn_Click);
            // 
            // headerLbl
            // 
            this.headerLbl.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.headerLbl.AutoSize = true;
            this.headerLbl.Location = new System.Drawing.Point(217, 0);
            this.headerLbl.Name = "headerLbl";
            this.headerLbl.Padding = new System.Windows.Forms.Padding(5);
            this.headerLbl.Size = new System.Drawing.Size(150, 23);
            this.headerLbl.TabIndex = 1;
            this.headerLbl.Text = "Details zum aktuellen Status";
            this.headerLbl.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // tableLayoutPanel3
            // 
            this.tableLayoutPanel3.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.tableLayoutPanel3.ColumnCount = 4;
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 41F));
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            this.tableLayoutPanel3.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel3.Controls.Add(this.searchField, 0, 0);
            this.tableLayoutPanel3.Controls.Add(this.searchPicture, 1, 0);
            this.tableLayoutPanel3.Controls.Add(this.searchbackward, 2, 0);
            this.tableLayoutPanel3.Controls.Add(this.searchforward, 3, 0);
            this.tableLayoutPanel3.Location = new System.Drawing.Point(133, 36);
            this.tableLayoutPanel3.Name = "tableLayoutPanel3";
            this.tableLayoutPanel3.RowCount = 1;
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel3.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            this.tableLayoutPanel3.Size = new System.Drawing.Size(317, 38);
            this.tableLayoutPanel3.TabIndex = 4;
            // 
            // searchField
            // 
            this.searchField.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.searchField.Location = new System.Drawing.Point(3, 9);
            this.searchField.Name = "searchField";
            this.searchField.Size = new System.Drawing.Size(198, 20);
            this.searchField.TabIndex = 1;
            this.searchField.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.searchField_KeyPress);
            // 
            // searchPicture
            // 
            this.searchPicture.BackgroundImage = global::daltavel.Properties.Resources.search_24;
            this.searchPicture.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.searchPicture.Location = new System.Drawing.Point(207, 3);
            this.searchPicture.Name = "searchPicture";
            this.searchPicture.Size = new System.Drawing.Size(34, 32);
            this.searchPicture.TabIndex = 2;
            this.searchPicture.TabStop = false;
            this.searchPicture.Click += new System.EventHandler(this.searchPicture_Click);
            // 
            // searchbackward
            // 
            this.searchbackward.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.searchbackward.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.searchbackward.Image = global::daltavel.Properties.Resources.skip_backward_grey_16;
            this.searchbackward.Location = new System.Drawing.Point(248, 3);
            this.searchbackward.Name = "searchbackward";
            this.searchbackward.Size = new System.Drawing.Size(28, 32);
            this.searchbackward.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.searchbackward.TabIndex = 3;
            this.searchbackward.TabStop = false;
            this.searchbackward.Click += new System.EventHandler(this.searchbackward_Click);
            // 
            // searchforward
            // 
            this.searchforward.Image = global::daltavel.Properties.Resources.skip_forward_grey_16;
            this.searchforward.Location = new System.Drawing.Point(282, 3);
            this.searchforward.Name = "searchforward";
            this.searchforward.Size = new System.Drawing.Size(32, 32);
            this.searchforward.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.searchforward.TabIndex = 4;
            this.searchforward.TabStop = false;
            this.searchforward.Click += new System.EventHandler(this.searchforward_Click);
            // 
            // splitContainer1
            // 
            this.splitContainer1.BackColor = System.Drawing.SystemColors.AppWorkspace;
            this.splitContainer1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer1.Location = new System.Drawing.Point(3, 90);
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.treeView);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.richTextBox);
            this.splitContainer1.Size = new System.Drawing.Size(578, 389);
            this.splitContainer1.SplitterDistance = 192;
            this.splitContainer1.TabIndex = 5;
            // 
            // treeView
            // 
            this.treeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeView.HideSelection = false;
            this.treeView.ImageIndex = 0;
            this.treeView.ImageList = this.imageList;
            this.treeView.Location = new System.Drawing.Point(0, 0);
            this.treeView.Name = "treeView";
            this.treeView.SelectedImageIndex = 0;
            this.treeView.Size = new System.Drawing.Size(192, 389);
            this.treeView.TabIndex = 0;
            this.treeView.BeforeCollapse += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeView_BeforeCollapse);
            this.treeView.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.treeView_BeforeExpand);
            this.treeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView_AfterSelect);
            // 
            // imageList
            // 
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList.Images.SetKeyName(0, "folder_close_grey_16x24.png");
            this.imageList.Images.SetKeyName(1, "folder_open_grey_16x24.png");
            this.imageList.Images.SetKeyName(2, "text_neu_grey_16x24.png");
            // 
            // richTextBox
            // 
            this.richTextBox.BackColor = System.Drawing.Color.White;
            this.richTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.richTextBox.Location = new System.Drawing.Point(0, 0);
            this.richTextBox.Name = "richTextBox";
            this.richTextBox.ReadOnly = true;
            this.richTextBox.Size = new System.Drawing.Size(382, 389);
            this.richTextBox.TabIndex = 0;
            this.richTextBox.Text = "";
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.currentPathLbl,
            this.searchResultLbl,
            this.toolStripProgressBar});
            this.statusStrip.Location = new System.Drawing.Point(0, 540);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(584, 22);
            this.statusStrip.TabIndex = 6;
            this.statusStrip.Text = "statusStrip1";
            // 
            // currentPathLbl
            // 
            this.currentPathLbl.BackColor = System.Drawing.SystemColors.Control;
            this.currentPathLbl.Name = "currentPathLbl";
            this.currentPathLbl.Size = new System.Drawing.Size(34, 17);
            this.currentPathLbl.Text = "Path:";
            // 
            // searchResultLbl
            // 
            this.searchResultLbl.Name = "searchResultLbl";
            this.searchResultLbl.Size = new System.Drawing.Size(0, 17);
            // 
            // toolStripProgressBar
            // 
            this.toolStripProgressBar.Name = "toolStripProgressBar";
            this.toolStripProgressBar.Size = new System.Drawing.Size(100, 16);
            this.toolStripProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.toolStripProgressBar.Visible = false;
            // 
            // saveFileDialog
            // 
            this.saveFileDialog.Filter = "TextFiles|*.txt";
            this.saveFileDialog.FileOk += new System.ComponentModel.CancelEventHandler(this.saveFileDialog_FileOk);
            // 
            // backgroundWorker
            // 
            this.backgroundWorker.WorkerReportsProgress = true;
            this.backgroundWorker.WorkerSupportsCancellation = true;
            this.backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker_DoWork);
            this.backgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker_ProgressChanged);
            // 
            // Details
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(584, 562);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MinimumSize = new System.Drawing.Size(600, 600);
            this.Name = "Details";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Details";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Details_FormClosed);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Details_KeyDown);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.tableLayoutPanel2.ResumeLayout(false);
            this.tableLayoutPanel2.PerformLayout();
            this.tableLayoutPanel3.ResumeLayout(false);
            this.tableLayoutPanel3.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.searchPicture)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.searchbackward)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.searchforward)).EndInit();
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion

    }
}
