/*
 * Binds a page's form controls to named connection arguments, checks them and moves their values
 * in and out. Subclasses build their controls in ShowControls and register ArgAssoc records (an
 * extractor and an importer closure per argument name) and Validators along the way.
 * ValidateUserInput marks failing enabled controls, CollectUserInput turns the associations into a
 * ConnectionArgs tagged with the page's type, and SetValues refills controls from an
 * ArgumentCollection. CreateNextPage hands the step number, editing flag and wizard form down the
 * chain. wizardForm must be set before tool tips are touched or ConnTypePage renders, and Clear
 * must run before re-rendering so stale associations do not pile up.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;

namespace daltavel
{
    public abstract class WizardPage
    {
        // Renders the user input controls
        // @panel: panel where the user input controls should be rendered
        public abstract void ShowControls(TableLayoutPanel panel);

        // Returns an instance of the wizard page subclass according to the 
        // user's input.
        public abstract WizardPage GetNextPage();

        // Returns descriptions describing the step.
        // @string1: title
        // @string2: tooltip text for error tooltip
        // @string3: body text
        public abstract Tuple<string, string, string> GetStepDescr();

        /// <summary>
        /// Starts at 1 and is raised only by CreateNextPage, so the third page in a chain reads 3.
        /// </summary>
        public int stepNumber { get; protected set; }

        // Assoications between page controls and the wizard page state
        List<ArgAssoc> keyAssocs = new List<ArgAssoc>();

        // Controls and their respective methods to check for validity
        Dictionary<Control, Validator> validators = new Dictionary<Control, Validator>();

        /// <summary>
        /// Null until SetWizardForm runs or CreateNextPage copies it from the previous page.
        /// </summary>
        protected ProfileWizard wizardForm;

        protected bool isEditing;

        public WizardPage()
        {
            stepNumber = 1;
        }

        protected void AddAssoc(string value, string argName)
        {
            // The control is null, so the disabled check in CollectUserInput never skips it, and
            // the importer ignores stored values: the fixed value is always written.
            keyAssocs.Add(new ArgAssoc(null, argName, () => value, val => {}, false));
        }

        protected void AddAssoc(TextBoxBase ctrl, string argName, bool emptyWhenDisabled = false)
        {
            keyAssocs.Add(new ArgAssoc(ctrl, argName, () => ctrl.Text, val => { ctrl.Text = val; }, emptyWhenDisabled));
        }

        protected void AddAssoc(Label lbl, string argName)
        {
            // Output only: the extractor returns null, so CollectUserInput never writes this key,
            // but SetValues still shows the stored value in the label.
            keyAssocs.Add(new ArgAssoc(lbl, argName, () => null, val => { lbl.Text = val; }, false));
        }

        protected void AddAssoc(RadioButton btn, string argName, string checkedVal)
        {
            // Several buttons may share one argName; only the checked one yields a value. On
            // import each button compares itself, so importing "usb" on ConnTypePage checks the
            // third button and unchecks the rest.
            keyAssocs.Add(new ArgAssoc(btn, argName,
                () => btn.Checked ? checkedVal : null,
                val => { btn.Checked = checkedVal == val; }, false));
        }

        protected void AddAssoc(CheckBox box, string argName, string checkedVal, string uncheckedVal)
        {
            // Always yields one of the two values; on import, any value other than checkedVal,
            // including an unknown one, unchecks the box.
            keyAssocs.Add(new ArgAssoc(box, argName,
                () => box.Checked ? checkedVal : uncheckedVal,
                val => { box.Checked = checkedVal == val; }, false));
        }

        protected void AddAssoc(ListView list, string argName)
        {
            // Yields the Name of the first selected item, or null when nothing is selected; the
            // importer does nothing, so restoring never reselects an item.
            keyAssocs.Add(new ArgAssoc(list, argName,
                () => list.SelectedItems.Count > 0 ? list.SelectedItems[0].Name : null,
                val => {}, false));
        }

        protected void AddAssoc(ComboBox box, string argName, string[] values)
        {
            // values must line up with the combo box items by index. FindIndex gives -1 for an
            // unknown value, which leaves the box with no selection.
            keyAssocs.Add(new ArgAssoc(box, argName,
                () => values[box.SelectedIndex],
                val => { box.SelectedIndex = Array.FindIndex(values, s => s == val); }, false));
        }

        protected void AddAssoc<TCtrl>(TCtrl ctrl, string argName,
                Func<TCtrl, string> extractor,
                Action<TCtrl, string> importer) where TCtrl : Control
        {
            // For controls without a dedicated overload; an extractor returning null leaves the
            // key unwritten.
            keyAssocs.Add(new ArgAssoc(ctrl, argName, () => extractor(ctrl), val => importer(ctrl, val), false));
        }

        protected void AddToPanel(TableLayoutPanel panel, Control ctrl, int column = 0, int row = 0)
        {
            ctrl.AutoSize = true;
            panel.Controls.Add(ctrl);
            panel.SetCellPosition(ctrl, new TableLayoutPanelCellPosition(column, row));
        }

        protected void AddValidator(Control ctrl, Func<Control, bool> valid, string errorMessage)
        {
            // One validator per control: adding another for the same control replaces the earlier
            // one.
            validators[ctrl] = new Validator(valid, errorMessage);
        }

        protected void AddMandatoryValidator(Control ctrl)
        {
            // Fails only when Text is exactly empty; whitespace passes.
            validators[ctrl] = new Validator(c => c.Text != "", i18n.T("mandatory"));
        }

        protected TWizard CreateNextPage<TWizard>() where TWizard : WizardPage, new()
        {
            TWizard nextPage = new TWizard();

            // Page 1 creates page 2, page 2 creates page 3, and so on.
            nextPage.stepNumber = stepNumber + 1;
            nextPage.isEditing = isEditing;
            nextPage.wizardForm = wizardForm;

            return nextPage;
        }

        public virtual bool IsLastPage()
        {
            return false;
        }

        // Clear all associations and validators, used before rendering a new user input field
        public void Clear()
        {
            // Replaced rather than appended to, so controls from a previous rendering no longer
            // take part in validation or collection.
            keyAssocs = new List<ArgAssoc>();
            validators = new Dictionary<Control, Validator>();
        }

        public void SetEditing()
        {
            isEditing = true;
        }

        // Calls all validation functions for the displayed page which are currently active
        // On failure triggers visual feedback
        public bool ValidateUserInput()
        {
            // The query is deferred, so it runs again in Any below, calling validators a second
            // time. Disabled controls are never checked.
            var invalidEntries = validators
                .Where(kvp => kvp.Key.Enabled && !kvp.Value.func(kvp.Key));

            foreach (var kvp in invalidEntries)
            {
                HandleSyntaxError(kvp.Key, kvp.Value.errorMsg);
            }

            return !invalidEntries.Any();
        }

        // If all validation functions returned true we call this to extract the user input and 
        // set the configuration variables of the profile
        public ConnectionArgs CollectUserInput()
        {
            // Tagging with the runtime page type lets ArgumentCollection.Push drop this page's
            // earlier entry before adding the new one.
            ConnectionArgs args = new ConnectionArgs(GetType());

            foreach (ArgAssoc assoc in keyAssocs)
            {
                if (assoc.control != null && !assoc.control.Enabled)
                {
                    // The control is disabled and therefore no parameter values should be passed.
                    // However, there might be default values in conn_args.ini which we need to ignore.
                    // We therefore store the empty string as value.
                    if (assoc.emptyWhenDisabled)
                    {
                        args[assoc.argName] = "";
                    }

                    continue;
                }

                // A null result writes no key, so ArgumentCollection lookups fall back to the
                // latest earlier page holding that key.
                var value = assoc.extractor();
                if (value != null)
                {
                    args[assoc.argName] = value;
                }
            }

            return args;
        }

        public void SetValues(ArgumentCollection values)
        {
            foreach (ArgAssoc assoc in keyAssocs)
            {
                // The check is required: the indexer uses Last with a predicate, which throws when
                // no page holds the key. The value comes from the most recently pushed page that
                // has it.
                if (values.HasArgument(assoc.argName))
                {
                    assoc.importer(values[assoc.argName]);
                }
            }
        }

        public void SetWizardForm(ProfileWizard form)
        {
            this.wizardForm = form;
        }

        void SetToolTip(Control ctrl, string tip)
        {
            wizardForm.errorToolTip.SetToolTip(ctrl, tip);
        }

        public void ResetSyntaxErrors()
        {
            foreach (ArgAssoc assoc in keyAssocs)
            {
                var ctrl = assoc.control;
                if (ctrl != null)
                {
                    // Only controls that have an association are reset; controls known only
                    // through a validator keep their colour.
                    ctrl.BackColor = System.Drawing.Color.White;
                    SetToolTip(ctrl, "");
                }
            }
        }

        public void HandleSyntaxError(Control ctrl, string error)
        {
            ctrl.BackColor = System.Drawing.Color.Coral;
            SetToolTip(ctrl, error);
        }

        public void HandleSyntaxErrors(string connArg, string error)
        {
            // Matches by prefix, so an argument named "ip" also marks associations named
            // "ip_mask".
            var assocs = keyAssocs
                .Where(assoc => assoc.argName.StartsWith(connArg)).Select(assoc => assoc.control)
                .Where(ctrl => ctrl != null);

            foreach (var ctrl in assocs)
            {
                HandleSyntaxError(ctrl, error);
            }
        }

        struct Validator
        {
            public Func<Control, bool> func { get; private set; }
            public string errorMsg { get; private set; }

            public Validator(Func<Control, bool> f, string m)
                : this()
            {
                func = f;
                errorMsg = m;
            }
        }

        /// <summary>
        /// control is null for fixed-value associations, and every method that reads it checks for
        /// that.
        /// </summary>
        struct ArgAssoc
        {
            public Control control { get; private set; }
            public string argName { get; private set; }
            public Func<string> extractor { get; private set; }
            public Action<string> importer { get; private set; }
            public bool emptyWhenDisabled { get; private set; }

            public ArgAssoc(Control ctrl, string name, Func<string> extr, Action<string> impo, bool empty = false)
                : this()
            {
                control = ctrl;
                argName = name;
                extractor = extr;
                importer = impo;
                emptyWhenDisabled = empty;
            }
        }
    }

    /// <summary>
    /// First step: the user picks a connection type, which chooses the class of the next page and
    /// the total page count.
    /// </summary>
    class ConnTypePage : WizardPage
    {
        // Radio Buttons displaying all the connection types
        RadioButton[] radioBtns = new RadioButton[types.Length];

        /// <summary>
        /// Static, so it is initialised before any instance exists and the instance field above can
        /// size its array from it.
        /// </summary>
        static string[] types = { "lan", "wifi", "usb", "pppoe", "bluetooth" };

        public override Tuple<string, string, string> GetStepDescr()
        {
            return Tuple.Create("steps.1_gen", "steps.1_gen", "contype_select");
        }

        public override void ShowControls(TableLayoutPanel panel)
        {
            // One row per connection type, each holding a hint label and its radio button.
            panel.RowCount = types.Length;

            for (int i = 0; i < types.Length; i++)
            {
                var btn = new RadioButton();
                btn.Text = i18n.T(types[i]);
                // The Tag keeps the untranslated type name, which GetNextPage switches on; Text is
                // translated and cannot be used for this.
                btn.Tag = types[i];
                btn.Checked = false;
                radioBtns[i] = btn;

                var descr = new Label();
                descr.Text = i18n.T(types[i] + "_hint");

                AddToPanel(panel, descr, 0, i);
                AddToPanel(panel, btn, 0, i);

                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                // All five buttons share "internet_type", so the collected value is the Tag name
                // of the checked button.
                AddAssoc(btn, "internet_type", types[i]);
            }

            // select lan by default
            radioBtns[0].Checked = true;

            // Registered on the panel, which is enabled, so it always runs and passes as soon as
            // any button is checked.
            AddValidator(panel, ctrl => radioBtns.Any(btn => btn.Checked), i18n.T("mandatory"));

            // No total is known until a type is picked; GetNextPage sets it.
            wizardForm.SetTotalPageCount(0);
        }

        public override WizardPage GetNextPage()
        {
            // Reads the checked button's Tag, one of the five names in types.
            var checkedButton = (string)radioBtns.FirstOrDefault(btn => btn.Checked).Tag;

            switch (checkedButton)
            {
                case "lan":
                    // LAN, USB and PPPoE paths total three pages.
                    wizardForm.SetTotalPageCount(3);
                    return CreateNextPage<LANStep2Page>();
                case "wifi":
                    // The wireless and Bluetooth paths have one more step than the other three.
                    wizardForm.SetTotalPageCount(4);
                    return CreateNextPage<WLANStep2Page>();
                case "usb":
                    wizardForm.SetTotalPageCount(3);
                    return CreateNextPage<USBStep2Page>();
                case "pppoe":
                    wizardForm.SetTotalPageCount(3);
                    return CreateNextPage<PPPOEStep2Page>();
                case "bluetooth":
                    wizardForm.SetTotalPageCount(4);
                    return CreateNextPage<BTStep2Page>();
                default:
                    break;
            }

            // Reached only if a button's tag is not one of the five types.
            throw new InvalidOperationException();
        }
    }
}
