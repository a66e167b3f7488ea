namespace daltavel {
    partial class Main {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem webinterfaceToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem statusToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem notificationsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem closeToolStripMenuItem;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage statusTab;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel4;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel6;
        private System.Windows.Forms.ComboBox vpnBox;
        private System.Windows.Forms.ComboBox internetBox;
        private System.Windows.Forms.Button vpnBtn;
        private System.Windows.Forms.Button internetBtn;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel5;
        private OvalPictureBox vpnPicture;
        private OvalPictureBox internetPicture;
        private OvalPictureBox configurationPicture;
        private OvalPictureBox hardwarePicture;
        private System.Windows.Forms.HelpProvider helpProvider;
        private System.Windows.Forms.TabPage notificationsTab;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TableLayoutPanel tableBackground;
        private System.Windows.Forms.PictureBox picRight;
        private System.Windows.Forms.PictureBox picLeft;
        private System.Windows.Forms.Button delMsgButton;
        private System.Windows.Forms.ListView notificationList;
        private System.Windows.Forms.ColumnHeader viewColumn;
        private System.Windows.Forms.ColumnHeader msgColumn;
        private System.Windows.Forms.ImageList notificationImageList;
        private System.Windows.Forms.TabPage protocolTab;
        private System.Windows.Forms.DataGridView protocolView;
        private System.Windows.Forms.ToolStripMenuItem protocolToolStripMenuItem;
        private System.Windows.Forms.TabPage profilesTab;
        private System.Windows.Forms.Button createConnBtn;
        private System.Windows.Forms.DataGridView profileView;
        private System.Windows.Forms.DataGridViewTextBoxColumn typeColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn nameColumn;
        private System.Windows.Forms.DataGridViewImageColumn editColumn;
        private System.Windows.Forms.DataGridViewImageColumn deleteColumn;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel;
        private System.Windows.Forms.ToolStripMenuItem changePINToolStripMenuItem;
        private System.Windows.Forms.TableLayoutPanel notificationPanel;
        private System.Windows.Forms.TableLayoutPanel profilesPanel;
        private System.Windows.Forms.ToolStripMenuItem profilesToolStripMenuItem;
        private System.Windows.Forms.BindingSource protocolBinding;
        private System.Windows.Forms.DataGridViewImageColumn Severity;
        private System.Windows.Forms.DataGridViewTextBoxColumn DateColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn MessageColumn;
        private System.Windows.Forms.ToolStripMenuItem loginToolStripMenuItem;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Main));
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.webinterfaceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.changePINToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.protocolToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.notificationsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.profilesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loginToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.closeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.vpnPicture = new OvalPictureBox();
            this.internetPicture = new OvalPictureBox();
            this.hardwarePicture = new OvalPictureBox();
            this.configurationPicture = new OvalPictureBox();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.tabControl = new System.Windows.Forms.TabControl();
            this.statusTab = new System.Windows.Forms.TabPage();
            this.tableLayoutPanel4 = new System.Windows.Forms.TableLayoutPanel();
            this.tableLayoutPanel6 = new System.Windows.Forms.TableLayoutPanel();
            this.internetBtn = new System.Windows.Forms.Button();
            this.vpnBtn = new System.Windows.Forms.Button();
            this.internetBox = new System.Windows.Forms.ComboBox();
            this.vpnBox = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.tableLayoutPanel5 = new System.Windows.Forms.TableLayoutPanel();
            this.protocolTab = new System.Windows.Forms.TabPage();
            this.protocolView = new System.Windows.Forms.DataGridView();
            this.Severity = new System.Windows.Forms.DataGridViewImageColumn();
            this.DateColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.MessageColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.protocolBinding = new System.Windows.Forms.BindingSource(this.components);
            // Mono applies the sort below at once, so the sortable list is bound before BeginInit.
            this.protocolBinding.DataSource = this.protocolSource;
            this.notificationsTab = new System.Windows.Forms.TabPage();
            this.notificationPanel = new System.Windows.Forms.TableLayoutPanel();
            this.notificationList = new System.Windows.Forms.ListView();
            this.viewColumn = new System.Windows.Forms.ColumnHeader();
            this.msgColumn = new System.Windows.Forms.ColumnHeader();
            this.notificationImageList = new System.Windows.Forms.ImageList(this.components);
            this.delMsgButton = new System.Windows.Forms.Button();
            this.profilesTab = new System.Windows.Forms.TabPage();
            this.profilesPanel = new System.Windows.Forms.TableLayoutPanel();
            this.profileView = new System.Windows.Forms.DataGridView();
            this.typeColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.nameColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.editColumn = new System.Windows.Forms.DataGridViewImageColumn();
            this.deleteColumn = new System.Windows.Forms.DataGridViewImageColumn();
            this.createConnBtn = new System.Windows.Forms.Button();
            this.tableBackground = new System.Windows.Forms.TableLayoutPanel();
            this.picRight = new System.Windows.Forms.PictureBox();
            this.picLeft = new System.Windows.Forms.PictureBox();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.helpProvider = new System.Windows.Forms.HelpProvider();
            this.contextMenuStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.vpnPicture)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.internetPicture)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.hardwarePicture)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.configurationPicture)).BeginInit();
            this.tableLayoutPanel1.SuspendLayout();
            this.tabControl.SuspendLayout();
            this.statusTab.SuspendLayout();
            this.tableLayoutPanel4.SuspendLayout();
            this.tableLayoutPanel6.SuspendLayout();
            this.tableLayoutPanel5.SuspendLayout();
            this.protocolTab.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.protocolView)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.protocolBinding)).BeginInit();
            this.notificationsTab.SuspendLayout();
            this.notificationPanel.SuspendLayout();
            this.profilesTab.SuspendLayout();
            this.profilesPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.profileView)).BeginInit();
            this.tableBackground.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picRight)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picLeft)).BeginInit();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
            resources.ApplyResources(this.notifyIcon, "notifyIcon");
            this.notifyIcon.BalloonTipClicked += new System.EventHandler(this.notifyIcon_BalloonTipClicked);
            this.notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseDoubleClick);
            // 
            // contextMenuStrip
            // 
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.webinterfaceToolStripMenuItem,
            this.changePINToolStripMenuItem,
            this.statusToolStripMenuItem,
            this.protocolToolStripMenuItem,
            this.notificationsToolStripMenuItem,
            this.profilesToolStripMenuItem,
            this.aboutToolStripMenuItem,
            this.loginToolStripMenuItem,
            this.closeToolStripMenuItem});
            this.contextMenuStrip.Name = "contextMenuStrip1";
            this.helpProvider.SetShowHelp(this.contextMenuStrip, ((bool)(resources.GetObject("contextMenuStrip.ShowHelp"))));
            resources.ApplyResources(this.contextMenuStrip, "contextMenuStrip");
            // 
            // webinterfaceToolStripMenuItem
            // 
            this.webinterfaceToolStripMenuItem.Name = "webinterfaceToolStripMenuItem";
            resources.ApplyResources(this.webinterfaceToolStripMenuItem, "webinterfaceToolStripMenuItem");
            this.webinterfaceToolStripMenuItem.Click += new System.EventHandler(this.webinterfaceToolStripMenuItem_Click);
            // 
            // changePINToolStripMenuItem
            // 
            this.changePINToolStripMenuItem.Name = "changePINToolStripMenuItem";
            resources.ApplyResources(this.changePINToolStripMenuItem, "changePINToolStripMenuItem");
            this.changePINToolStripMenuItem.Click += new System.EventHandler(this.changePINToolStripMenuItem_Click);
            // 
            // statusToolStripMenuItem
            // 
            this.statusToolStripMenuItem.Name = "statusToolStripMenuItem";
            resources.ApplyResources(this.statusToolStripMenuItem, "statusToolStripMenuItem");
            this.statusToolStripMenuItem.Click += new System.EventHandler(this.statusToolStripMenuItem_Click);
            // 
            // protocolToolStripMenuItem
            // 
            this.protocolToolStripMenuItem.Name = "protocolToolStripMenuItem";
            resources.ApplyResources(this.protocolToolStripMenuItem, "protocolToolStripMenuItem");
            this.protocolToolStripMenuItem.Click += new System.EventHandler(this.protocolToolStripMenuItem_Click);
            // 
            // notificationsToolStripMenuItem
            // 
            this.notificationsToolStripMenuItem.Name = "notificationsToolStripMenuItem";
            resources.ApplyResources(this.notificationsToolStripMenuItem, "notificationsToolStripMenuItem");
            this.notificationsToolStripMenuItem.Click += new System.EventHandler(this.notificationsToolStripMenuItem_Click);
            // 
            // profilesToolStripMenuItem
            // 
            this.profilesToolStripMenuItem.Name = "profilesToolStripMenuItem";
            resources.ApplyResources(this.profilesToolStripMenuItem, "profilesToolStripMenuItem");
            this.profilesToolStripMenuItem.Click += new System.EventHandler(this.profilesToolStripMenuItem_Click);
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            resources.ApplyResources(this.aboutToolStripMenuItem, "aboutToolStripMenuItem");
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // loginToolStripMenuItem
            // 
            this.loginToolStripMenuItem.Name = "loginToolStripMenuItem";
            resources.ApplyResources(this.loginToolStripMenuItem, "loginToolStripMenuItem");
            this.loginToolStripMenuItem.Click += new System.EventHandler(this.loginToolStripMenuItem_Click);
            // 
            // closeToolStripMenuItem
            // 
            this.closeToolStripMenuItem.Name = "closeToolStripMenuItem";
            resources.ApplyResources(this.closeToolStripMenuItem, "closeToolStripMenuItem");
            this.closeToolStripMenuItem.Click += new System.EventHandler(this.closeToolStripMenuItem_Click);
            // 
            // toolTip
            // 
            this.toolTip.BackColor = System.Drawing.Color.White;
            this.toolTip.ShowAlways = true;
            // 
            // vpnPicture
            // 
            resources.ApplyResources(this.vpnPicture, "vpnPicture");
            this.vpnPicture.BackColor = System.Drawing.Color.Transparent;
            this.vpnPicture.Cursor = System.Windows.Forms.Cursors.Hand;
            this.vpnPicture.Image = global::daltavel.Properties.Resources.vpn_grey_48;
            this.vpnPicture.Name = "vpnPicture";
            this.helpProvider.SetShowHelp(this.vpnPicture, ((bool)(resources.GetObject("vpnPicture.ShowHelp"))));
            this.vpnPicture.TabStop = false;
            this.toolTip.SetToolTip(this.vpnPicture, resources.GetString("vpnPicture.ToolTip"));
            this.vpnPicture.Click += new System.EventHandler(this.vpnPicture_Click);
            // 
            // internetPicture
            // 
            resources.ApplyResources(this.internetPicture, "internetPicture");
            this.internetPicture.BackColor = System.Drawing.Color.Transparent;
            this.internetPicture.Cursor = System.Windows.Forms.Cursors.Hand;
            this.internetPicture.Image = global::daltavel.Properties.Resources.web_grey_48;
            this.internetPicture.Name = "internetPicture";
            this.helpProvider.SetShowHelp(this.internetPicture, ((bool)(resources.GetObject("internetPicture.ShowHelp"))));
            this.internetPicture.TabStop = false;
            this.toolTip.SetToolTip(this.internetPicture, resources.GetString("internetPicture.ToolTip"));
            this.internetPicture.Click += new System.EventHandler(this.internetPicture_Click);
            // 
            // hardwarePicture
            // 
            resources.ApplyResources(this.hardwarePicture, "hardwarePicture");
            this.hardwarePicture.BackColor = System.Drawing.Color.Transparent;
            this.hardwarePicture.Cursor = System.Windows.Forms.Cursors.Hand;
            this.hardwarePicture.Image = global::daltavel.Properties.Resources.maschinenbindung_48;
            this.hardwarePicture.Name = "hardwarePicture";
            this.helpProvider.SetShowHelp(this.hardwarePicture, ((bool)(resources.GetObject("hardwarePicture.ShowHelp"))));
            this.hardwarePicture.TabStop = false;
            this.toolTip.SetToolTip(this.hardwarePicture, resources.GetString("hardwarePicture.ToolTip"));
            this.hardwarePicture.Click += new System.EventHandler(this.hardwarePicture_Click);
            // 
            // configurationPicture
            // 
            resources.ApplyResources(this.configurationPicture, "configurationPicture");
            this.configurationPicture.BackColor = System.Drawing.Color.Transparent;
            this.configurationPicture.Cursor = System.Windows.Forms.Cursors.Hand;
            this.configurationPicture.Image = global::daltavel.Properties.Resources.connection_grey_48;
            this.configurationPicture.Name = "configurationPicture";
            this.helpProvider.SetShowHelp(this.configurationPicture, ((bool)(resources.GetObject("configurationPicture.ShowHelp"))));
            this.configurationPicture.TabStop = false;
            this.toolTip.SetToolTip(this.configurationPicture, resources.GetString("configurationPicture.ToolTip"));
            this.configurationPicture.Click += new System.EventHandler(this.configurationPicture_Click);
            // 
            // tableLayoutPanel1
            // 
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.Controls.Add(this.tabControl, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.tableBackground, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.statusStrip1, 0, 2);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.helpProvider.SetShowHelp(this.tableLayoutPanel1, ((bool)(resources.GetObject("tableLayoutPanel1.ShowHelp"))));
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.statusTab);
            this.tabControl.Controls.Add(this.protocolTab);
            this.tabControl.Controls.Add(this.notificationsTab);
            this.tabControl.Controls.Add(this.profilesTab);
            resources.ApplyResources(this.tabControl, "tabControl");
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.helpProvider.SetShowHelp(this.tabControl, ((bool)(resources.GetObject("tabControl.ShowHelp"))));
            this.tabControl.SizeMode = System.Windows.Forms.TabSizeMode.FillToRight;
            this.tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_SelectedIndexChanged);
            // 
            // statusTab
            // 
            this.statusTab.BackColor = System.Drawing.Color.White;
            this.statusTab.Controls.Add(this.tableLayoutPanel4);
            resources.ApplyResources(this.statusTab, "statusTab");
            this.statusTab.Name = "statusTab";
            this.helpProvider.SetShowHelp(this.statusTab, ((bool)(resources.GetObject("statusTab.ShowHelp"))));
            // 
            // tableLayoutPanel4
            // 
            this.tableLayoutPanel4.BackColor = System.Drawing.Color.White;
            resources.ApplyResources(this.tableLayoutPanel4, "tableLayoutPanel4");
            this.tableLayoutPanel4.Controls.Add(this.tableLayoutPanel6, 0, 1);
            this.tableLayoutPanel4.Controls.Add(this.tableLayoutPanel5, 0, 0);
            this.tableLayoutPanel4.Name = "tableLayoutPanel4";
            this.helpProvider.SetShowHelp(this.tableLayoutPanel4, ((bool)(resources.GetObject("tableLayoutPanel4.ShowHelp"))));
            // 
            // tableLayoutPanel6
            // 
            resources.ApplyResources(this.tableLayoutPanel6, "tableLayoutPanel6");
            this.tableLayoutPanel6.Controls.Add(this.internetBtn, 2, 0);
            this.tableLayoutPanel6.Controls.Add(this.vpnBtn, 2, 1);
            this.tableLayoutPanel6.Controls.Add(this.internetBox, 1, 0);
            this.tableLayoutPanel6.Controls.Add(this.vpnBox, 1, 1);
            this.tableLayoutPanel6.Controls.Add(this.label1, 0, 0);
            this.tableLayoutPanel6.Controls.Add(this.label2, 0, 1);
            this.tableLayoutPanel6.Name = "tableLayoutPanel6";
            this.helpProvider.SetShowHelp(this.tableLayoutPanel6, ((bool)(resources.GetObject("tableLayoutPanel6.ShowHelp"))));
            // 
            // internetBtn
            // 
            resources.ApplyResources(this.internetBtn, "internetBtn");
            this.internetBtn.Name = "internetBtn";
            this.helpProvider.SetShowHelp(this.internetBtn, ((bool)(resources.GetObject("internetBtn.ShowHelp"))));
            this.internetBtn.UseVisualStyleBackColor = true;
            this.internetBtn.Click += new System.EventHandler(this.connectionBtn_Click);
            // 
            // vpnBtn
            // 
            resources.ApplyResources(this.vpnBtn, "vpnBtn");
            this.vpnBtn.Name = "vpnBtn";
            this.helpProvider.SetShowHelp(this.vpnBtn, ((bool)(resources.GetObject("vpnBtn.ShowHelp"))));
            this.vpnBtn.UseVisualStyleBackColor = true;
            this.vpnBtn.Click += new System.EventHandler(this.vpnBtn_Click);
            // 
            // internetBox
            // 
            resources.ApplyResources(this.internetBox, "internetBox");
            this.internetBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.internetBox.FormattingEnabled = true;
            this.internetBox.Name = "internetBox";
            this.helpProvider.SetShowHelp(this.internetBox, ((bool)(resources.GetObject("internetBox.ShowHelp"))));
            this.internetBox.SelectedIndexChanged += new System.EventHandler(this.internetBox_SelectedIndexChanged);
            this.internetBox.SelectionChangeCommitted += new System.EventHandler(this.internetBox_SelectionChangeCommitted);
            this.internetBox.Enter += new System.EventHandler(this.internetBox_Enter);
            this.internetBox.Leave += new System.EventHandler(this.internetBox_Leave);
            // 
            // vpnBox
            // 
            resources.ApplyResources(this.vpnBox, "vpnBox");
            this.vpnBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.vpnBox.FormattingEnabled = true;
            this.vpnBox.Name = "vpnBox";
            this.helpProvider.SetShowHelp(this.vpnBox, ((bool)(resources.GetObject("vpnBox.ShowHelp"))));
            this.vpnBox.SelectedIndexChanged += new System.EventHandler(this.vpnBox_SelectedIndexChanged);
            this.vpnBox.SelectionChangeCommitted += new System.EventHandler(this.vpnBox_SelectionChangeCommitted);
            this.vpnBox.Enter += new System.EventHandler(this.vpnBox_Enter);
            this.vpnBox.Leave += new System.EventHandler(this.vpnBox_Leave);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            this.helpProvider.SetShowHelp(this.label1, ((bool)(resources.GetObject("label1.ShowHelp"))));
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            this.helpProvider.SetShowHelp(this.label2, ((bool)(resources.GetObject("label2.ShowHelp"))));
            // 
            // tableLayoutPanel5
            // 
            resources.ApplyResources(this.tableLayoutPanel5, "tableLayoutPanel5");
            this.tableLayoutPanel5.Controls.Add(this.vpnPicture, 3, 0);
            this.tableLayoutPanel5.Controls.Add(this.internetPicture, 2, 0);
            this.tableLayoutPanel5.Controls.Add(this.hardwarePicture, 0, 0);
            this.tableLayoutPanel5.Controls.Add(this.configurationPicture, 1, 0);
            this.tableLayoutPanel5.GrowStyle = System.Windows.Forms.TableLayoutPanelGrowStyle.FixedSize;
            this.tableLayoutPanel5.Name = "tableLayoutPanel5";
            this.helpProvider.SetShowHelp(this.tableLayoutPanel5, ((bool)(resources.GetObject("tableLayoutPanel5.ShowHelp"))));
            // 
            // protocolTab
            // 
            this.protocolTab.Controls.Add(this.protocolView);
            resources.ApplyResources(this.protocolTab, "protocolTab");
            this.protocolTab.Name = "protocolTab";
            this.helpProvider.SetShowHelp(this.protocolTab, ((bool)(resources.GetObject("protocolTab.ShowHelp"))));
            this.protocolTab.UseVisualStyleBackColor = true;
            // 
            // protocolView
            // 
            this.protocolView.AllowUserToAddRows = false;
            this.protocolView.AllowUserToDeleteRows = false;
            this.protocolView.AllowUserToResizeColumns = false;
            this.protocolView.AllowUserToResizeRows = false;
            this.protocolView.AutoGenerateColumns = false;
            this.protocolView.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
            this.protocolView.BackgroundColor = System.Drawing.Color.White;
            this.protocolView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.protocolView.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            this.protocolView.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            this.protocolView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.protocolView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Severity,
            this.DateColumn,
            this.MessageColumn});
            this.protocolView.DataSource = this.protocolBinding;
            resources.ApplyResources(this.protocolView, "protocolView");
            this.protocolView.Name = "protocolView";
            this.protocolView.ReadOnly = true;
            this.protocolView.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            this.protocolView.RowHeadersVisible = false;
            this.protocolView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.protocolView.ShowEditingIcon = false;
            this.helpProvider.SetShowHelp(this.protocolView, ((bool)(resources.GetObject("protocolView.ShowHelp"))));
            // 
            // Severity
            // 
            this.Severity.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            this.Severity.DataPropertyName = "Severity";
            resources.ApplyResources(this.Severity, "Severity");
            this.Severity.Name = "Severity";
            this.Severity.ReadOnly = true;
            // 
            // DateColumn
            // 
            this.DateColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.DateColumn.DataPropertyName = "Date";
            this.DateColumn.FillWeight = 400F;
            resources.ApplyResources(this.DateColumn, "DateColumn");
            this.DateColumn.Name = "DateColumn";
            this.DateColumn.ReadOnly = true;
            this.DateColumn.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            // 
            // MessageColumn
            // 
            this.MessageColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.MessageColumn.DataPropertyName = "Message";
            resources.ApplyResources(this.MessageColumn, "MessageColumn");
            this.MessageColumn.Name = "MessageColumn";
            this.MessageColumn.ReadOnly = true;
            this.MessageColumn.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.MessageColumn.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // protocolBinding
            // 
            this.protocolBinding.Sort = "Date DESC";
            // 
            // notificationsTab
            // 
            this.notificationsTab.BackColor = System.Drawing.Color.White;
            this.notificationsTab.Controls.Add(this.notificationPanel);
            resources.ApplyResources(this.notificationsTab, "notificationsTab");
            this.notificationsTab.Name = "notificationsTab";
            this.helpProvider.SetShowHelp(this.notificationsTab, ((bool)(resources.GetObject("notificationsTab.ShowHelp"))));
            // 
            // notificationPanel
            // 
            resources.ApplyResources(this.notificationPanel, "notificationPanel");
            this.notificationPanel.Controls.Add(this.notificationList, 0, 0);
            this.notificationPanel.Controls.Add(this.delMsgButton, 0, 1);
            this.notificationPanel.Name = "notificationPanel";
            this.helpProvider.SetShowHelp(this.notificationPanel, ((bool)(resources.GetObject("notificationPanel.ShowHelp"))));
            // 
            // notificationList
            // 
            this.notificationList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.viewColumn,
            this.msgColumn});
            resources.ApplyResources(this.notificationList, "notificationList");
            this.notificationList.FullRowSelect = true;
            this.notificationList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.notificationList.HideSelection = false;
            this.notificationList.Name = "notificationList";
            this.helpProvider.SetShowHelp(this.notificationList, ((bool)(resources.GetObject("notificationList.ShowHelp"))));
            this.notificationList.SmallImageList = this.notificationImageList;
            this.notificationList.UseCompatibleStateImageBehavior = false;
            this.notificationList.View = System.Windows.Forms.View.Details;
            this.notificationList.DoubleClick += new System.EventHandler(this.notificationList_DoubleClick);
            this.notificationList.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notificationList_MouseClick);
            this.notificationList.MouseMove += new System.Windows.Forms.MouseEventHandler(this.notificationList_MouseMove);
            // 
            // viewColumn
            // 
            resources.ApplyResources(this.viewColumn, "viewColumn");
            // 
            // msgColumn
            // 
            resources.ApplyResources(this.msgColumn, "msgColumn");
            // 
            // notificationImageList
            // 
            this.notificationImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("notificationImageList.ImageStream")));
            this.notificationImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.notificationImageList.Images.SetKeyName(0, "view_16.png");
            this.notificationImageList.Images.SetKeyName(1, "view_grey_16.png");
            // 
            // delMsgButton
            // 
            resources.ApplyResources(this.delMsgButton, "delMsgButton");
            this.delMsgButton.Name = "delMsgButton";
            this.helpProvider.SetShowHelp(this.delMsgButton, ((bool)(resources.GetObject("delMsgButton.ShowHelp"))));
            this.delMsgButton.UseVisualStyleBackColor = true;
            this.delMsgButton.Click += new System.EventHandler(this.delMsgButton_Click);
            // 
            // profilesTab
            // 
            this.profilesTab.BackColor = System.Drawing.Color.White;
            this.profilesTab.Controls.Add(this.profilesPanel);
            resources.ApplyResources(this.profilesTab, "profilesTab");
            this.profilesTab.Name = "profilesTab";
            this.helpProvider.SetShowHelp(this.profilesTab, ((bool)(resources.GetObject("profilesTab.ShowHelp"))));
            // 
            // profilesPanel
            // 
            resources.ApplyResources(this.profilesPanel, "profilesPanel");
            this.profilesPanel.Controls.Add(this.profileView, 0, 0);
            this.profilesPanel.Controls.Add(this.createConnBtn, 0, 1);
            this.profilesPanel.Name = "profilesPanel";
            this.helpProvider.SetShowHelp(this.profilesPanel, ((bool)(resources.GetObject("profilesPanel.ShowHelp"))));
            // 
            // profileView
            // 
            this.profileView.AllowUserToAddRows = false;
            this.profileView.AllowUserToDeleteRows = false;
            this.profileView.AllowUserToResizeColumns = false;
            this.profileView.AllowUserToResizeRows = false;
            this.profileView.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.profileView.BackgroundColor = System.Drawing.Color.White;
            this.profileView.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.profileView.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            this.profileView.ColumnHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            this.profileView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.profileView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.typeColumn,
            this.nameColumn,
            this.editColumn,
            this.deleteColumn});
            resources.ApplyResources(this.profileView, "profileView");
            this.profileView.MultiSelect = false;
            this.profileView.Name = "profileView";
            this.profileView.ReadOnly = true;
            this.profileView.RowHeadersBorderStyle = System.Windows.Forms.DataGridViewHeaderBorderStyle.None;
            this.profileView.RowHeadersVisible = false;
            this.profileView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.profileView.ShowEditingIcon = false;
            this.helpProvider.SetShowHelp(this.profileView, ((bool)(resources.GetObject("profileView.ShowHelp"))));
            this.profileView.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.profileView_CellContentClick);
            this.profileView.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.profileView_CellDoubleClick);
            this.profileView.CellMouseEnter += new System.Windows.Forms.DataGridViewCellEventHandler(this.profileView_CellMouseEnter);
            this.profileView.CellMouseLeave += new System.Windows.Forms.DataGridViewCellEventHandler(this.profileView_CellMouseLeave);
            this.profileView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.profileView_KeyDown);
            // 
            // typeColumn
            // 
            this.typeColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.typeColumn.DataPropertyName = "Type";
            this.typeColumn.FillWeight = 1F;
            resources.ApplyResources(this.typeColumn, "typeColumn");
            this.typeColumn.Name = "typeColumn";
            this.typeColumn.ReadOnly = true;
            this.typeColumn.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            // 
            // nameColumn
            // 
            this.nameColumn.DataPropertyName = "Name";
            this.nameColumn.FillWeight = 10F;
            resources.ApplyResources(this.nameColumn, "nameColumn");
            this.nameColumn.Name = "nameColumn";
            this.nameColumn.ReadOnly = true;
            // 
            // editColumn
            // 
            this.editColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.editColumn.DataPropertyName = "EditImage";
            this.editColumn.FillWeight = 1F;
            resources.ApplyResources(this.editColumn, "editColumn");
            this.editColumn.Name = "editColumn";
            this.editColumn.ReadOnly = true;
            // 
            // deleteColumn
            // 
            this.deleteColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.deleteColumn.DataPropertyName = "DeleteImage";
            this.deleteColumn.FillWeight = 1F;
            resources.ApplyResources(this.deleteColumn, "deleteColumn");
            this.deleteColumn.Name = "deleteColumn";
            this.deleteColumn.ReadOnly = true;
            // 
            // createConnBtn
            // 
            resources.ApplyResources(this.createConnBtn, "createConnBtn");
            this.createConnBtn.Name = "createConnBtn";
            this.helpProvider.SetShowHelp(this.createConnBtn, ((bool)(resources.GetObject("createConnBtn.ShowHelp"))));
            this.createConnBtn.UseVisualStyleBackColor = true;
            this.createConnBtn.Click += new System.EventHandler(this.createConnBtn_Click);
            // 
            // tableBackground
            // 
            resources.ApplyResources(this.tableBackground, "tableBackground");
            this.tableBackground.BackColor = System.Drawing.Color.Transparent;
            this.tableBackground.BackgroundImage = global::daltavel.Properties.Resources.genuscreen_banner_rechts_ohnelogo;
            this.tableBackground.Controls.Add(this.picRight, 1, 0);
            this.tableBackground.Controls.Add(this.picLeft, 0, 0);
            this.tableBackground.Name = "tableBackground";
            this.helpProvider.SetShowHelp(this.tableBackground, ((bool)(resources.GetObject("tableBackground.ShowHelp"))));
            // 
            // picRight
            // 
            this.picRight.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.picRight, "picRight");
            this.picRight.Image = global::daltavel.Properties.Resources.elvolia_logo45x100;
            this.picRight.Name = "picRight";
            this.helpProvider.SetShowHelp(this.picRight, ((bool)(resources.GetObject("picRight.ShowHelp"))));
            this.picRight.TabStop = false;
            // 
            // picLeft
            // 
            resources.ApplyResources(this.picLeft, "picLeft");
            this.picLeft.Image = global::daltavel.Properties.Resources.app_symbol;
            this.picLeft.Name = "picLeft";
            this.helpProvider.SetShowHelp(this.picLeft, ((bool)(resources.GetObject("picLeft.ShowHelp"))));
            this.picLeft.TabStop = false;
            // 
            // statusStrip1
            // 
            resources.ApplyResources(this.statusStrip1, "statusStrip1");
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel});
            this.statusStrip1.Name = "statusStrip1";
            this.helpProvider.SetShowHelp(this.statusStrip1, ((bool)(resources.GetObject("statusStrip1.ShowHelp"))));
            this.statusStrip1.SizingGrip = false;
            // 
            // toolStripStatusLabel
            // 
            this.toolStripStatusLabel.BackColor = System.Drawing.Color.Transparent;
            this.toolStripStatusLabel.Name = "toolStripStatusLabel";
            resources.ApplyResources(this.toolStripStatusLabel, "toolStripStatusLabel");
            // 
            // Main
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.tableLayoutPanel1);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.HelpButton = true;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Main";
            this.helpProvider.SetShowHelp(this, ((bool)(resources.GetObject("$this.ShowHelp"))));
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Main_FormClosing);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Main_KeyDown);
            this.Resize += new System.EventHandler(this.Main_Resize);
            this.contextMenuStrip.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.vpnPicture)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.internetPicture)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.hardwarePicture)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.configurationPicture)).EndInit();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.tabControl.ResumeLayout(false);
            this.statusTab.ResumeLayout(false);
            this.tableLayoutPanel4.ResumeLayout(false);
            this.tableLayoutPanel4.PerformLayout();
            this.tableLayoutPanel6.ResumeLayout(false);
            this.tableLayoutPanel6.PerformLayout();
            this.tableLayoutPanel5.ResumeLayout(false);
            this.tableLayoutPanel5.PerformLayout();
            this.protocolTab.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.protocolView)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.protocolBinding)).EndInit();
            this.notificationsTab.ResumeLayout(false);
            this.notificationPanel.ResumeLayout(false);
            this.notificationPanel.PerformLayout();
            this.profilesTab.ResumeLayout(false);
            this.profilesPanel.ResumeLayout(false);
            this.profilesPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.profileView)).EndInit();
            this.tableBackground.ResumeLayout(false);
            this.tableBackground.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picRight)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picLeft)).EndInit();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
