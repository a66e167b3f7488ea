/*
 * Runs a multi-page form that builds a connection profile, one page at a time. The constructor
 * picks the first page, and showPage rebuilds the inner panel for each page shown. The Continue
 * and Back handlers move through a stack of visited pages. Each page's input passes the page's own
 * check and then Veltanex.CheckProfileArgs before it is pushed onto two argument collections. On
 * the last page, the flattened accepted values go to the success callback on a new thread, while
 * Cancel aborts live threads in OurThreads and closes the form with DialogResult.Abort.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using veltanex;

namespace daltavel
{
    public class ProfileWizard : Form
    {
        /// <summary>
        /// Holds only input that passed both checks; Back removes the entries of the page being
        /// revisited, so GetResults and the callback never see them twice.
        /// </summary>
        private ArgumentCollection argumentCollection = new ArgumentCollection();
        /// <summary>
        /// Read by SetValues whenever a page is shown, so earlier entries reappear. Back also
        /// pushes unchecked input here, and nothing in this class removes from it.
        /// </summary>
        private ArgumentCollection argumentMemory = new ArgumentCollection();
        private bool isEditing;
		private WizardPage currentPage;
		private Stack<WizardPage> previousPages = new Stack<WizardPage>();
        /// <summary>
        /// Zero hides the step counter in showPage; in this class only the edit path sets it, to 2.
        /// </summary>
        private int totalPageCount;
        /// <summary>
        /// Threads listed here are aborted by Cancel; the callback thread started on the last page
        /// is not added to it in this class.
        /// </summary>
        public List<System.Threading.Thread> OurThreads { get; private set; }
        private Action<ProfileWizard, Dictionary<string, string>> callback;

        private System.ComponentModel.IContainer components;
        private TableLayoutPanel mainPanel;
        private TableLayoutPanel wizardPanel;
        private TableLayoutPanel innerWizardPanel;
        private Label instrLbl;
        public ToolTip errorToolTip;
        public ImageList imageList;
        private Panel bannerPanel;
        private Label stepLbl;
        private Panel panel2;
        private TableLayoutPanel tableLayoutPanel2;
        public Button continueBtn;
        private Button backBtn;
        private Button abortBtn;
        private Label stepNumberLbl;
        
        public ProfileWizard(string title, Dictionary<string, string> defaults, Action<ProfileWizard, Dictionary<string, string>> successCallback)
        {
            InitializeComponent();

            if (Veltanex.IsCpContext()) { this.TopMost = true; }

			Theme.AdjustFont(this);
			
			this.Text = title;
            this.continueBtn.Text = i18n.T("Continue");
            this.backBtn.Text = i18n.T("Back");
            this.abortBtn.Text = i18n.T("Cancel");
            this.stepLbl.Font = new Font(this.stepLbl.Font.Name, 12, FontStyle.Regular);
            this.callback = successCallback;
            this.OurThreads = new List<Thread>();

            WizardPage page;
			// A defaults dictionary with "internet_type" switches to edit mode: the wizard opens
			// on that type's page and seeds both collections with the defaults, so fields and
			// results start from them.
			if(defaults != null && defaults.ContainsKey("internet_type")) {
                isEditing = true;
                SetTotalPageCount(2);
				page = getEditEntryPage(defaults["internet_type"]);
                page.SetEditing();                
                argumentCollection.Push(new ConnectionArgs(defaults));
                argumentMemory.Push(new ConnectionArgs(defaults));
			} else {
				page = new ConnTypePage();
			}
            page.SetWizardForm(this);
			showPage(page);
        }

        public void SetTotalPageCount(int count)
        {
            totalPageCount = count;
        }

        private WizardPage getEditEntryPage(string type)
        {
			switch(type){
				case "lan":
					return new LANStep2Page();
				case "wifi":
					return new WLANStep3Page();
				case "usb":
					return new USBStep2Page();
				case "pppoe":
					return new PPPOEStep2Page();
				case "bluetooth":
					return new BTStep3Page();
			}
			// Any other type value makes the constructor throw before a page is shown.
			throw new ArgumentException("Unknown connection type: " + type);
		}
		
	    //Handles various screen resets before rendering WizardPage pages
		private void showPage(WizardPage page)
		{
			//Hide existing controls
            this.innerWizardPanel.SuspendLayout();
			// Clearing styles and counts resets the table so each page lays out from nothing;
			// SetValues must follow ShowControls so restored values land in the new controls.
			this.currentPage = page;
			innerWizardPanel.Controls.Clear();
			innerWizardPanel.ColumnStyles.Clear();
			innerWizardPanel.ColumnCount = 0;
			innerWizardPanel.RowStyles.Clear();
			innerWizardPanel.RowCount = 0;
			this.continueBtn.Enabled = true;
			
			//Clear internal state
			page.Clear();
            page.ShowControls(innerWizardPanel);
			
			//Restore form values from earlier
            page.SetValues(this.argumentMemory);

            //Set text
            var text = page.GetStepDescr();
            // GetStepDescr returns three keys: Item1 is the title for a new profile, Item2 the
            // title when editing, Item3 the instructions.
            if (!isEditing)
            {
                this.stepLbl.Text = i18n.T(text.Item1);
            }
            else
            {
                this.stepLbl.Text = i18n.T(text.Item2);
            }

            if (totalPageCount != 0)
            {
                // For example, step 1 of 2 shows "1/2", placed 3 pixels in from the banner's right
                // edge.
                this.stepNumberLbl.Text = String.Format("{0}/{1}", this.currentPage.stepNumber, totalPageCount);
                this.stepNumberLbl.Left = bannerPanel.Width - 3 - this.stepNumberLbl.Width;
                this.stepNumberLbl.Visible = true;
            }
            else
            {
                this.stepNumberLbl.Visible = false;
            }

            // Turns "<br/>" and any spaces around it into a line break, e.g. "One <br/> Two"
            // becomes "One\nTwo".
            this.instrLbl.Text = Regex.Replace(i18n.T(text.Item3), " *\\<br/\\> *", "\n");

            Theme.AdjustFont(this.wizardPanel);
            this.innerWizardPanel.ResumeLayout();
		}

        private void continueBtn_Click(object sender, EventArgs e)
        {
            if (this.currentPage == null) { return; }

            //Remove alert styles
            this.currentPage.ResetSyntaxErrors();

            if (!this.currentPage.ValidateUserInput()) { return; }			
            ConnectionArgs newAdditions = currentPage.CollectUserInput();

            string syntaxId = Veltanex.CheckProfileArgs(newAdditions);
            // A reply such as "Syntax a=x&b=y" yields pairs a→x and b→y, each routed to the page
            // to mark that field; the wizard stays on the page.
            if (syntaxId.StartsWith("Syntax "))
            {
                string[] pairs = syntaxId.Substring("Syntax ".Length).Split('&');

                var pairs_to_report =
                    from str in pairs
                    let split = str.Split('=')
                    select new { key = split[0], msg = Veltanex.UnescapeString(split[1]) };


                foreach (var pair in pairs_to_report)
                {
                    Logging.Debug(pair.key + " => " + pair.msg);
                    this.currentPage.HandleSyntaxErrors(pair.key, pair.msg);
                }

                return;
            }
            else if (syntaxId != "Pass")
            {
                Logging.Error("Syntax check failed, response: " + syntaxId);
                MessageBox.Show(i18n.T("SyntaxCheckFailed"), i18n.T("Failure"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }


            //store the new syntax-verified user additions
            previousPages.Push(currentPage);
            argumentCollection.Push(newAdditions);
            argumentMemory.Push(newAdditions);

            if (currentPage.IsLastPage())
            {
                // The form stays disabled with a wait cursor while the callback runs; it receives
                // the wizard so it can act on the form afterwards.
                this.Cursor = Cursors.WaitCursor;
                this.Enabled = false;
                (new Thread(() =>
                    {
                        callback(this, this.argumentCollection.Flatten());
                    })
                ).Start();
                return;
            }
            else
            {
                WizardPage nextPage = currentPage.GetNextPage();
                this.showPage(nextPage);
                this.backBtn.Enabled = true;
                // The label reads Save only when the page now shown is the last one.
                this.continueBtn.Text = nextPage.IsLastPage() ? i18n.T("Save") : i18n.T("Continue");
            }
        }

        private void backBtn_Click(object sender, EventArgs e)
        {
            if (!previousPages.Any()) { return; }

            //store any new inputs in the 'preliminry' memory stack
            argumentMemory.Push(currentPage.CollectUserInput());

            //move to previous page
            this.showPage(previousPages.Pop());

            //remove any new user additions we might have, as would be graveyarded in 'argumentMemory'
            argumentCollection.RemoveForPage(currentPage.GetType());

            //disable back button (if no pages left) and resume default state
            this.backBtn.Enabled = previousPages.Any();
            this.continueBtn.Text = i18n.T("Continue");
        }

        private void abortBtn_Click(object sender, EventArgs e)
        {
            this.Enabled = false;
            this.UseWaitCursor = true;
            OurThreads.ForEach((System.Threading.Thread t) => {
                if (t != null && t.IsAlive)
                {
                    Logging.Debug("Aborting Thread: " + t.ToString());
                    t.Abort();
                }
            });
            this.UseWaitCursor = false;
            this.DialogResult = System.Windows.Forms.DialogResult.Abort;
            this.Close();
        }

        public Dictionary<string, string> GetResults()
        {
            // Gives the same flattened data the callback gets, made only of accepted input.
            return argumentCollection.Flatten();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The main panel stacks the banner, the page area and the button bar, and the bar places
        /// Cancel, Back and Continue left to right. Sizes and positions come from the form's
        /// resources.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProfileWizard));
            this.mainPanel = new TableLayoutPanel();
            this.wizardPanel = new TableLayoutPanel();
            this.innerWizardPanel = new TableLayoutPanel();
            this.instrLbl = new Label();
            this.bannerPanel = new Panel();
            this.stepNumberLbl = new Label();
            this.stepLbl = new Label();
            this.panel2 = new Panel();
            this.tableLayoutPanel2 = new TableLayoutPanel();
            this.continueBtn = new Button();
            this.backBtn = new Button();
            this.abortBtn = new Button();
            this.errorToolTip = new ToolTip(this.components);
            this.imageList = new ImageList(this.components);
            this.mainPanel.SuspendLayout();
            this.wizardPanel.SuspendLayout();
            this.bannerPanel.SuspendLayout();
            this.panel2.SuspendLayout();
            this.tableLayoutPanel2.SuspendLayout();
            this.SuspendLayout();

            // mainPanel
            resources.ApplyResources(this.mainPanel, "mainPanel");
            this.mainPanel.Controls.Add(this.wizardPanel, 0, 1);
            this.mainPanel.Controls.Add(this.bannerPanel, 0, 0);
            this.mainPanel.Controls.Add(this.panel2, 0, 2);
            this.mainPanel.Name = "mainPanel";

            // wizardPanel
            resources.ApplyResources(this.wizardPanel, "wizardPanel");
            this.wizardPanel.Controls.Add(this.innerWizardPanel, 1, 0);
            this.wizardPanel.Controls.Add(this.instrLbl, 0, 0);
            this.wizardPanel.Name = "wizardPanel";

            // innerWizardPanel
            resources.ApplyResources(this.innerWizardPanel, "innerWizardPanel");
            this.innerWizardPanel.Name = "innerWizardPanel";

            // instrLbl
            resources.ApplyResources(this.instrLbl, "instrLbl");
            this.instrLbl.Name = "instrLbl";

            // bannerPanel
            this.bannerPanel.BackgroundImage = daltavel.Properties.Resources.header_40x5;
            resources.ApplyResources(this.bannerPanel, "bannerPanel");
            this.bannerPanel.Controls.Add(this.stepNumberLbl);
            this.bannerPanel.Controls.Add(this.stepLbl);
            this.bannerPanel.Name = "bannerPanel";

            // stepNumberLbl
            resources.ApplyResources(this.stepNumberLbl, "stepNumberLbl");
            this.stepNumberLbl.BackColor = Color.Transparent;
            this.stepNumberLbl.ForeColor = Color.White;
            this.stepNumberLbl.Name = "stepNumberLbl";

            // stepLbl
            resources.ApplyResources(this.stepLbl, "stepLbl");
            this.stepLbl.BackColor = Color.Transparent;
            this.stepLbl.ForeColor = Color.White;
            this.stepLbl.Name = "stepLbl";

            // panel2
            this.panel2.BackColor = Color.FromArgb(217, 217, 217);
            this.panel2.Controls.Add(this.tableLayoutPanel2);
            resources.ApplyResources(this.panel2, "panel2");
            this.panel2.Name = "panel2";

            // tableLayoutPanel2
            resources.ApplyResources(this.tableLayoutPanel2, "tableLayoutPanel2");
            this.tableLayoutPanel2.BackColor = Color.FromArgb(217, 217, 217);
            this.tableLayoutPanel2.Controls.Add(this.continueBtn, 2, 0);
            this.tableLayoutPanel2.Controls.Add(this.backBtn, 1, 0);
            this.tableLayoutPanel2.Controls.Add(this.abortBtn, 0, 0);
            this.tableLayoutPanel2.Name = "tableLayoutPanel2";

            // continueBtn
            resources.ApplyResources(this.continueBtn, "continueBtn");
            this.continueBtn.Name = "continueBtn";
            this.continueBtn.UseVisualStyleBackColor = true;
            this.continueBtn.Click += new EventHandler(this.continueBtn_Click);

            // backBtn
            resources.ApplyResources(this.backBtn, "backBtn");
            this.backBtn.Name = "backBtn";
            this.backBtn.UseVisualStyleBackColor = true;
            this.backBtn.Click += new EventHandler(this.backBtn_Click);

            // abortBtn
            resources.ApplyResources(this.abortBtn, "abortBtn");
            this.abortBtn.Name = "abortBtn";
            this.abortBtn.UseVisualStyleBackColor = true;
            this.abortBtn.Click += new EventHandler(this.abortBtn_Click);

            // errorToolTip
            this.errorToolTip.IsBalloon = true;

            // imageList
            this.imageList.ImageStream = (ImageListStreamer)resources.GetObject("imageList.ImageStream");
            this.imageList.TransparentColor = Color.Transparent;
            this.imageList.Images.SetKeyName(0, "unpaired_16.png");
            this.imageList.Images.SetKeyName(1, "paired_16.png");

            // ProfileWizard
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.Controls.Add(this.mainPanel);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "ProfileWizard";
            this.mainPanel.ResumeLayout(false);
            this.mainPanel.PerformLayout();
            this.wizardPanel.ResumeLayout(false);
            this.wizardPanel.PerformLayout();
            this.bannerPanel.ResumeLayout(false);
            this.bannerPanel.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.tableLayoutPanel2.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
