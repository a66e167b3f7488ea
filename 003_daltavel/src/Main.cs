/*
 * Runs a tray-resident window that shows and controls a service reached through
 * VeltanexServicePoller, covering login, the internet and VPN connections, notifications, running
 * jobs, connection profiles and an event protocol. The poller raises events that may arrive off
 * the UI thread, and InvokeIfRequired moves each one onto it. stateUpdated is the central path: it
 * derives a GuiState, an Issues record and internet and VPN ConnectionStates through the
 * *TransitionTo and Set*Error methods. Those methods raise change flags, so the Visualize* methods
 * redraw only what changed and the Update* methods then refresh lists, tooltips, notifications,
 * jobs and profiles. Closing the window only hides it, unless fullclose is set by a session end or
 * the quit command. VPN start and stop scripts run on one background thread at a time, and every
 * user-visible event is also added to the protocol grid through addProtocol.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Configuration;
using System.Xml;
using Microsoft.Win32;

using veltanex;

namespace daltavel {

    public partial class Main : Form {

        // HWND
        static readonly IntPtr HWND_BROADCAST = (IntPtr)0xffff;

        // MSG message id for showme
        static readonly uint WM_SHOWME = RegisterWindowMessage("WM_SHOWME");

        // message id for query end session
        static int WM_QUERYENDSESSION = 0x11;

        // message id for syscommand
        static int WM_SYSCOMMAND = 0x112;

        // message id for move request
        static int SC_MOVE = 0xF010;

        // create message id
        [DllImport("user32", SetLastError=true)]
        static extern uint RegisterWindowMessage(string message);

        // broadcast a message to all processes
        [DllImport("user32", SetLastError=true)]
        static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

        /// <summary>
        /// Used by the constructor to send WM_SHOWME to HWND_BROADCAST. Unlike PostMessage it waits
        /// for the receivers, and the constructor compares its result with 1 to decide whether to
        /// exit.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Execute own handler on Windows Shutdown or Logoff
        /// </summary>
        protected override void WndProc (ref Message m) {
            // Exceptions raised while inspecting the message are logged and swallowed, so the
            // message still reaches base.WndProc below rather than escaping the window procedure.
            try {
                // Setting fullclose here makes Main_FormClosing let the close go through during a
                // Windows shutdown or logoff instead of cancelling it and hiding the window. The
                // message itself still goes on to the base handler.
                if (m.Msg == WM_QUERYENDSESSION)
                    fullclose = true;
                else if (m.Msg == WM_SHOWME) {
                    // WM_SHOWME is a registered message, and RegisterWindowMessage hands every
                    // process the same id for the same string. A second instance that broadcasts
                    // it makes this window come to the front.
                    MakeVisible();
                } else if (m.Msg == WM_SYSCOMMAND) {
                    // The low four bits of a WM_SYSCOMMAND wParam are used by the system, so they
                    // are masked off before the command is compared with SC_MOVE.
                    int command = m.WParam.ToInt32() & 0xfff0;
                    // Returning before base.WndProc drops the move command, so the window cannot
                    // be dragged while Veltanex.IsCpContext() is true. Every other system command
                    // is passed on.
                    if (command == SC_MOVE && Veltanex.IsCpContext()) {
                        // it does not make sense to move if we are in the logon screen
                        return;
                    }
                }
            } catch(Exception ex) {
                Logging.Error("Exception in WndProc", ex);
            }
            // Every message except the dropped move request ends up here, including
            // WM_QUERYENDSESSION and WM_SHOWME after they have been handled above.
            base.WndProc(ref m); // pass to base wndproc
        }


        #region Variables

        /// <summary>
        /// Loaded once in the constructor. Its Gui* flags are read again on nearly every update and
        /// click, so a change to the configuration object is seen at once.
        /// </summary>
        VeltanexConfig config;
        /// <summary>
        /// Source of all service state. Its events are subscribed in the constructor before Start,
        /// and its methods start and stop connections, run authentication and change profiles.
        /// </summary>
        VeltanexServicePoller poller;
        /// <summary>
        /// Last ServiceState reported by the poller. It is read by loginToolStripMenuItem_Click to
        /// choose between login and logout, and by VPNControlsAvailable for the machineAuth flag.
        /// </summary>
        ServiceState serviceState;

        /// <summary>
        /// While false, closing the window only hides it. It is set by WM_QUERYENDSESSION and by
        /// the confirmed quit in closeToolStripMenuItem_Click.
        /// </summary>
        bool fullclose;
        /// <summary>
        /// Limits the message about missing profile operations to the first time the profiles tab
        /// is opened in this run.
        /// </summary>
        bool versionNotificationShown;
        /// <summary>
        /// True while the quit confirmation is open, so a second quit request through the menu or
        /// Ctrl+Shift+X returns at once.
        /// </summary>
        bool exitVisible;

        /// <summary>
        /// Non-null exactly while ShowAuthenticateForm has its login dialog open. EnableThis, the
        /// NO_SERVICE state, errorOccured and the quit path close it from outside, and
        /// ShowAuthenticateForm itself disposes it and clears the field.
        /// </summary>
        AskLogin authForm;
        /// <summary>
        /// Non-null while ShowWisprForm's dialog is open, which makes a further call to
        /// ShowWisprForm return without opening a second dialog.
        /// </summary>
        AskLogin wisprForm;
        /// <summary>
        /// Non-null while the rekeying dialog is open. ShowRekeyingForm returns early when it is
        /// set, so the dialog that stateUpdated requests on every poll is never stacked.
        /// </summary>
        AskPIN pinForm;
        About aboutForm;

        /// <summary>
        /// Last CardState that reached the ready branch of stateUpdated. It is null before that,
        /// and the profile handlers, tabControl_SelectedIndexChanged and the CONNECTING case of
        /// VisualizeInternetState read it.
        /// </summary>
        CardState latestState;
        /// <summary>
        /// Item count seen at the previous UpdateNotifications call. The tab caption and the delete
        /// button are only rewritten when the count differs from it.
        /// </summary>
        int notificationCount;

        /// <summary>
        /// Moment from which the VPN timeout is measured. It stays null while the VPN is not
        /// connected or the timeout is switched off, and it is restarted after each timeout dialog.
        /// </summary>
        DateTime? vpnStartTime;
        /// <summary>
        /// MessageBoxEx.Show runs a modal loop, so queued poller updates re-enter stateUpdated
        /// while the timeout dialog is open; this flag keeps them from opening a second one.
        /// </summary>
        bool vpnTimeoutDialogOpen;

        /// <summary>
        /// Job currently shown in the status tab. UpdateJobs compares its ID with the running job
        /// to decide whether to build a new panel.
        /// </summary>
        CardJob _runningCardJob;
        /// <summary>
        /// Panel that takes the cell (0,1) of tableLayoutPanel4 while a job runs, in place of the
        /// hidden connection controls in tableLayoutPanel6.
        /// </summary>
        DoubleBufferedLayoutPanel _runningJobPanel;

        /// <summary>
        /// Controls whether entering AUTH_REQUIRED opens the login dialog by itself. It is cleared
        /// when the user aborts or cancels the login and when the quit dialog opens, and reloaded
        /// from the configuration in the unreachable, not-found and no-service states.
        /// </summary>
        bool askForLogin = true;

        /// <summary>
        /// Controls whether WISPR_NEEDED opens the WISPr dialog. It is cleared after each dialog
        /// and reloaded from config.GuiAskForWispr whenever the internet state is shown as
        /// DISCONNECTED, so one prompt is shown per connection attempt.
        /// </summary>
        bool askForWispr = true;

        // contains error messages which should be shown in the tooltip on mouse over
        List<string> configurationErrors = new List<string>();

        //internet/vpn-state handling
        Dictionary<string, ConnectionState> ConnectionStateMap =
            new Dictionary<string, ConnectionState> {
                {"",              ConnectionState.DISCONNECTED},
                {"connecting",    ConnectionState.CONNECTING},
                {"connected",     ConnectionState.CONNECTED},
                {"disconnecting", ConnectionState.DISCONNECTING}
        };
        //volatile, do not cache, could be written from different threads
        volatile ConnectionState internetState = ConnectionState.DISABLED;
        /// <summary>
        /// Written by stateUpdated on the UI thread and by setVPNState from the poller's event. The
        /// Has*, Is* and *ControlsAvailable helpers below only read it.
        /// </summary>
        volatile ConnectionState vpnState = ConnectionState.DISABLED;
        /// <summary>
        /// Starts true so that the first poller update draws the main state even when the state it
        /// computes equals the default NO_SERVICE.
        /// </summary>
        volatile bool stateChanged = true; // main state
        /// <summary>
        /// Raised by InternetTransitionTo and SetInternetError and cleared at the end of
        /// stateUpdated; while true both connection visualizations and the tray icon are redrawn.
        /// </summary>
        volatile bool internetChanged = true; // internet or VPN state, errors included
        /// <summary>
        /// Raised by VPNTransitionTo and SetVPNError. It also marks the update in which the VPN
        /// first shows as CONNECTED, which is when the timeout clock starts.
        /// </summary>
        volatile bool vpnChanged = true; // internet or VPN state, errors included

        // bindings
        SortableBindingList<ProtocolEntry> protocolSource = new SortableBindingList<ProtocolEntry>();
        /// <summary>
        /// Sits between profileList and profileView. UpdateInternetProfiles adds and removes rows
        /// through this source, so the grid is told about each change.
        /// </summary>
        BindingSource profileSource = new BindingSource();
        /// <summary>
        /// Rows of the profile grid. The grid event handlers index it with the grid's row index, so
        /// its order must match the rows shown.
        /// </summary>
        SortableBindingList<profileEntry> profileList = new SortableBindingList<profileEntry>();

        /// <summary>
        /// Finished jobs already written to the protocol and acknowledged, matched by ID. Entries
        /// are never removed, so each finished job is reported once per run.
        /// </summary>
        List<CardJob> _ackedJobs = new List<CardJob>();

        #endregion

        /// <summary>
        /// Sets up the window and then starts polling. The order is: the single-instance check,
        /// repair of the user settings, the layout, the theme and texts, the initial visibility,
        /// and finally the poller subscriptions and Start, so that no poller event arrives before
        /// the controls exist.
        /// </summary>
        public Main(bool testenv, bool starthidden) {
            //test for already existing GUI instances and bail out if there are any
            if (Veltanex.OpenUIMutex("GUI") && SendMessage(HWND_BROADCAST, WM_SHOWME, IntPtr.Zero, IntPtr.Zero) == (IntPtr)1) {
                // The process exits before any control is created when Veltanex.OpenUIMutex("GUI")
                // returns true and the broadcast WM_SHOWME returns 1. According to the comment
                // above, this is the case where another instance exists and has just been asked to
                // show itself.
                Environment.Exit(0);
            }


            // A corrupt user.config makes the settings throw ConfigurationErrorsException on first
            // use. The block forces that first use here, where the file can still be deleted and
            // rebuilt.
            try {
                Logging.Debug("checking user.config...");
                // Opening the configuration at the per-user roaming-and-local level parses
                // user.config and raises ConfigurationErrorsException if it is malformed.
                ConfigurationManager.OpenExeConfiguration(
                    ConfigurationUserLevel.PerUserRoamingAndLocal
                );
                // ApplicationSettingsBase.Upgrade copies values from an earlier application
                // version's user settings when such a file exists.
                Settings.Default.Upgrade();
                // Reading each property loads the stored value, which throws if it cannot be
                // parsed. Writing it back marks it for Save, so both references end up in the
                // saved file even when they still hold their defaults.
                Settings.Default.lastInternetRef = Settings.Default.lastInternetRef;
                Settings.Default.lastVpnRef      = Settings.Default.lastVpnRef;
                Settings.Default.Save();
                Logging.Debug("user.config OK");
            } catch (ConfigurationErrorsException ex) {
                Logging.Error("Recreating user.config", ex);

                // The corrupt file's path is taken from the inner ConfigurationErrorsException
                // first, then from the SourceUri of an inner XmlException, and last from the outer
                // exception's Filename.
                string filename = string.Empty;
                if (ex.InnerException is ConfigurationErrorsException) {
                    filename = (ex.InnerException as ConfigurationErrorsException).Filename;
                } else if (ex.InnerException is XmlException) {
                    filename = (ex.InnerException as XmlException).SourceUri;
                }
                if (string.IsNullOrEmpty(filename)) {
                    filename = ex.Filename;
                }

                // With no path found nothing is deleted, and start-up goes on with whatever values
                // Settings.Default could load.
                if (!string.IsNullOrEmpty(filename)) {
                    Logging.Error("Removing corrupted Config: " + filename);
                    // Deleting the file and then calling Reload drops the cached values, so Save
                    // writes a fresh file from the defaults. VeltanexConfig is then reloaded as
                    // well.
                    File.Delete(filename);
                    Settings.Default.Reload();
                    Settings.Default.Save();
                    VeltanexConfig.ReloadConfig("");
                }
            }


            // SystemEvents.PowerModeChanged is a static event raised off the UI thread, so its
            // handler marshals every change through InvokeIfRequired.
            SystemEvents.PowerModeChanged += SystemEventsOnPowerModeChanged;

            scriptThread = null;

            // The designer code binds protocolBinding to protocolSource, which already exists
            // because field initializers run before the constructor body.
            InitializeComponent();

            // Turns on double buffering and full user painting for the form, to go with the
            // DoubleBuffered flag that the designer sets.
            this.SetStyle(ControlStyles.UserPaint |
                          ControlStyles.AllPaintingInWmPaint |
                          ControlStyles.DoubleBuffer,
                          true);

            this.protocolBinding.DataSource = protocolSource;
            Logging.Debug("Starting up");

            if (testenv) {
                Logging.Debug("Using Testenvironment");
            }

            Theme.AdjustFont(this);

            // Sets the flag in this process's environment as the text True or False. Processes
            // started afterwards, such as the cmd.exe scripts in RunScript, inherit it.
            Environment.SetEnvironmentVariable("TEST", testenv.ToString());
            // The theme needs the configuration, and its images then replace the banner and logos
            // that InitializeComponent loaded.
            config = VeltanexConfig.GetConfig("");
            Theme.Init(config);
            this.tableBackground.BackgroundImage = Theme.UsedTheme.picBackground;
            picLeft.Image                        = Theme.UsedTheme.picLeft;
            picRight.Image                       = Theme.UsedTheme.picRight;

            // Upgrade user config
            Settings.Default.Upgrade();
            Settings.Default.Save();

            // The configured defaults seed the automatic login and WISPr prompts. Later events
            // change these copies, not the configuration.
            askForLogin = config.GuiAskForLogin;
            askForWispr = config.GuiAskForWispr;
            // The caption is built from the translated application name and the short version,
            // with suffixes added below for the test environment and Veltanex.IsCpContext().
            this.Text   = i18n.T("AppName") + " - " + Version.AsShortString();

            if (testenv) {
                this.Text += " (Test-Env)";
            }

            // display, that we are in Credential Provider Mode
            if (Veltanex.IsCpContext()) {
                this.Text += " Credential Provider";
            }

            loginToolStripMenuItem.Text             = i18n.T("Login");
            statusTab.Text                          = i18n.T("Status");
            statusToolStripMenuItem.Text            = i18n.T("Status");
            notificationsTab.Text                   = i18n.T("Notifications");
            notificationsToolStripMenuItem.Text     = i18n.T("Notifications");
            aboutToolStripMenuItem.Text             = i18n.T("About");
            closeToolStripMenuItem.Text             = i18n.T("Close");
            changePINToolStripMenuItem.Text         = i18n.T("ChangePin");
            msgColumn.Text                          = i18n.T("Message");
            MessageColumn.HeaderText                = i18n.T("Message");
            DateColumn.HeaderText                   = i18n.T("Date");
            delMsgButton.Text                       = i18n.T("DeleteMessage");
            protocolTab.Text                        = i18n.T("Protocol");
            protocolToolStripMenuItem.Text          = i18n.T("Protocol");
            profilesTab.Text                        = i18n.T("Profiles");
            profilesToolStripMenuItem.Text          = i18n.T("Profiles");
            createConnBtn.Text                      = i18n.T("CreateProfile");
            typeColumn.HeaderText                   = i18n.T("Type");

            // These controls get context help through the HelpProvider that the designer attached
            // to the form.
            var helpItems = new List<Control> {hardwarePicture, configurationPicture, internetPicture, vpnPicture,
                                               internetBox, internetBtn, vpnBox, vpnBtn, protocolView,
                                               notificationList, delMsgButton, profileView, createConnBtn};
            i18n.setHelp(helpProvider, helpItems);

            // initialize notifications
            viewColumn.ImageIndex = 1; // set default image to eyeclosed_grey
            // The message column takes whatever width of the list the image column leaves free.
            msgColumn.Width       = notificationList.ClientSize.Width - viewColumn.Width;

            // initialize profiles
            profileSource.DataSource = profileList;
            profileView.DataSource   = profileSource;

            // Hiding the menu item is only part of the exit lock: closeToolStripMenuItem_Click and
            // Main_KeyDown also check config.GuiAllowExit before quitting.
            if (!config.GuiAllowExit) {
                Logging.Debug("Disabling exit");
                closeToolStripMenuItem.Enabled = false;
                closeToolStripMenuItem.Visible = false;
            }

            if (!config.GuiAllowLogout) {
                Logging.Debug("Disabling logout");
                loginToolStripMenuItem.Enabled = false;
                loginToolStripMenuItem.Visible = false;
            }

            // Either the starthidden argument or config.GuiStartHidden is enough to start in the
            // tray. MakeInvisible also turns off the taskbar entry.
            if (starthidden || config.GuiStartHidden) {
                Logging.Debug("Starting hidden");
                MakeInvisible();
            } else {
                Logging.Debug("Starting visible");
                MakeVisible();
            }

            // The first protocol entry is written before the poller starts, so it comes before any
            // state entry.
            addProtocol(ProtocolSeverity.INFO, i18n.T("Started"));

            // Every handler is attached before Start, so no event raised right after Start is
            // lost.
            poller                     =  new VeltanexServicePoller();
            poller.ErrorOccured        += errorOccured;
            poller.AuthFailed          += authFailed;
            poller.MachineAuthUnconfigured    += machineAuthUnconfigured;
            poller.ForceInternetState  += setInternetState;
            poller.ForceVPNState       += setVPNState;
            poller.StateUpdated        += stateUpdated;

            Logging.Debug("Starting Poller");
            // From here on, poller events may call into this form from another thread at any time.
            poller.Start();
        }

        /// <summary>
        /// Marshals power events onto the UI thread without blocking the system event thread.
        /// </summary>
        private void SystemEventsOnPowerModeChanged(object sender, PowerModeChangedEventArgs powerModeChangedEventArgs) {
            Logging.Debug("SystemEventsOnPowerModeChanged: " + powerModeChangedEventArgs.Mode);
            switch (powerModeChangedEventArgs.Mode) {
                case PowerModes.Resume:
                    InvokeIfRequired(this, (MethodInvoker) delegate {
                        addProtocol(ProtocolSeverity.INFO, "Resuming App");
                        // Forcing RESUME makes the next poll's state differ from the current one,
                        // so whatever state follows (READY, for example) is drawn again in full
                        // after the machine wakes. In the meantime the controls stay locked.
                        TransitionTo(GuiState.RESUME);
                    },false);
                    break;
                case PowerModes.Suspend:
                    InvokeIfRequired(this, (MethodInvoker) delegate
                    {
                        addProtocol(ProtocolSeverity.INFO, "Suspending App");
                    }, false);
                    break;
           }
        }

        /// <summary>
        /// Handles each poller update on the UI thread in several stages. It derives the main state
        /// and the issues, then the connection states and errors. It redraws only what the change
        /// flags mark, checks the VPN timeout, and, when the GUI is ready, refreshes the lists,
        /// infos, notifications, jobs and profiles from cardState.
        /// </summary>
        private void stateUpdated(ServiceState serviceState, CardState cardState) {
            Logging.Debug("Poller updated GUI state");
            // Called from the poller's thread, the delegate is queued with BeginInvoke, so this
            // method returns before the update is applied. Updates run one after another in the
            // order they were queued.
            InvokeIfRequired(this, (MethodInvoker) delegate {
                this.serviceState = serviceState;

                // The first missing condition decides the state. For example, with the service
                // running, connected and reachable but not authenticated, the result is
                // AUTH_REQUIRED; only when all four flags hold is it READY.
                if (!serviceState.service) {
                    TransitionTo(GuiState.NO_SERVICE);
                } else if (!serviceState.connected) {
                    TransitionTo(GuiState.NO_VELTANEX);
                } else if (!serviceState.reachable) {
                    TransitionTo(GuiState.VELTANEX_UNREACHABLE);
                } else if (!serviceState.auth) {
                    TransitionTo(GuiState.AUTH_REQUIRED);
                } else {
                    TransitionTo(GuiState.READY);
                }

                // Issues is a struct, so this line takes a copy. The comparison and the balloons
                // in VisualizeIssues use it to fire only when an issue first appears.
                var prevIssues = currentIssues;

                currentIssues.authRequired        = TestState(GuiState.AUTH_REQUIRED);
                // authFailed is set by the authFailed handler. The &= keeps it only while
                // authentication is still missing and clears it at the first update that reports
                // auth as true.
                currentIssues.authFailed          &= !serviceState.auth;
                // A failed machine authentication is only reported once the user is authenticated,
                // so it never shows together with AUTH_REQUIRED.
                currentIssues.machineAuthFailed    = serviceState.auth && !serviceState.machineAuth;
                // A null cardState or a missing SystemState counts as no rekeying needed.
                currentIssues.rekeyingNeeded       = cardState?.SystemState != null && cardState.SystemState.Rekey;
                currentIssues.noProfileOps         = cardState?.APIVersion != null && !cardState.APIVersion.SupportsProfileOps();

                // For a struct that holds only bools, the default ValueType.Equals compares the
                // fields one by one, so any flipped flag counts as a change.
                bool issuesChanged = !currentIssues.Equals(prevIssues);

                // if we don't know what the the GUI is doing atm, then don't touch it
                if (!GuiIsReady() || (currentIssues.rekeyingNeeded && config.EnforceRekeying)) {
                    // Passing null only restores the normal status layout; it reports and
                    // acknowledges no jobs.
                    UpdateJobs(null);
                    InternetTransitionTo(ConnectionState.DISABLED, CurrentInternet(cardState));
                    VPNTransitionTo(ConnectionState.DISABLED, CurrentVPN(cardState));
                    SetInternetError(null);
                    SetVPNError(null);

                } else if (cardState != null) {
                    // handle errors

                    // look for internet-related errors
                    var cardError = cardState.Errors.FirstOrDefault(e => e.Type == "INTERNET_BABEL");
                    if (cardError == null) {
                        cardError = cardState.Errors.FirstOrDefault(e => e.Type == "INTERNET");
                    }
                    // A null message clears the error. SetInternetError raises internetChanged
                    // only when the text actually differs.
                    SetInternetError(cardError != null ? cardError.Message : null);

                    // look for VPN-related errors
                    cardError = cardState.Errors.FirstOrDefault(e => e.Type == "VPN_BABEL");
                    if (cardError == null) {
                        cardError = cardState.Errors.FirstOrDefault(e => e.Type == "VPN");
                    }
                    SetVPNError(cardError != null ? cardError.Message : null);

                    //update connection states
                    if (!internetLocked) {
                        // An auto-connecting connection counts as CONNECTING whatever its status
                        // says. Otherwise GetStatus must return one of the four keys of
                        // ConnectionStateMap, since the dictionary indexer throws
                        // KeyNotFoundException for any other text.
                        var newInternetState = cardState.ActiveInternet.IsAutoConnecting()
                                            ? ConnectionState.CONNECTING
                                            : ConnectionStateMap[cardState.ActiveInternet.GetStatus()];
                        var wisprStatus = cardState.ActiveInternet.GetWISPrStatus();
                        if (newInternetState == ConnectionState.CONNECTING &&
                            (wisprStatus == "askuser" || wisprStatus == "cancel")) {
                            // if WISPr-state is "cancel", it means sign-in cancelled because of
                            // another wwan-connection active. still we want askuser here, just
                            // to notify the user, that he has a free connection available
                            InternetTransitionTo(ConnectionState.WISPR_NEEDED, CurrentInternet(cardState));
                        } else {
                            // A missing link outranks CONNECTING, CONNECTED and the rest; only the
                            // WISPr check above comes before it.
                            if (!cardState.ActiveInternet.HasLink(cardState)) {
                                InternetTransitionTo(ConnectionState.NOLINK, CurrentInternet(cardState));
                            } else {
                                InternetTransitionTo(newInternetState, CurrentInternet(cardState));
                            }
                        }
                    } else {
                        Logging.Debug("Internet state locked, not updating");
                    }
                    if (!vpnLocked) {
                        // VPN status goes straight through ConnectionStateMap; unlike the internet
                        // side there is no auto-connect, WISPr or link handling.
                        VPNTransitionTo(ConnectionStateMap[cardState.ActiveVpn.GetStatus()], CurrentVPN(cardState));
                    } else {
                        Logging.Debug("VPN state locked, not updating");
                    }
                    // Only updates that reach this branch refresh latestState, so it keeps the
                    // last ready card state while the GUI is locked.
                    latestState = cardState;
                }

                // Captured before the flags are reset below, so the tray icon is updated for
                // changes from any of the four sources.
                var somethingChanged = issuesChanged || stateChanged || internetChanged || vpnChanged;

                if (stateChanged) {
                    VisualizeMainState();
                }
                if (issuesChanged) {
                    VisualizeIssues(prevIssues);
                }
                // Internet and VPN are redrawn together because each side's controls depend on the
                // other's state (see InternetControlsAvailable and VPNControlsAvailable).
                if (internetChanged || vpnChanged) {
                    VisualizeInternetState();
                    VisualizeVPNState();
                }
                // Example: with GuiVpnTimeout 60, a VPN first seen as connected at 10:00 makes the
                // first poll at or after 11:00 show the dialog. Any update in which the VPN is not
                // connected, or the timeout is 0, clears the clock.
                if (config.GuiVpnTimeout > 0 && vpnState == ConnectionState.CONNECTED) {
                    // The clock starts only on the update in which the VPN has just become
                    // CONNECTED, because that is when vpnChanged is still set.
                    if (vpnChanged && vpnStartTime == null) {
                        Logging.Debug("Starting Timeout Check");
                        vpnStartTime = DateTime.Now;
                    }

                    // Nullcheck, shouldn't happen
                    if (vpnStartTime == null) {
                        Logging.Debug("No Start Time, skipping check");
                        return;
                    }

                    // Measured from the connection start or from the last dialog, whichever came
                    // later.
                    var runtime = DateTime.Now - vpnStartTime.Value;
                    Logging.Debug("Runtime: " + runtime);
                    Logging.Debug("Timeout: " + TimeSpan.FromMinutes(config.GuiVpnTimeout));
                    if (runtime >= TimeSpan.FromMinutes(config.GuiVpnTimeout) && !vpnTimeoutDialogOpen) {
                        MakeVisible();
                        vpnTimeoutDialogOpen = true;
                        // The last argument is GuiVpnTimeoutDialogTime in minutes converted to
                        // milliseconds, so a value of 2 becomes 120000.
                        DialogResult answer = MessageBoxEx.Show(
                            i18n.T("VpnTimeoutDisconnect"),
                            i18n.T("VpnTimeout"),
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                            MessageBoxDefaultButton.Button1, (uint)(config.GuiVpnTimeoutDialogTime*1000*60)
                        );
                        if (answer == DialogResult.Yes) {
                            poller.StopConnection("internet");
                        }

                        // The clock restarts whatever the answer. Example: answering No at 11:00
                        // with a 60-minute timeout brings the next prompt at 12:00.
                        vpnStartTime = DateTime.Now;
                        vpnTimeoutDialogOpen = false;
                    }
                } else {
                    // The next connection is timed from its own start.
                    vpnStartTime = null;
                }
                // reset change flags
                stateChanged    = false;
                internetChanged = false;
                vpnChanged      = false;

                // The tray icon is redrawn only when a flag or the issues changed. A change in
                // signal strength alone does not redraw it.
                if (somethingChanged)
                    UpdateNotifyIcon(cardState);

                // While the GUI is not ready, LockThis runs on every update, so the controls stay
                // disabled and the combo boxes stay empty.
                if (GuiIsReady()) {
                    if (cardState != null) {
                        UpdateInternetBox(cardState);
                        UpdateInternetInfos(cardState);
                        UpdateVPNBox(cardState);
                        UpdateVPNInfos(cardState);
                        UpdateNotifications(cardState);
                        UpdateJobs(cardState);
                        UpdateInternetProfiles(cardState);
                        // The status line is only rewritten when the card reports a SystemState;
                        // otherwise it keeps its last text.
                        if (cardState.SystemState != null) {
                            // The version is written as version, the letter p and the patch level,
                            // so version 4.2 at patch level 3 appears as 4.2p3. The hostname part
                            // is left out when it is empty.
                            toolStripStatusLabel.Text = i18n.T("StatusLabel",
                                $"{cardState.SystemState.Version}p{cardState.SystemState.Patchlevel}",
                                string.IsNullOrEmpty(cardState.SystemState.Hostname) ? "" : "  Hostname: " + cardState.SystemState.Hostname,
                                cardState.SystemState.User,
                                cardState.SystemState.Load);

                            // The change-PIN menu entry is visible exactly when
                            // SystemState.AuthPin is true, and LockThis hides it again.
                            changePINToolStripMenuItem.Visible = cardState.SystemState.AuthPin;
                        }
                    }
                } else {
                    LockThis();
                }

                // Requested on every update while enforced rekeying is needed; ShowRekeyingForm
                // returns at once while its dialog is already open.
                if (currentIssues.rekeyingNeeded && config.EnforceRekeying) {
                    ShowRekeyingForm();
                }
            }, false);
        }
        #region GUI state and visualization

        /// <summary>
        /// Chooses one tray icon and tooltip by priority: VPN error, missing internet link, VPN
        /// connected, internet error, internet connected, then the issue text, and finally the
        /// service text.
        /// </summary>
        void UpdateNotifyIcon(CardState cs) {
            Icon icon = null;
            string tip = "";

            if (HasVPNError()) {
                icon = Properties.Resources.warning;
                // NotifyIcon.Text allows at most 63 characters, so every tooltip is cut to that
                // length before it is assigned.
                tip  = Truncate(i18n.T("VpnError"), 63);
            } else if (cs != null && !cs.ActiveInternet.HasLink(cs)) {
                icon = Properties.Resources.warning;
                tip  = Truncate("Internet: " + i18n.T("NoLink"), 63);
            } else if (VPNIsConnected()) {
                // Example: a SIGNAL of "60" falls into the third bucket (51 to 75) and selects the
                // 75 icon. A value that does not parse leaves signal at 0 and selects the 0 icon.
                if (cs != null && cs.ActiveInternet.Properties.ContainsKey("SIGNAL")) {
                    int signal = 0;
                    Int32.TryParse(cs.ActiveInternet.Properties["SIGNAL"], out signal);
                    if (signal == 0) {
                        icon = Properties.Resources.wlan_0_vpn;
                    } else if (signal <= 25) {
                        icon = Properties.Resources.wlan_25_vpn;
                    } else if (signal <= 50) {
                        icon = Properties.Resources.wlan_50_vpn;
                    } else if (signal <= 75) {
                        icon = Properties.Resources.wlan_75_vpn;
                    } else {
                        icon = Properties.Resources.wlan_100_vpn;
                    }
                    tip = Truncate("VPN: " + i18n.T("Connected") + "(Signal: " + signal+ "%)", 63);
                } else {
                    icon = Properties.Resources.vpn;
                    tip  = Truncate("VPN: " + i18n.T("Connected"), 63);
                }
            } else if (HasInternetError()) {
                icon = Properties.Resources.warning;
                tip  = Truncate(i18n.T("InternetError"), 63);
            } else if (InternetIsConnected()) {
                if (cs != null && cs.ActiveInternet.Properties.ContainsKey("SIGNAL")) {
                    int signal = 0;
                    Int32.TryParse(cs.ActiveInternet.Properties["SIGNAL"], out signal);
                    if (signal == 0) {
                        icon = Properties.Resources.wlan_0_internet;
                    } else if (signal <= 25) {
                        icon = Properties.Resources.wlan_25_internet;
                    } else if (signal <= 50) {
                        icon = Properties.Resources.wlan_50_internet;
                    } else if (signal <= 75) {
                        icon = Properties.Resources.wlan_75_internet;
                    } else {
                        icon = Properties.Resources.wlan_100_internet;
                    }
                    tip = Truncate("Internet: " + i18n.T("Connected") + "(Signal: " + signal + "%)", 63);
                } else {
                    icon = Properties.Resources.internet;
                    tip  = Truncate("Internet: " + i18n.T("Connected"), 63);
                }
            } else if (issueStatus != null && issueIcon != null) {
                icon = issueIcon;
                if (serviceStatus != null) {
                    // The newline counts toward the 63 characters, so a long service text can push
                    // the issue text out of the tooltip.
                    tip = Truncate(serviceStatus + "\n" + issueStatus, 63);
                } else {
                    tip = Truncate(issueStatus, 63);
                }
            } else if (serviceStatus != null && serviceIcon != null) {
                icon = serviceIcon;
                tip  = Truncate(serviceStatus, 63);
            }

            Logging.Debug(string.Format("Changing NotifyIcon: {0} -> {1}", icon, tip));

            // When no branch matched, the icon and the text keep their previous values instead of
            // being cleared.
            if (icon != null) {
                notifyIcon.Icon = icon;
            }
            if (!string.IsNullOrEmpty(tip)) {
                notifyIcon.Text = tip;
            }
        }

        /// <summary>
        /// Sets the internet picture, button and combo box from internetState. The general rules
        /// for control availability come after the switch, and an error, if any, overrides the
        /// image and tooltip at the end.
        /// </summary>
        void VisualizeInternetState() {
            Logging.Debug("Visualizing Internet state " + internetState);
            switch (internetState) {
            case ConnectionState.DISABLED:
                internetPicture.Image = Properties.Resources.web_grey_48;
                internetPicture.stopPulse();
                toolTip.SetToolTip(internetPicture, "Internet: " + i18n.T("Disconnected"));
                // In AUTH_REQUIRED the internet button serves as the login button, which
                // VisualizeMainState sets up just before this method runs, so it is left alone
                // here.
                if (!currentIssues.authRequired) {
                    internetBtn.Text    = i18n.T("Connect");
                    internetBtn.Enabled = false;
                }
                internetBox.Enabled = false;
                break;

            case ConnectionState.DISCONNECTED:
                internetPicture.Image = Properties.Resources.web_grey_48;
                internetPicture.stopPulse();
                toolTip.SetToolTip(internetPicture, "Internet: " + i18n.T("Disconnected"));
                internetBtn.Text    = i18n.T("Connect");
                internetBtn.Enabled = true;
                internetBox.Enabled = true;
                // Every return to DISCONNECTED re-arms the automatic WISPr prompt for the next
                // connection attempt.
                askForWispr         = config.GuiAskForWispr;
                break;

            case ConnectionState.CONNECTING:
                internetPicture.Image = Properties.Resources.web_grey_48;
                internetPicture.startPulse();
                internetBtn.Text = i18n.T("Cancel");
                // Relies on latestState having been set earlier in the same update; stateUpdated
                // assigns it before calling the visualizations.
                if (latestState.ActiveInternet.IsAutoConnecting()) {
                    toolTip.SetToolTip(internetPicture, "Internet: Autoconnecting ...");
                } else {
                    toolTip.SetToolTip(internetPicture, "Internet: " + i18n.T("Connecting"));
                }
                internetBtn.Enabled = true;
                internetBox.Enabled = false;
                break;

            case ConnectionState.NOLINK:
                internetPicture.Image = Properties.Resources.web_problem_48;
                toolTip.SetToolTip(internetPicture, "Internet: " + i18n.T("NoLink"));
                internetBtn.Text    = i18n.T("Disconnect");
                internetBtn.Enabled = true;
                internetBox.Enabled = false;
                break;

            case ConnectionState.WISPR_NEEDED:
                internetPicture.Image = Properties.Resources.web_problem_48;
                internetPicture.startPulse();
                toolTip.SetToolTip(internetPicture, "Internet: " + i18n.T("WisprNeeded"));
                internetBtn.Text    = i18n.T("Cancel");
                internetBtn.Enabled = true;
                internetBox.Enabled = false;
                ShowBalloonTip(1000, i18n.T("WisprNeeded"), i18n.T("WisprNeededLong"), ToolTipIcon.Info);
                // ShowWisprForm is modal, so this visualization waits until the dialog closes. The
                // flag it clears afterwards keeps later updates from prompting again.
                if (askForWispr) {
                    ShowWisprForm();
                }
                break;

            // No image or tooltip is set here; UpdateInternetInfos sets both later in the same
            // update once the GUI is ready.
            case ConnectionState.CONNECTED:
                internetPicture.stopPulse();
                internetBtn.Text    = i18n.T("Disconnect");
                internetBtn.Enabled = true;
                internetBox.Enabled = false;
                break;

            case ConnectionState.DISCONNECTING:
                internetPicture.Image = Properties.Resources.web_grey_48;
                internetPicture.startPulse();
                toolTip.SetToolTip(internetPicture, "Internet: " + i18n.T("Disconnecting"));
                internetBtn.Enabled = false;
                internetBox.Enabled = false;
                break;
            }
            // Applied after the switch, so it overrides any case. While the VPN is connecting or
            // disconnecting, the internet controls stay off, unless the internet is itself still
            // connecting.
            if (!InternetControlsAvailable()) {
                Logging.Debug("Disabling Internet controls");
                internetBox.Enabled = internetBtn.Enabled = false;
            }
            if (HasInternetError()) {
                internetPicture.Image = Properties.Resources.web_error_48;
                toolTip.SetToolTip(internetPicture, "Internet: " + i18n.T("Failure") + " " + i18n.T(internetError));
                // The stored message decides what internetPicture_Click opens: the error window
                // when it is set, or the details window when it is empty.
                internetPicture.Message = internetError;
            } else {
                internetPicture.Message = "";
            }
        }

        /// <summary>
        /// Sets the VPN picture, button and combo box from vpnState, then applies
        /// VPNControlsAvailable and finally any VPN error.
        /// </summary>
        void VisualizeVPNState() {
            Logging.Debug("Visualizing VPN state " + vpnState);
            switch (vpnState) {
            case ConnectionState.DISABLED:
                vpnPicture.Image = Properties.Resources.vpn_grey_48;
                vpnPicture.stopPulse();
                toolTip.SetToolTip(vpnPicture, "VPN: " + i18n.T("Disconnected"));
                vpnBtn.Text        = i18n.T("Connect");
                vpnBtn.Enabled     = false;
                vpnBox.Enabled     = false;
                break;

            case ConnectionState.DISCONNECTED:
                vpnPicture.Image = Properties.Resources.vpn_grey_48;
                vpnPicture.stopPulse();
                toolTip.SetToolTip(vpnPicture, "VPN: " + i18n.T("Disconnected"));
                vpnBtn.Text        = i18n.T("Connect");
                vpnBtn.Enabled     = true;
                vpnBox.Enabled     = true;
                break;

            case ConnectionState.CONNECTED:
                vpnPicture.Image = Properties.Resources.vpn_ok_48;
                vpnPicture.stopPulse();
                vpnBtn.Text        = i18n.T("Disconnect");
                vpnBtn.Enabled     = true;
                vpnBox.Enabled     = false;
                break;

            case ConnectionState.CONNECTING:
                vpnPicture.Image = Properties.Resources.vpn_grey_48;
                vpnPicture.startPulse();
                toolTip.SetToolTip(vpnPicture, "VPN: " + i18n.T("Connecting"));
                vpnBtn.Text        = i18n.T("Cancel");
                vpnBtn.Enabled     = true;
                vpnBox.Enabled     = false;
                break;

            case ConnectionState.DISCONNECTING:
                vpnPicture.Image = Properties.Resources.vpn_grey_48;
                vpnPicture.startPulse();
                toolTip.SetToolTip(vpnPicture, "VPN: " + i18n.T("Disconnecting"));
                vpnBtn.Enabled     = false;
                vpnBox.Enabled     = false;
                break;
            }
            // The VPN controls need machine authentication and a settled internet connection;
            // otherwise both stay disabled whatever the VPN state is.
            if (!VPNControlsAvailable()) {
                Logging.Debug("Disabling VPN controls");
                vpnBox.Enabled = vpnBtn.Enabled = false;
            }
            if (HasVPNError()) {

                vpnPicture.Image = Properties.Resources.vpn_error_48;
                toolTip.SetToolTip(vpnPicture, "VPN: " + i18n.T("Failure") + " " + i18n.T(vpnError));
                // The message shown on the picture is the raw error text, while the tooltip shows
                // its translation.
                vpnPicture.Message = vpnError;
            } else {
                vpnPicture.Message = "";
            }
        }

        /// <summary>
        /// Disables the connection and profile controls and gives both combo boxes fresh empty
        /// lists. The UpdateXBox methods cast DataSource to List&lt;CardNetwork&gt;, so the source
        /// must always be a list of that type. The selectedInternet and selectedVpn fields are
        /// kept.
        /// </summary>
        void LockThis() {
            Logging.Debug("LockThis");
            internetPicture.stopPulse();
            internetPicture.Enabled = false;
            vpnPicture.stopPulse();
            vpnPicture.Enabled = false;
            changePINToolStripMenuItem.Visible = false;
            createConnBtn.Enabled = false;
            profileView.Enabled = false;
            internetBox.DataSource = new List<CardNetwork>();
            internetBox.SelectedItem = null;
            vpnBox.DataSource = new List<CardNetwork>();
            vpnBox.SelectedItem = null;
        }

        /// <summary>
        /// Also closes a login dialog that is still open, since READY means the login it asked for
        /// is no longer needed.
        /// </summary>
        void EnableThis() {
            Logging.Debug("EnableThis");
            internetPicture.Enabled = true;
            vpnPicture.Enabled      = true;
            webinterfaceToolStripMenuItem.Enabled = true;
            profileView.Enabled = true;
            if (authForm != null) {
                authForm.Close();
                authForm.Dispose();
                authPending = false;
            }
        }

        /// <summary>
        /// An empty Message makes hardwarePicture_Click open the details window instead of an error
        /// window.
        /// </summary>
        void HardwareOK(string tip = null) {
            hardwarePicture.Image   = Properties.Resources.maschinenbindung_ok_48;
            hardwarePicture.Message = "";
            toolTip.SetToolTip(hardwarePicture, tip != null ? i18n.T(tip) : "");
        }
        void HardwareError(string tip, string error) {
            hardwarePicture.Image   = Properties.Resources.maschinenbindung_error_48;
            hardwarePicture.Message = error;
            toolTip.SetToolTip(hardwarePicture, i18n.T(tip));
        }

        /// <summary>
        /// Resets both the error list and the tooltip. The Configuration* methods below append to
        /// them, so each visualization pass starts from an empty list.
        /// </summary>
        void ClearConfigurationErrors() {
            configurationErrors.Clear();
            toolTip.SetToolTip(configurationPicture, "");
        }
        void ConfigurationOK(string tip = null) {
            configurationPicture.Image = Properties.Resources.connection_ok_48;
            toolTip.SetToolTip(configurationPicture, tip != null ? i18n.T(tip) : "");
        }
        /// <summary>
        /// Appends the translated tip to the existing tooltip on a new line. Two calls in one pass
        /// give a tooltip of both texts, one per line, and two entries in configurationErrors.
        /// </summary>
        void ConfigurationError(string tip, string error) {
            configurationPicture.Image = Properties.Resources.connection_error_48;
            configurationErrors.Add(error);
            string text = toolTip.GetToolTip(configurationPicture);
            if (text != "") {
                text += "\n";
            }
            toolTip.SetToolTip(configurationPicture, text + i18n.T(tip));
        }
        void ConfigurationProblem(string tip, string problem) {
            configurationPicture.Image = Properties.Resources.connection_problem_48;
            configurationErrors.Add(problem);
            string text = toolTip.GetToolTip(configurationPicture);
            if (text != "") {
                text += "\n";
            }
            toolTip.SetToolTip(configurationPicture, text + i18n.T(tip));
        }
        void ConfigurationGrey() {
            configurationPicture.Image = Properties.Resources.connection_grey_48;
            toolTip.SetToolTip(configurationPicture, "");
        }

        /// <summary>
        /// Runs only when the main state changed. The configuration errors are cleared first, so
        /// entries from the previous state do not pile up.
        /// </summary>
        void VisualizeMainState() {
            Logging.Debug("Visualizing main state " + currentState);
            ClearConfigurationErrors();

            switch (currentState) {
            // RESUME only locks the controls; the next poller update moves to the real state and
            // redraws it.
            case GuiState.RESUME:
                LockThis();
                break;

            case GuiState.READY:
                EnableThis();
                loginToolStripMenuItem.Text    = i18n.T("Logout");
                loginToolStripMenuItem.Enabled = true;
                ConfigurationOK("AuthSucceed");
                addProtocol(ProtocolSeverity.INFO, i18n.T("AuthSucceed"));
                this.serviceIcon   = Properties.Resources.tray;
                this.serviceStatus = i18n.T("AuthSucceed");
                // When machine authentication failed, VisualizeIssues shows its own warning
                // balloon instead of this success message.
                if (!currentIssues.machineAuthFailed) {
                    ShowBalloonTip(1000, i18n.T("LoginSuccessful"), i18n.T("LoginSuccessfulLong"), ToolTipIcon.Info);
                }
                HardwareOK("VeltanexFound");
                webinterfaceToolStripMenuItem.Enabled = true;
                // With GuiStartHidden set, a successful login leaves the window in the tray.
                if (!config.GuiStartHidden) {
                    MakeVisible();
                }
                break;

            // LockThis disables everything first, and the internet button is then turned into the
            // login button, which connectionBtn_Click handles while authRequired is set.
            case GuiState.AUTH_REQUIRED:
                LockThis();
                internetBtn.Enabled            = true;
                internetBtn.Text               = i18n.T("Login");
                loginToolStripMenuItem.Text    = i18n.T("Login");
                loginToolStripMenuItem.Enabled = true;
                HardwareOK("VeltanexFound");
                serviceIcon   = Properties.Resources.warning;
                serviceStatus = i18n.T("AuthRequired");
                toolStripStatusLabel.Text = i18n.T("Status") + ": " + i18n.T("AuthRequired");
                // With a login dialog already open, the rest is skipped: no protocol entry, no
                // selection reset and no second dialog.
                if (authForm != null) {
                    break;
                }
                addProtocol(ProtocolSeverity.INFO, i18n.T("VeltanexFound"));
                // After a new login the boxes choose again from the active connection or the last
                // one saved.
                selectedInternet = null;
                selectedVpn      = null;
                if (askForLogin) {
                    // The dialog is modal and runs a nested message loop inside this queued
                    // delegate, so further poller updates are handled before this call returns.
                    ShowAuthenticateForm();
                }
                break;

            case GuiState.VELTANEX_UNREACHABLE:
                LockThis();
                loginToolStripMenuItem.Enabled = false;
                HardwareOK("VeltanexFound");
                ConfigurationError("VeltanexNotReachable", "veltanex_not_reachable");
                addProtocol(ProtocolSeverity.ERROR, i18n.T("VeltanexNotReachable"));
                serviceIcon   = Properties.Resources.warning;
                serviceStatus = i18n.T("VeltanexNotReachable");
                toolStripStatusLabel.Text = i18n.T("Status") + ": " + i18n.T("VeltanexNotReachable");
                ShowBalloonTip(1000, i18n.T("VeltanexNotReachable"), i18n.T("VeltanexNotReachableLong"), ToolTipIcon.Info);
                // Reloading the setting here means the next AUTH_REQUIRED prompts again, even if
                // the user had cancelled an earlier login.
                askForLogin = config.GuiAskForLogin;
                break;

            case GuiState.NO_VELTANEX:
                LockThis();
                loginToolStripMenuItem.Enabled = false;
                HardwareError("VeltanexNotFound", "veltanex_not_found");
                addProtocol(ProtocolSeverity.ERROR, i18n.T("VeltanexNotFound"));
                ConfigurationGrey();
                serviceIcon = Properties.Resources.error;
                serviceStatus             = i18n.T("VeltanexNotFound");
                toolStripStatusLabel.Text = i18n.T("Status") + ": " + i18n.T("VeltanexNotFound");
                webinterfaceToolStripMenuItem.Enabled = false;
                // Runs the configured VPN stop script, since the VPN is gone along with the
                // device.
                RunVpnStopScript();
                askForLogin = config.GuiAskForLogin;
                break;

            case GuiState.NO_SERVICE:
                LockThis();
                loginToolStripMenuItem.Enabled = false;
                // Any open login or rekeying dialog is closed because the service behind it is
                // gone. Clearing rekeyingNeeded stops stateUpdated from reopening the rekeying
                // dialog.
                if (authForm != null) {
                    authForm.Close();
                    authForm.Dispose();
                    authPending = false;
                }
                if (pinForm != null) {
                    pinForm.Close();
                    pinForm.Dispose();
                    currentIssues.rekeyingNeeded = false;
                }
                HardwareError("VeltanexServiceNotRunning", "service_down");
                addProtocol(ProtocolSeverity.ERROR, i18n.T("VeltanexServiceNotRunning"));
                ConfigurationGrey();
                webinterfaceToolStripMenuItem.Enabled = false;
                serviceIcon = Properties.Resources.error;
                serviceStatus             = i18n.T("VeltanexServiceNotRunning");
                toolStripStatusLabel.Text = i18n.T("Status") + ": " + i18n.T("VeltanexServiceNotRunning");
                askForLogin = config.GuiAskForLogin;
                break;
            }
        }

        /// <summary>
        /// Rebuilds the configuration picture and the tray issue text from currentIssues.
        /// prevIssues is compared with it, so each balloon and protocol entry fires only when its
        /// issue first appears.
        /// </summary>
        void VisualizeIssues(Issues prevIssues) {
            Logging.Debug("Visualizing issues: " + currentIssues);
            ClearConfigurationErrors();

            // reset tray message
            issueStatus = null;
            // Cleared before any early return, so the tray falls back to the service text when no
            // issue applies.
            issueIcon   = null;

            // Without the service no issue is shown; VisualizeMainState has already drawn the
            // error.
            if (TestState(GuiState.NO_SERVICE)) {
                return;
            }

            List<string> issueStatusList = new List<string>();

            // The unreachable state and a required login each end the method, so they hide
            // machine-auth, profile and rekeying issues and leave issueStatus null.
            if (TestState(GuiState.VELTANEX_UNREACHABLE)) {
                ConfigurationError("VeltanexNotReachable", "veltanex_not_reachable");
                return;
            } else if (currentIssues.authRequired) {
                ConfigurationProblem("AuthRequired", "auth_required");
                return;
            } else if (currentIssues.machineAuthFailed) {
                ConfigurationProblem("MachineAuthFailed", "machine_auth_failed");
                issueStatusList.Add(i18n.T("MachineAuthFailed"));
                issueIcon = Properties.Resources.warning;
                if (!prevIssues.machineAuthFailed) {
                    ShowBalloonTip(1000, i18n.T("LoginSuccessfulWithoutMachine"), i18n.T("LoginSuccessfulWithoutMachineLong"), ToolTipIcon.Warning);
                    addProtocol(ProtocolSeverity.ERROR, i18n.T("MachineAuthFailed"));
                }
            }

            // Only the first update that lacks profile operations writes a protocol entry; the
            // issue never reaches the tray.
            if (currentIssues.noProfileOps && !prevIssues.noProfileOps) {
                addProtocol(ProtocolSeverity.WARNING, i18n.T("no_profile_ops"));
            }

            // Rekeying replaces any machine-auth text in the tray, while both problems remain in
            // the configuration tooltip.
            if (currentIssues.rekeyingNeeded) {
                ConfigurationProblem("rekey_required", "rekey_required");
                issueStatusList.Clear();
                issueStatusList.Add(i18n.T("rekey_required"));
                this.issueIcon = Properties.Resources.warning;
                if (!prevIssues.rekeyingNeeded) {
                    // Clicking this balloon opens the rekeying dialog through the stored callback.
                    ShowBalloonTip(1000, i18n.T("rekey_required"), i18n.T("rekey_required_long"), ToolTipIcon.Warning, ShowRekeyingForm);
                    addProtocol(ProtocolSeverity.WARNING, i18n.T("rekey_required"));
                }
            }

            // Example: with only machineAuthFailed set, the tray text is the translated
            // MachineAuthFailed. With no issue at all the picture returns to OK.
            if (issueStatusList.Any()) {
                issueStatus = string.Join("\n", issueStatusList);
            } else {
                ConfigurationOK("AuthSucceed");
            }
        }

        /// <summary>
        /// Handles the poller's ForceInternetState event. A non-null state is applied at once, with
        /// an empty connection name. The lock then keeps stateUpdated from overwriting it, and a
        /// null state only changes the lock.
        /// </summary>
        void setInternetState(string state, bool locked) {
            if (state != null) {
                InternetTransitionTo(ConnectionStateMap[state], "");
                Logging.Debug("Internet state forced to " + state);
            }
            internetLocked = locked;
            Logging.Debug("Internet state " + (locked ? "locked" : "unlocked"));
        }

        /// <summary>
        /// Same as setInternetState, for the VPN. The state text must be one of
        /// ConnectionStateMap's keys.
        /// </summary>
        void setVPNState(string state, bool locked) {
            if (state != null) {
                VPNTransitionTo(ConnectionStateMap[state], "");
                Logging.Debug("VPN state forced to " + state);
            }
            vpnLocked = locked;
            Logging.Debug("VPN state " + (locked ? "locked" : "unlocked"));
        }

        void machineAuthUnconfigured(string msg) {}

        /// <summary>
        /// The flag set here lasts only until stateUpdated sees a successful authentication (see
        /// the &amp;= there).
        /// </summary>
        void authFailed(string msg) {
            InvokeIfRequired(this, (MethodInvoker) delegate {
                currentIssues.authFailed = true;
                ShowBalloonTip(1000, i18n.T("LoginFailed"), i18n.T("LoginFailedLong"), ToolTipIcon.Error);
                addProtocol(ProtocolSeverity.ERROR, i18n.T("LoginFailed"));
            },false);
        }

        /// <summary>
        /// Subscribed only while ShowWisprForm's dialog is open.
        /// </summary>
        void wisprFailed(string msg) {
            InvokeIfRequired(this, (MethodInvoker) delegate {
                ShowBalloonTip(1000,i18n.T("WisprFailed"), i18n.T("WisprFailedLong"), ToolTipIcon.Error);
                addProtocol(ProtocolSeverity.ERROR, i18n.T("WisprFailed"));
            }, false);
        }

        /// <summary>
        /// Closing the dialogs makes their ShowDialog calls return, and the Show*Form methods then
        /// dispose them and clear the fields.
        /// </summary>
        void errorOccured(Exception e) {
            InvokeIfRequired(this, (MethodInvoker) delegate {
                // cancel forms because the service vanished (or something bad happened)
                if (authForm != null) {
                    authForm.Close();
                    authForm.Dispose();
                    authPending = false;
                }
                if (pinForm != null) {
                    pinForm.Close();
                    pinForm.Dispose();
                    currentIssues.rekeyingNeeded = false;
                }
                addProtocol(ProtocolSeverity.ERROR, i18n.T("VeltanexServiceError") + " " + e.Message);
            }, false);
        }

        #endregion GUI state and visualization


        #region Event Handler

        /// <summary>
        /// Quitting needs both config.GuiAllowExit and no quit dialog already open.
        /// </summary>
        void closeToolStripMenuItem_Click(object sender, EventArgs e) {
            Logging.Debug("closeToolStripMenuItem_Click");
            if (!config.GuiAllowExit || exitVisible) {
                return;
            }

            // Clearing askForLogin keeps a state change during the confirmation from opening the
            // login dialog over it.
            askForLogin = false;
            exitVisible = true;
            if (authForm != null) {
                authForm.Close();
                authForm.Dispose();
                authPending = false;
            }
            if (pinForm != null) {
                pinForm.Close();
                pinForm.Dispose();
                currentIssues.rekeyingNeeded = false;
            }
            // The default button is No, so pressing Enter does not quit.
            DialogResult result = MessageBox.Show(this, i18n.T("QuitLong"), i18n.T("Quit"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (result == DialogResult.No) {
                exitVisible = false;
                return;
            }

            Logging.Info("Quitting");
            // Polling stops before the window goes away, and fullclose lets Main_FormClosing pass.
            // The tray icon goes while the display is open: its finalizer would touch the closed one.
            poller.Stop();
            fullclose = true;
            notifyIcon.Dispose();
            // Because fullclose is now true, the FormClosing that Application.Exit raises is not
            // cancelled.
            Application.Exit();
        }

        /// <summary>
        /// Minimizing by any route hides the window to the tray.
        /// </summary>
        void Main_Resize(object sender, EventArgs e) {
            Logging.Debug("Main_Resize");
            if (WindowState == FormWindowState.Minimized) {
                this.Hide();
            } else if (Visible) {
                // A hidden window stays hidden: Mono resizes it in the normal state when it
                // recreates it for ShowInTaskbar.
                MakeVisible();
                // A login that ShowAuthenticateForm postponed while the window was minimized is
                // shown once the window is restored.
                if (authPending) {
                    ShowAuthenticateForm(true);
                    authPending = false;
                }
            }
        }

        void webinterfaceToolStripMenuItem_Click(object sender, EventArgs e) {
            Logging.Debug("webinterfaceToolStripMenuItem_Click");
            if (TestState(GuiState.NO_VELTANEX)) {
                return;
            }
            string ip = Veltanex.GetVeltanexIp();
            Process.Start("http://" + ip);
        }

        void statusToolStripMenuItem_Click(object sender, EventArgs e) {
            Logging.Debug("statusToolStripMenuItem_Click");
            tabControl.SelectedTab = statusTab;
            MakeVisible();
        }

        void notificationsToolStripMenuItem_Click(object sender, EventArgs e) {
            Logging.Debug("notificationsToolStripMenuItem_Click");
            tabControl.SelectedTab = notificationsTab;
            MakeVisible();
        }

        void protocolToolStripMenuItem_Click(object sender, EventArgs e) {
            Logging.Debug("protocolToolStripMenuItem_Click");
            tabControl.SelectedTab = protocolTab;
            MakeVisible();
        }

        void profilesToolStripMenuItem_Click(object sender, EventArgs e) {
            Logging.Debug("profilesToolStripMenuItem_Click");
            tabControl.SelectedTab = profilesTab;
            MakeVisible();
        }

        /// <summary>
        /// Unless fullclose is set, closing the window cancels the close and hides it to the tray
        /// instead.
        /// </summary>
        void Main_FormClosing(object sender, FormClosingEventArgs e) {
            Logging.Debug("Main_FormClosing");
            if (!fullclose) {
                MakeInvisible();
                e.Cancel = true;
            }
        }

        void notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e) {
            Logging.Debug("notifyIcon_MouseDoubleClick");
            MakeVisible();
        }

        /// <summary>
        /// Logs out when authenticated and shows the login dialog otherwise. It does nothing when
        /// logout is not allowed by the configuration.
        /// </summary>
        void loginToolStripMenuItem_Click(object sender, EventArgs e) {
            Logging.Debug("loginToolStripMenuItem_Click");
            if (!config.GuiAllowLogout) {
                return;
            }
            if (!serviceState.auth) {
                ShowAuthenticateForm();
            } else {
                Logout();
            }
        }

        /// <summary>
        /// The one button has three roles: login while authentication is required, disconnect after
        /// a confirmation while the internet shows any activity, and connect to the selected
        /// network otherwise. It does nothing when no network is selected.
        /// </summary>
        void connectionBtn_Click(object sender, EventArgs e) {
            Logging.Debug("connectionBtn_Click");
            if (currentIssues.authRequired) {
                ShowAuthenticateForm();
            } else if (HasInternetActivity()) {
                if (MessageBox.Show(i18n.T("ReallyDisconnectInternet"), i18n.T("SureCaption"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                    poller.StopConnection("internet");
                }
            } else if (selectedInternet != null) {
                poller.StartConnection("internet", selectedInternet.ID, "");
            }
        }

        /// <summary>
        /// A VPN is started over the selected internet connection, so both a VPN and an internet
        /// entry must be selected; otherwise the click does nothing.
        /// </summary>
        void vpnBtn_Click(object sender, EventArgs e) {
            Logging.Debug("vpnBtn_Click");
            if (HasVPNActivity()) {
                if (MessageBox.Show(i18n.T("ReallyDisconnectVPN"), i18n.T("SureCaption"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                    poller.StopConnection("vpn");
                }
            } else if (selectedVpn != null && selectedInternet != null) {
                poller.StartConnection("vpn", selectedVpn.ID, selectedInternet.ID);
            }
        }

        /// <summary>
        /// True while the internet combo box has the focus; UpdateInternetBox does not replace its
        /// list then, so an open drop-down is not reset under the user.
        /// </summary>
        bool internetBoxActive;
        void internetBox_Enter(object sender, EventArgs e) {
            Logging.Debug("internetBox_Enter");
            internetBoxActive = true;
        }

        void internetBox_Leave(object sender, EventArgs e) {
            Logging.Debug("internetBox_Leave");
            internetBoxActive = false;
        }

        bool vpnBoxActive;
        void vpnBox_Enter(object sender, EventArgs e) {
            Logging.Debug("vpnBox_Enter");
            vpnBoxActive = true;
        }

        void vpnBox_Leave(object sender, EventArgs e) {
            Logging.Debug("vpnBox_Leave");
            vpnBoxActive = false;
        }

        /// <summary>
        /// The user's choices. They are set by SelectionChangeCommitted, which fires only on user
        /// changes, and rewritten by the UpdateXBox methods after each list refresh.
        /// </summary>
        CardNetwork selectedInternet, selectedVpn;
        void internetBox_SelectionChangeCommitted(object sender, EventArgs e) {
            Logging.Debug("connectionBox_SelectionChangeCommitted");
            selectedInternet = internetBox.SelectedItem as CardNetwork;
        }

        void vpnBox_SelectionChangeCommitted(object sender, EventArgs e) {
            Logging.Debug("vpnBox_SelectionChangeCommitted");
            selectedVpn = vpnBox.SelectedItem as CardNetwork;
        }

        #endregion Event Handler

        #region Helper functions

        /// <summary>
        /// From another thread the delegate is queued with BeginInvoke, or run with Invoke when
        /// blocking is set. On the UI thread it runs at once through DynamicInvoke. The catch only
        /// sees exceptions from the immediate call or from Invoke; a delegate queued with
        /// BeginInvoke throws later, on the UI thread.
        /// </summary>
        void InvokeIfRequired(Control target, Delegate methodToInvoke, bool blocking = false) {
            Logging.Debug("InvokeIfRequired");
            try {
                // synchronize call through message loop, if cross-thread.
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
        /// Opens the modal login dialog, unless there is no adapter, stored logon data will be used
        /// instead, a dialog is already open (it is focused then), or the window is minimized while
        /// automatic prompts are off. In that last case the login is postponed through authPending.
        /// </summary>
        void ShowAuthenticateForm(bool IgnoreMinimized = false) {
            Logging.Debug("ShowAuthenticateForm");
            var veltanexAdapter = Veltanex.GetAdapter();
            if (veltanexAdapter == null) {
                return;
            }
            // check if windows logon data is present and coherent
            string loginname = null;
            var localMachine = Registry.LocalMachine;
            RegistryKey clientKey = localMachine.OpenSubKey("SOFTWARE\\elvolia mbh\\veltanex-client");
            if (clientKey != null) {
                loginname = clientKey.GetValue("CachedLoginname") as string;
            }
            // Both a cached login name in the registry and a hidden password on the adapter must
            // be present; then the method returns and authentication is left to that data.
            if (!string.IsNullOrEmpty(loginname) &&
                !string.IsNullOrEmpty(veltanexAdapter.HiddenPassword)) {
                // windows logon data is present, we don't need to ask for it
                // just wait for auth service to accept it
                return;
            }
            if (authForm != null) {
                authForm.Focus();
                return;
            }
            // Example: minimized, with askForLogin false and IgnoreMinimized false, the call only
            // sets authPending, and Main_Resize calls again with IgnoreMinimized once the window
            // is restored.
            if ((WindowState == FormWindowState.Minimized) && (!IgnoreMinimized) && !askForLogin) {
                authPending = true;
                return;
            }

            loginToolStripMenuItem.Enabled = false;

            // The dialog receives the poller's start and abort callbacks. It is subscribed to the
            // poller's auth results only while it is shown, and unsubscribed before disposal.
            authForm = new AskLogin("veltanex", poller.StartAuth, poller.AbortAuth, null, veltanexAdapter.HiddenPassword);
            poller.AuthFailed  += authForm.authFailed;
            poller.AuthSucceed += authForm.authSucceed;
            MakeVisible();
            //bring the window up and activate it, so we'll get escape and enter key
            this.Activate();
            // Returns when the dialog closes itself or is closed from outside (by EnableThis,
            // NO_SERVICE, errorOccured or the quit path).
            var authResponse = authForm.ShowDialog(this);
            poller.AuthFailed  -= authForm.authFailed;
            poller.AuthSucceed -= authForm.authSucceed;

            // Abort and Cancel both stop the automatic prompts until a state change reloads
            // askForLogin, and both re-enable the login menu entry.
            if (authResponse == DialogResult.Abort) {
                ShowBalloonTip(1000, i18n.T("LoginAborted"), i18n.T("LoginAbortedLong"), ToolTipIcon.Info);
                addProtocol(ProtocolSeverity.WARNING, i18n.T("LoginAborted"));
                askForLogin                    = false;
                loginToolStripMenuItem.Text    = i18n.T("Login");
                loginToolStripMenuItem.Enabled = true;
            } else if (authResponse == DialogResult.Cancel) {
                ShowBalloonTip(1000, i18n.T("LoginCancelled"), i18n.T("LoginCancelledLong"), ToolTipIcon.Info);
                addProtocol(ProtocolSeverity.WARNING, i18n.T("LoginCancelled"));
                askForLogin                    = false;
                loginToolStripMenuItem.Text    = i18n.T("Login");
                loginToolStripMenuItem.Enabled = true;
            } else if (authResponse == DialogResult.OK) {
                // we should be hiding the form anyway
            } else {
                Logging.Debug("Unknown Response: " + authResponse);
            }
            // The field is cleared last, so checks that test authForm for null see the dialog
            // until it is fully gone.
            authForm.Dispose();
            authForm = null;
        }

        /// <summary>
        /// Does nothing while a login dialog is open. The menu entry stays disabled for the
        /// duration of the poller's Logout call and is re-enabled after either result.
        /// </summary>
        void Logout() {
            if (authForm != null) {
                return;
            }
            loginToolStripMenuItem.Enabled = false;
            if (poller.Logout()) {
                ShowBalloonTip(1000, i18n.T("LogoutSuccessful"), i18n.T("LogoutSuccessfulLong"), ToolTipIcon.Info);
                addProtocol(ProtocolSeverity.INFO, i18n.T("LogoutSuccessful"));
            } else {
                Logging.Error("Logout failed");
                ShowBalloonTip(1000, i18n.T("LogoutFailed"), i18n.T("LogoutFailedLong"), ToolTipIcon.Error);
                addProtocol(ProtocolSeverity.WARNING, i18n.T("LogoutFailed"));
            }
            loginToolStripMenuItem.Enabled = true;
        }

        /// <summary>
        /// Opens the WISPr login dialog once at a time. wisprFailed and the dialog are both
        /// attached to the poller's WISPr events only while it is shown, and automatic WISPr
        /// prompts stop afterwards whatever the answer.
        /// </summary>
        void ShowWisprForm() {
            Logging.Debug("ShowWisprForm");
            if (wisprForm != null) {
                return;
            }

            wisprForm = new AskLogin("WISPr", poller.StartWisprAuth, poller.AbortWisprAuth, poller.CancelWisprAuth, null);
            poller.WisprFailed += wisprFailed;
            poller.WisprFailed += wisprForm.authFailed;
            poller.WisprSucceed += wisprForm.authSucceed;

            MakeVisible();
            //bring the window up and activate it, so we'll get escape and enter key
            this.Activate();
            var wisprResponse = wisprForm.ShowDialog(this);
            if (wisprResponse == DialogResult.Abort
               || wisprResponse == DialogResult.Cancel) {
                ShowBalloonTip(1000, i18n.T("WisprAborted"), i18n.T("WisprAbortedLong"), ToolTipIcon.Info);
                addProtocol(ProtocolSeverity.WARNING, i18n.T("WisprAborted"));
            } else if (wisprResponse == DialogResult.OK) {
                ShowBalloonTip(1000, i18n.T("WisprSuccessful"), i18n.T("WisprSuccessfulLong"), ToolTipIcon.Info);
                addProtocol(ProtocolSeverity.INFO, i18n.T("WisprSuccessful"));
            }

            poller.WisprFailed -= wisprFailed;
            poller.WisprFailed -= wisprForm.authFailed;
            poller.WisprSucceed -= wisprForm.authSucceed;

            this.askForWispr = false;
            wisprForm.Dispose();
            wisprForm = null;
        }

        /// <summary>
        /// Opens the PIN dialog for rekeying. The delegate receives the dialog and its PIN box,
        /// calls Veltanex.RekeySmartcard, and moves the result onto the UI thread: on failure the
        /// box is cleared and the dialog asked to retry, on success the issue is cleared and the
        /// dialog closed.
        /// </summary>
        void ShowRekeyingForm() {
            if (pinForm != null) {
                return;
            }
            // callback to update gui asynchronous after the rekeying call
            Action<AskPIN, TextBox> rekeying = delegate(AskPIN form, TextBox pinbox) {

                string resp = Veltanex.RekeySmartcard(pinbox.Text);

                InvokeIfRequired(this, (Action) delegate {
                    // A response starting with Failed carries its error text after that word.
                    // Example: "Failed: wrong PIN" yields ": wrong PIN", which is appended to the
                    // translated message.
                    if (resp.StartsWith("Failed")) {
                        string error = resp.Substring("Failed".Length);
                        Logging.Error("Rekeying failed, response:" + error);
                        addProtocol(ProtocolSeverity.ERROR, i18n.T("RekeyingFailed"));
                        MessageBox.Show(i18n.T("RekeyingFailedLong") + ":" + error, i18n.T("Failure"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        pinbox.Text = "";
                        InvokeIfRequired(form, new Action(form.Retry), false);
                    } else {
                        Logging.Debug("Rekeying successful");
                        addProtocol(ProtocolSeverity.INFO, i18n.T("RekeyingSuccessful"));
                        currentIssues.rekeyingNeeded = false;
                        InvokeIfRequired(form, new Action(form.Close), false);
                        // currentIssues is passed as the previous issues, so no balloon fires
                        // again while the configuration picture is redrawn without the rekey
                        // problem.
                        VisualizeIssues(currentIssues);
                    }
                }, false);

            };
            pinForm = new AskPIN(rekeying);
            MakeVisible();
            this.Activate();
            pinForm.ShowDialog(this);
            pinForm.Dispose();
            pinForm = null;
        }

        /// <summary>
        /// The ChangePIN dialog calls this delegate with the old and new PIN. A response starting
        /// with Failed is reported with the text after that word, and anything else counts as
        /// success.
        /// </summary>
        void ShowChangePinForm() {
            var dialog = new ChangePIN(delegate(string oldpin, string newpin) {
                string resp = Veltanex.ChangeSmartcardPin(oldpin, newpin);

                if (resp.StartsWith("Failed")) {
                    string error = resp.Substring("Failed".Length);
                    Logging.Error("ChangePin failed, response:" + error);
                    addProtocol(ProtocolSeverity.ERROR, i18n.T("ChangePinFailed"));
                    MessageBox.Show(i18n.T("ChangePinFailedLong") + ":" + error, i18n.T("Failure"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                } else {
                    Logging.Debug("ChangePin Successful");
                    addProtocol(ProtocolSeverity.INFO, i18n.T("ChangePinSuccessful"));
                }
            });
            MakeVisible();
            this.Activate();
            dialog.ShowDialog(this);
            dialog.Dispose();
        }

        /// <summary>
        /// The details window is never opened while Veltanex.IsCpContext() is true.
        /// </summary>
        void ShowDetails() {
            if (Veltanex.IsCpContext()) {
                return;
            }
            var details = new Details(protocolBinding);
            details.ShowDialog(this);
            details.Dispose();
        }

        /// <summary>
        /// In effect the list is replaced whenever the box does not have the focus or has no list
        /// yet. While the user is in the box it is left alone, but the empty-list check at the end
        /// still applies.
        /// </summary>
        void UpdateInternetBox(CardState state) {
            Logging.Debug("UpdateConnectionBox");

            // The cast requires DataSource to be null or a List<CardNetwork>; LockThis and the
            // empty-list branch below keep it that way.
            var oldList = (List<CardNetwork>) internetBox.DataSource;
            var newList = state.Networks;

            if (!internetBoxActive ||
                oldList == null   ||
                (!internetBoxActive &&
                 (
                    (newList.Count()                        != oldList.Count()) ||
                    (newList.Except(oldList).Any())
                 )
                )) {
                Logging.Debug("Updating InternetBox");

                internetBox.DataSource    = newList;
                internetBox.DisplayMember = "Name";
                internetBox.ValueMember   = "ID";
                // Selection order: the previously selected ID, or the first entry if that ID is
                // gone. The active connection then overrides it, and, when nothing is active and
                // nothing was selected, the last saved reference does.
                if (selectedInternet != null) {
                    if (newList.All(v => v.ID != selectedInternet.ID)) {
                        internetBox.SelectedItem = newList.FirstOrDefault();
                    } else {
                        internetBox.SelectedItem = newList.FirstOrDefault(n => n.ID == selectedInternet.ID);
                    }
                } else if (newList.Count > 0) {
                        internetBox.SelectedItem = newList.FirstOrDefault();
                }

                if (!state.ActiveInternet.Ref.Equals("")) {
                    foreach (CardNetwork network in newList) {
                        if (network.ID == state.ActiveInternet.Ref) {
                            internetBox.SelectedItem = network;
                            break;
                        }
                    }

                // use last connection, if available
                } else if (!Settings.Default.lastInternetRef.Equals("") && selectedInternet == null) {
                    foreach (CardNetwork network in newList) {
                        if (network.ID == Settings.Default.lastInternetRef) {
                            internetBox.SelectedItem = network;
                            break;
                        }
                    }
                }

                // The field follows whatever the box ended up showing, including the active
                // connection chosen by the card.
                selectedInternet = internetBox.SelectedItem as CardNetwork;
            } else {
                Logging.Debug("Skipping Update of InternetBox");
            }

            // An empty network list disables the box. The button is left alone only while it
            // serves as the login button.
            if (!newList.Any()) {
                Logging.Debug("Disable InternetBox cause of empty list");
                internetBox.DataSource = new List<CardNetwork>();
                internetBox.Enabled = false;
                if (!currentIssues.authRequired) {
                    internetBtn.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Same refresh rules as UpdateInternetBox, applied to the VPN list and selectedVpn. Here
        /// the button is disabled whenever the list is empty.
        /// </summary>
        void UpdateVPNBox(CardState state) {
            Logging.Debug("UpdateVPNBox");

            var oldList = (List<CardNetwork>) vpnBox.DataSource;
            var newList = state.VPNs;

            if (!vpnBoxActive ||
                oldList == null   ||
                (!vpnBoxActive &&
                 (
                    (newList.Count()                        != oldList.Count()) ||
                    (newList.Except(oldList).Any())
                 )
                )) {
                Logging.Debug("Updating VPNBox");

                vpnBox.DataSource    = newList;
                vpnBox.DisplayMember = "Name";
                vpnBox.ValueMember   = "ID";

                if (selectedVpn != null) {
                    if (newList.All(v => v.ID != selectedVpn.ID)) {
                        vpnBox.SelectedItem = newList.FirstOrDefault();
                    } else {
                        vpnBox.SelectedItem = newList.FirstOrDefault(v => v.ID == selectedVpn.ID);
                    }
                } else if (newList.Count > 0) {
                    vpnBox.SelectedItem = newList.FirstOrDefault();
                }

                if (!state.ActiveVpn.Ref.Equals("")) {
                    foreach (CardNetwork network in newList) {
                        if (network.ID == state.ActiveVpn.Ref) {
                            vpnBox.SelectedItem = network;
                            break;
                        }
                    }
                    // use last connection, if available
                } else if (!Settings.Default.lastVpnRef.Equals("") && selectedVpn == null) {
                    foreach (CardNetwork network in newList) {
                        if (network.ID == Settings.Default.lastVpnRef) {
                            vpnBox.SelectedItem = network;
                            break;
                        }
                    }
                }

                selectedVpn = vpnBox.SelectedItem as CardNetwork;
            } else {
                Logging.Debug("Skipping Update of VPNBox");
            }

            if (!newList.Any()) {
                Logging.Debug("Disable VPN cause of empty list");
                vpnBox.DataSource = new List<CardNetwork>();
                vpnBox.Enabled = false;
                vpnBtn.Enabled = false;
            }
        }

        /// <summary>
        /// Runs only while the internet is connected. It picks a signal image for wifi and usb
        /// networks, or the plain OK image otherwise, lists every connection property in the
        /// tooltip, and saves the active reference for the next start.
        /// </summary>
        void UpdateInternetInfos(CardState state) {
            if (!InternetIsConnected()) {
                return;
            }

            var activeNetwork = state.Networks.FirstOrDefault(n => n.ID == state.ActiveInternet.Ref);
            if (activeNetwork != null && (activeNetwork.Type == "wifi" || activeNetwork.Type == "usb")) {
                var signalInfo = 0;
                if (state.ActiveInternet.Properties.ContainsKey("SIGNAL")) {
                    Int32.TryParse(state.ActiveInternet.Properties["SIGNAL"], out signalInfo);
                }
                // Same buckets as the tray icon: 0, up to 25, up to 50, up to 75, above. A missing
                // or unparsable SIGNAL counts as 0.
                if (signalInfo == 0) {
                    internetPicture.Image = Properties.Resources.empfang0_48;
                } else if (signalInfo <= 25) {
                    internetPicture.Image = Properties.Resources.empfang25;
                } else if (signalInfo <= 50) {
                    internetPicture.Image = Properties.Resources.empfang50;
                } else if (signalInfo <= 75) {
                    internetPicture.Image = Properties.Resources.empfang75;
                } else {
                    internetPicture.Image = Properties.Resources.empfang100;
                }

            } else {
                internetPicture.Image = Properties.Resources.web_ok_48;
            }
            var builder = new StringBuilder();
            foreach (var property in state.ActiveInternet.Properties) {
                // Each property becomes one tooltip line, with the key translated and the value as
                // the card reported it.
                builder.AppendLine(i18n.T(property.Key) + ": " + property.Value);
            }
            // The tooltip is reassigned only when its text differs.
            if (toolTip.GetToolTip(internetPicture) != builder.ToString()) {
                toolTip.SetToolTip(internetPicture, builder.ToString());
            }
            // Written and saved on every update while connected, so the last used network survives
            // a restart.
            Settings.Default.lastInternetRef       = state.ActiveInternet.Ref;
            Settings.Default.Save();
        }

        /// <summary>
        /// Runs only while the VPN is connected. It lists the VPN's properties in its tooltip and
        /// saves the active VPN reference.
        /// </summary>
        void UpdateVPNInfos(CardState state) {
            if (!VPNIsConnected()) {
                return;
            }

            var builder = new StringBuilder();
            foreach (var property in state.ActiveVpn.Properties) {
                builder.AppendLine(i18n.T(property.Key) + ": " + property.Value);
            }
            if (toolTip.GetToolTip(vpnPicture) != builder.ToString()) {
                toolTip.SetToolTip(vpnPicture, builder.ToString());
            }
            Settings.Default.lastVpnRef = state.ActiveVpn.Ref;
            Settings.Default.Save();
        }

        /// <summary>
        /// Keeps the list in step with state.Infos. Every key starts out as a candidate for
        /// removal; a key still reported is struck from the candidates, a new one is added and
        /// shown, and the candidates left over are removed.
        /// </summary>
        void UpdateNotifications(CardState state) {
            bool newMessage = false;
            var currentNotifications = new List<string>();

            // add all keys
            foreach (ListViewItem item in notificationList.Items) {
                currentNotifications.Add(item.Name);
            }

            foreach (CardInfo info in state.Infos) {
                // The key joins the info ID and the hash of its text, so a changed message under
                // the same ID counts as a new item, and the old item is removed.
                var key = info.ID + "_" + info.Message.GetHashCode();

                // add new notifications
                if (!notificationList.Items.ContainsKey(key)) {
                    notificationList.BeginUpdate();

                    // calculate short message
                    string infoMessage = info.Message.Trim();
                    string infoMessageLog = infoMessage.Replace("\r", "").Replace("\n", "; ");
                    // The list shows only the first line, with "..." when more follows. Example:
                    // "Hello\nWorld" is shown as "Hello..." and logged as "Hello; World".
                    string infoMessageShort = new string(infoMessage.TakeWhile(
                        c => c != '\r' && c != '\n').ToArray());
                    if (infoMessageShort != infoMessage) {
                        infoMessageShort += "...";
                    }

                    var item = new ListViewItem();
                    item.ImageIndex = 0; // set default image to envelope_closed
                    item.SubItems.Add(new ListViewItem.ListViewSubItem(item, infoMessageShort));
                    item.Name = key;
                    // Tag keeps the full trimmed text for ShowFullNotification.
                    item.Tag  = info.Message.Trim();
                    notificationList.Items.Add(item);

                    Logging.Info("Received message: " + infoMessageLog);
                    addProtocol(ProtocolSeverity.INFO, i18n.T("ReceivedMessage"));

                    newMessage = true;

                    // Each new message also opens its own window, owned by this form and kept on
                    // top. Closing that window acknowledges the message to the poller.
                    var notification = new Notification(info.Message.Trim()) { TopMost = true, Owner = this };
                    notification.Closed += delegate {
                        poller.AcknowledgeNotification(info.ID);
                    };
                    MakeVisible();
                    notification.Show();

                    notification.BringToFront();
                    notificationList.EndUpdate();

                } else {
                    currentNotifications.Remove(key);
                }
            }

            // remove outdated notifications
            foreach (string key in currentNotifications) {
                notificationList.Items.RemoveByKey(key);
            }

            // Example: three items give the caption "Notifications (3)" in translation, with the
            // delete button enabled; zero restores the plain caption and disables it.
            if (notificationList.Items.Count != notificationCount) {
                if (notificationList.Items.Count > 0) {
                    notificationsTab.Text = string.Format("{0} ({1})", i18n.T("Notifications"), notificationList.Items.Count);
                    delMsgButton.Enabled  = true;
                } else {
                    notificationsTab.Text = i18n.T("Notifications");
                    delMsgButton.Enabled  = false;
                }
            }
            notificationCount = notificationList.Items.Count;

            // Show Popup-Message for latest notifications
            if (newMessage) {
                // One balloon for all messages new in this update. Clicking it opens the
                // notifications tab.
                ShowBalloonTip(5000, i18n.T("NewMessage"), i18n.T("NewMessageLong"), ToolTipIcon.Info, delegate {
                    tabControl.SelectedTab = notificationsTab;
                    MakeVisible();
                });
            }
        }

        /// <summary>
        /// Shows the first running job in place of the connection controls, and writes each
        /// finished job to the protocol and acknowledges it once. With a null state it only
        /// restores the normal layout.
        /// </summary>
        void UpdateJobs(CardState state) {
            var job = state?.Jobs.FirstOrDefault(j => j.State == Veltanex.JobState.Running);

            // With no running job, any job panel is removed and disposed and the connection
            // controls come back.
            if (job == null) {
                Logging.Debug("No Running Job, Restoring GUI");
                if (_runningJobPanel != null) {
                    if (tableLayoutPanel4.Controls.Contains(_runningJobPanel)) {
                        tableLayoutPanel4.Controls.Remove(_runningJobPanel);
                    }
                    _runningJobPanel.Dispose();
                    _runningJobPanel = null;
                }

                tableLayoutPanel6.Visible = true;
                _runningCardJob = null;
            }

            if (state == null) {
                return;
            }

            Logging.Debug("Running Job: " + job);

            if (job != null) {
                // Create GUI for Jobs when new Job is started
                if (_runningCardJob == null || _runningCardJob.ID != job.ID) {
                    Logging.Debug("New Running Job, Switching GUI");

                    var pictureBox = new PictureBox {
                        Image = Properties.Resources.spinner,
                        Anchor = AnchorStyles.None,
                        AutoSize = true,
                        Width = 32
                    };

                    var runningText = string.Format("{0}\n\n{1}: {2}",
                        i18n.T("RunningJob"),
                        i18n.T("Description"),
                        job.ActionBabel);
                    var runningLabel = new Label
                    {
                        TextAlign = ContentAlignment.MiddleLeft,
                        AutoSize = true,
                        Text = runningText,
                        Anchor = AnchorStyles.Left
                    };

                    // A panel from an earlier job is removed from its cell and disposed before the
                    // new one takes the same cell.
                    if (_runningJobPanel != null) {
                        if (tableLayoutPanel4.Controls.Contains(_runningJobPanel)) {
                            tableLayoutPanel4.Controls.Remove(_runningJobPanel);
                        }
                        _runningJobPanel.Dispose();
                    }
                    _runningJobPanel = new DoubleBufferedLayoutPanel();
                    _runningJobPanel.Dock  = DockStyle.Fill;

                    _runningJobPanel.Paint += delegate (object sender, PaintEventArgs args) {
                        ControlPaint.DrawBorder(
                            args.Graphics,
                            _runningJobPanel.ClientRectangle,
                            Color.LightGray,
                            ButtonBorderStyle.Solid);
                    };

                    _runningJobPanel.SuspendLayout();
                    _runningJobPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
                    _runningJobPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
                    _runningJobPanel.Controls.Add(pictureBox, 0, 0);
                    _runningJobPanel.Controls.Add(runningLabel, 1, 0);
                    _runningJobPanel.ResumeLayout();

                    // The connection controls are hidden while the job panel takes cell (0,1) of
                    // tableLayoutPanel4.
                    tableLayoutPanel6.Visible = false;
                    tableLayoutPanel4.Controls.Add(_runningJobPanel, 0, 1);
                    _runningCardJob = job;

                    var panelText = string.Format("{0}:\n{1}: {2} \nJob-ID: {3}\nStart: {4}",
                        i18n.T("RunningJobShort"),
                        i18n.T("Description"),
                        job.ActionBabel,
                        job.ID,
                        job.Time);
                    addProtocol(ProtocolSeverity.INFO, panelText);
                    tabControl.SelectedTab = statusTab;
                    MakeVisible();
                }
            }

            // Job-Ack
            foreach (CardJob cardJob in state.Jobs.Where(j => j.State != Veltanex.JobState.Running && _ackedJobs.All(aj => aj.ID != j.ID))) {
                var jobText = string.Format("{0} {1}: {2} (ID: {3}, Time: {4})",
                    i18n.T("Job"),
                    cardJob.State,
                    cardJob.ActionBabel,
                    cardJob.ID,
                    cardJob.Time);

                switch (cardJob.State) {
                    case Veltanex.JobState.Failed:
                    case Veltanex.JobState.Canceled:
                        addProtocol(ProtocolSeverity.ERROR, jobText);
                        break;
                    case Veltanex.JobState.Success:
                        addProtocol(ProtocolSeverity.INFO, jobText);
                        break;
                }

                _ackedJobs.Add(cardJob);
                // While Veltanex.IsCpContext() is true, jobs are only recorded locally and not
                // acknowledged, so they are not reported again in this run.
                if (!Veltanex.IsCpContext()) {
                    Veltanex.AckJob(cardJob.ID);
                }
            }
        }

        /// <summary>
        /// Opens the full text kept in the item's Tag, in a window not owned by this form.
        /// </summary>
        void ShowFullNotification(ListViewItem listItem) {
            var notification = new Notification((string) listItem.Tag);
            notification.Show();
        }

        /// <summary>
        /// Syncs the profile grid with the card's internet networks. profileEntry equality compares
        /// ID, Name and Type, so a renamed profile is removed and added back as a new row.
        /// </summary>
        void UpdateInternetProfiles(CardState state) {
            var currentInternetProfiles = state.Networks.Where(n => n.NetworkType == CardNetwork.NetType.INTERNET);

            // The query is lazy and is run again for each Any and Except below. Each entry's ops
            // check reads latestState when it is called, so its icons and permissions follow the
            // latest update.
            var newProfiles = currentInternetProfiles.Select(net =>
                new profileEntry(net.Type, net.Name, net.ID, () =>
                    latestState.ActiveInternet.IsDisconnected() &&
                    latestState.APIVersion.SupportsProfileOps()
                )
            );

            // remove profiles not found in new list
            for (var i = 0; i < profileList.Count; ) {
                if (!newProfiles.Any(net => net.Equals(profileList[i]))) {
                    profileSource.RemoveAt(i);
                } else {
                    i++;
                }
            }

            var newValue = false;
            foreach (var net in newProfiles.Except(profileList)) {
                profileSource.Add(net);
                newValue = true;
            }

            // When the active connection reports a SIGNAL, a profile can only be created while it
            // is disconnected; otherwise only profile support and the lockdown flag matter.
            if (state.ActiveInternet.Properties.ContainsKey("SIGNAL")) {
                createConnBtn.Enabled = state.ActiveInternet.IsDisconnected() &&
                    state.APIVersion.SupportsProfileOps() &&
                    !state.SystemState.Lockdown;
            } else {
                createConnBtn.Enabled = state.APIVersion.SupportsProfileOps() &&
                    !state.SystemState.Lockdown;
            }

            // New rows are appended at the end, so the grid is sorted again by the user's chosen
            // column and direction, but only if rows were added.
            if (profileView.SortedColumn != null) {
                if (newValue) {
                    profileView.Sort(profileView.SortedColumn, profileView.SortOrder == SortOrder.Ascending
                        ? System.ComponentModel.ListSortDirection.Ascending
                        : System.ComponentModel.ListSortDirection.Descending
                    );
                }
            }
        }

        /// <summary>
        /// Shows the window with its taskbar entry, in front and in the normal state. While
        /// Veltanex.IsCpContext() is true it also keeps the window on top.
        /// </summary>
        void MakeVisible() {
            Logging.Debug("MakeVisible");
            this.ShowInTaskbar = true;
            this.Show();
            this.Invalidate();
            this.Activate();
            if (Veltanex.IsCpContext()) {
                this.TopMost = true;
            }
            this.StartPosition = FormStartPosition.CenterScreen;
            this.WindowState   = FormWindowState.Normal;
        }

        /// <summary>
        /// Minimizing raises Resize, and Main_Resize hides the window as well.
        /// </summary>
        void MakeInvisible() {
            this.WindowState   = FormWindowState.Minimized;
            this.ShowInTaskbar = false;
            this.Hide();
        }

        // opens a notification in the systray area, the click callback is optional
        void ShowBalloonTip(int timeout, string tipTitle, string tipText, ToolTipIcon tipIcon, Action clickCallback = null) {
            notifyIcon.BalloonTipTitle    = tipTitle;
            notifyIcon.BalloonTipText     = tipText;
            notifyIcon.BalloonTipIcon     = tipIcon;
            this.balloonTipCallback = clickCallback;
            notifyIcon.ShowBalloonTip(timeout);
        }

        void notifyIcon_BalloonTipClicked(object sender, EventArgs e) {
            // when there is a callback, execute it
            if (balloonTipCallback != null) {
                balloonTipCallback();
            }
        }

        void aboutToolStripMenuItem_Click(object sender, EventArgs e) {
            if (aboutForm != null) {
                return;
            }
            aboutForm = new About();
            aboutForm.ShowDialog(this);
            aboutForm.Dispose();
            aboutForm = null;
        }

        /// <summary>
        /// A pending hardware message opens the error window with it; otherwise the details window
        /// opens.
        /// </summary>
        void hardwarePicture_Click(object sender, EventArgs e) {
            if (hardwarePicture.Message != "") {
                new Error(hardwarePicture.Message, protocolBinding).Show();
            } else {
                ShowDetails();
            }
        }

        /// <summary>
        /// Priority on click: login when it is required, then rekeying when it is needed, then the
        /// error window for one or for several configuration errors, and otherwise the details
        /// window.
        /// </summary>
        void configurationPicture_Click(object sender, EventArgs e) {
            if (TestState(GuiState.AUTH_REQUIRED)) {
                ShowAuthenticateForm();
                return;
            }
            if (currentIssues.rekeyingNeeded) {
                ShowRekeyingForm();
                return;
            }
            if (configurationErrors.Any()) {
                if (configurationErrors.Count() == 1) {
                    new Error(configurationErrors.First(), protocolBinding).Show();
                } else {
                    new Error(configurationErrors.ToArray(), protocolBinding).Show();
                }
            } else {
                ShowDetails();
            }
        }

        /// <summary>
        /// A pending WISPr login takes precedence over an error message.
        /// </summary>
        void internetPicture_Click(object sender, EventArgs e) {
            if (InternetNeedsWispr()) {
                ShowWisprForm();
            } else if (HasInternetError()) {
                new Error(internetPicture.Message, protocolBinding).Show();
            } else {
                ShowDetails();
            }
        }

        void vpnPicture_Click(object sender, EventArgs e) {
            if (HasVPNError()) {
                new Error(vpnPicture.Message, protocolBinding).Show();
            } else {
                ShowDetails();
            }
        }

        void internetBox_SelectedIndexChanged(object sender, EventArgs e) {
            var network = internetBox.SelectedItem as CardNetwork;
            toolTip.SetToolTip(internetBox, network != null ? network.Name : "");
        }

        void vpnBox_SelectedIndexChanged(object sender, EventArgs e) {
            var network = vpnBox.SelectedItem as CardNetwork;
            toolTip.SetToolTip(vpnBox, network != null ? network.Name : "");
        }

        /// <summary>
        /// Only a single left click on an item's image opens the full text; double clicks are
        /// handled by notificationList_DoubleClick.
        /// </summary>
        void notificationList_MouseClick(object sender, MouseEventArgs e) {
            if (e.Button != MouseButtons.Left || e.Clicks != 1) {
                return;
            }
            var info = notificationList.HitTest(e.Location);
            if (info.Location == ListViewHitTestLocations.Image) {
                ShowFullNotification(info.Item);
            }
        }

        void notificationList_MouseMove(object sender, MouseEventArgs e) {
            var info = notificationList.HitTest(e.Location);
            if (info.Location == ListViewHitTestLocations.Image) {
                notificationList.Cursor = Cursors.Hand;
            } else {
                notificationList.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// A double click opens the full text only when exactly one item is selected.
        /// </summary>
        void notificationList_DoubleClick(object sender, EventArgs e) {
            if (notificationList.SelectedItems.Count != 1) {
                return;
            }
            ShowFullNotification(notificationList.SelectedItems[0]);
        }

        /// <summary>
        /// Acknowledges each selected message by the ID part of its key. Example: the key
        /// "42_-123456" sends "42". The item leaves the list when a later update no longer reports
        /// it.
        /// </summary>
        void delMsgButton_Click(object sender, EventArgs e) {
            if (notificationList.SelectedItems.Count == 0) {
                return;
            }
            try {
                foreach (ListViewItem item in notificationList.SelectedItems) {
                    poller.AcknowledgeNotification(item.Name.Split('_')[0]);

                    addProtocol(ProtocolSeverity.INFO, i18n.T("DeletedMessage"));
                }
            } catch (Exception ex) {
                Logging.Error("Exception while acknowledging message", ex);
            }
        }

        /// <summary>
        /// The designer turns on KeyPreview, so these shortcuts work from any control. Ctrl+D opens
        /// the details, Ctrl+Shift+X quits when allowed, Ctrl+X hides, and Ctrl+1 to Ctrl+4 select
        /// a tab.
        /// </summary>
        void Main_KeyDown(object sender, KeyEventArgs e) {
            if (!e.Control) {
                return;
            }
            if (e.KeyCode == Keys.D) { // CTRL+D
                ShowDetails();
            } else if (e.KeyCode == Keys.X) { // CTRL+X
                if (e.Shift && config.GuiAllowExit) {  // CTRL+SHIFT+X
                    closeToolStripMenuItem.PerformClick();
                } else {
                    MakeInvisible();
                }
            } else if (e.KeyCode >= Keys.D1 && e.KeyCode <= Keys.D4) { // CTRL+1,2,3,4
                // Example: Ctrl+3 gives D3 minus D1, which is 2, and selects the third tab, which
                // is notifications in the designer's order.
                tabControl.SelectedIndex = (int) e.KeyCode - (int) Keys.D1;
            }
        }

        #endregion Helper functions

        #region Transitions

        /// <summary>
        /// Sets stateChanged only when the state differs, so VisualizeMainState runs once per
        /// actual change.
        /// </summary>
        void TransitionTo(GuiState state) {
            if (state != currentState) {
                stateChanged = true;
                Logging.Debug("GUI state transition from " + currentState + " to " + state);
            }
            currentState = state;
        }

        /// <summary>
        /// True when the current state is any of those given.
        /// </summary>
        bool TestState(params GuiState[] states) {
            return states.Any(s => currentState == s);
        }

        bool GuiIsReady() {
            return currentState == GuiState.READY;
        }

        /// <summary>
        /// Changes the internet state and raises internetChanged and a protocol entry only on a
        /// real change. The protocol key is InternetStatus followed by the enum name, for example
        /// InternetStatusNOLINK. DISABLED writes nothing, and CONNECTED and WISPR_NEEDED also name
        /// the connection.
        /// </summary>
        void InternetTransitionTo(ConnectionState state, string connectionName) {
            if (state != internetState) {
                internetChanged = true;
                Logging.Debug("Internet state transition from " + internetState + " to " + state);

                switch (state) {
                    case ConnectionState.DISABLED: break;
                    case ConnectionState.DISCONNECTED:
                    case ConnectionState.CONNECTING:
                    case ConnectionState.DISCONNECTING:
                        addProtocol(ProtocolSeverity.INFO, i18n.T("InternetStatus" + state));
                        break;
                    case ConnectionState.NOLINK:
                        addProtocol(ProtocolSeverity.WARNING, i18n.T("InternetStatus" + state));
                        break;
                    default:
                        addProtocol(ProtocolSeverity.INFO, i18n.T("InternetStatus" + state) + ": " + connectionName);
                        break;
                }
            }
            internetState = state;
        }

        /// <summary>
        /// Raises internetChanged only when the text differs. Null and an empty string both skip
        /// the protocol entry, but HasInternetError treats any non-null text, including an empty
        /// one, as an error.
        /// </summary>
        void SetInternetError(string error) {
            if (internetError != error) {
                internetChanged = true;
                Logging.Debug("Setting internet error: " + error);
                if (error != null && !error.Equals("")) {
                    addProtocol(ProtocolSeverity.ERROR, i18n.T("InternetError") + ": " + i18n.T(error));
                }
                internetError = error;
            }
        }

        /// <summary>
        /// Same rules as InternetTransitionTo, with VpnStatus keys. Reaching DISCONNECTED runs the
        /// stop script, and reaching CONNECTED runs the start script and may hide the window.
        /// </summary>
        void VPNTransitionTo(ConnectionState state, string vpnName) {
            if (state != vpnState) {
                vpnChanged = true;
                Logging.Debug("VPN state transition from " + vpnState + " to " + state);
                switch (state) {
                    case ConnectionState.DISABLED:
                        break;
                    case ConnectionState.CONNECTING:
                        addProtocol(ProtocolSeverity.INFO, i18n.T("VpnStatus" + state));
                        break;
                    case ConnectionState.DISCONNECTED:
                        addProtocol(ProtocolSeverity.INFO, i18n.T("VpnStatus" + state));
                        RunVpnStopScript();
                        break;
                    case ConnectionState.DISCONNECTING:
                        addProtocol(ProtocolSeverity.INFO, i18n.T("VpnStatus" + state));
                        break;
                    case ConnectionState.CONNECTED:
                        addProtocol(ProtocolSeverity.INFO, i18n.T("VpnStatus" + state) + ": " + vpnName);
                        // Minimize when connected, for better accessibility to other programs and dashboard when suspending
                        if ((Veltanex.IsCpContext() && config.CpAutoHide) || (!Veltanex.IsCpContext() && config.GuiAutoHide)) {
                            // The background thread waits two seconds and hides the window only if
                            // the VPN is still connected, so a connection that drops at once
                            // leaves the window open.
                            var taskThread = new Thread(delegate() {
                                Thread.Sleep(2000);
                                if (VPNIsConnected()) { // Check for quick disconnect
                                    InvokeIfRequired(this, new MethodInvoker(MakeInvisible), false);
                                }
                            }) {IsBackground = true};
                            taskThread.Start();
                        }
                        RunVpnStartScript();
                        break;
                    default:
                        addProtocol(ProtocolSeverity.INFO, i18n.T("VpnStatus" + state) + ": " + vpnName);
                        break;
                }
            }
            vpnState = state;
        }

        /// <summary>
        /// Same rules as SetInternetError, for the VPN.
        /// </summary>
        void SetVPNError(string error) {
            if (vpnError != error) {
                vpnChanged = true;
                Logging.Debug("Setting VPN error: " + error);
                if (error != null && !error.Equals("")) {
                    addProtocol(ProtocolSeverity.ERROR, i18n.T("VpnError") + ": " + i18n.T(error));
                }
                vpnError = error;
            }
        }

        #endregion Transitions

        #region Accesses

        /// <summary>
        /// True for every state in which the internet button shows Cancel or Disconnect, so
        /// connectionBtn_Click stops the connection instead of starting one.
        /// </summary>
        bool HasInternetActivity() {
            return internetState == ConnectionState.CONNECTING
                || internetState == ConnectionState.CONNECTED
                || internetState == ConnectionState.NOLINK
                || internetState == ConnectionState.WISPR_NEEDED;
        }
        bool InternetIsChanging() {
            return internetState == ConnectionState.CONNECTING
                || internetState == ConnectionState.WISPR_NEEDED
                || internetState == ConnectionState.DISCONNECTING;
        }
        bool InternetIsConnected() {
            return internetState == ConnectionState.CONNECTED;
        }
        bool InternetIsConnecting() {
            return internetState == ConnectionState.CONNECTING
                || internetState == ConnectionState.WISPR_NEEDED
                || internetState == ConnectionState.NOLINK;
        }
        bool InternetNeedsWispr() {
            return internetState == ConnectionState.WISPR_NEEDED;
        }
        bool HasInternetError() {
            return internetError != null;
        }
        /// <summary>
        /// The internet controls are available unless the VPN is connecting or disconnecting; an
        /// internet connection that is still connecting keeps them available, so the Cancel button
        /// stays usable.
        /// </summary>
        bool InternetControlsAvailable() {
            return InternetIsConnecting() || !VPNIsChanging();
        }

        bool HasVPNActivity() {
            return vpnState == ConnectionState.CONNECTING
                || vpnState == ConnectionState.CONNECTED;
        }
        bool VPNIsChanging() {
            return vpnState == ConnectionState.CONNECTING
                || vpnState == ConnectionState.DISCONNECTING;
        }
        bool VPNIsConnected() {
            return vpnState == ConnectionState.CONNECTED;
        }
        bool VPNIsConnecting() {
            return vpnState == ConnectionState.CONNECTING;
        }
        bool HasVPNError() {
            return vpnError != null;
        }

        /// <summary>
        /// Reads the last serviceState, so it is false until the poller has reported successful
        /// machine authentication.
        /// </summary>
        bool VPNControlsAvailable() {
            return serviceState.machineAuth && !InternetIsChanging();
        }

        /// <summary>
        /// Names the active internet connection for protocol entries. With no active reference it
        /// falls back to the user's selection, and otherwise it looks the reference up in the
        /// card's networks. It returns an empty string for a null state or an unknown reference.
        /// </summary>
        string CurrentInternet(CardState state) {
            if (state == null) { return ""; }
            string currentRef = state.ActiveInternet.Ref;
            if (currentRef == "" && selectedInternet != null) {
                return selectedInternet.Name;
            }

            List<CardNetwork> list = state.Networks
                .Where(a => a.ID == currentRef)
                .ToList();
            if (list.Count >= 1) {
                return list.First().Name;
            }
            return "";
        }
        /// <summary>
        /// Same lookup as CurrentInternet, over the VPN list and selectedVpn.
        /// </summary>
        string CurrentVPN(CardState state) {
            if (state == null) { return ""; }
            string currentRef = state.ActiveVpn.Ref;
            if (currentRef == "" && selectedVpn != null) {
                return selectedVpn.Name;
            }

            List<CardNetwork> list = state.VPNs
                .Where(a => a.ID == currentRef)
                .ToList();
            if (list.Count >= 1) {
                return list.First().Name;
            }
            return "";
        }

        #endregion Accesses

        #region Additional Functions

        /// <summary>
        /// Can be called from any thread: the entry is added on the UI thread, and the grid is then
        /// sorted again by the date column. The current direction is kept, and an unsorted grid is
        /// sorted descending.
        /// </summary>
        void addProtocol(ProtocolSeverity severity, string msg) {
            InvokeIfRequired(this, (MethodInvoker) delegate {
                Logging.Info("Add Protocol: " + severity + " " + msg);
                protocolBinding.Add(new ProtocolEntry(severity, msg));
                protocolView.Sort(protocolView.Columns[1], protocolView.SortOrder == SortOrder.Ascending
                    ? System.ComponentModel.ListSortDirection.Ascending
                    : System.ComponentModel.ListSortDirection.Descending
                );
            },false);
        }

        /// <summary>
        /// Cuts by characters, so a 70-character text keeps its first 63 and a shorter text comes
        /// back unchanged.
        /// </summary>
        public static string Truncate(string value, int maxLength) {
            return new string(value.Take(maxLength).ToArray());
        }

        /// <summary>
        ///     Deletes the currently selected VPN-Profile
        /// </summary>
        void deleteProfile(profileEntry entry) {
            // Blocked while the card reports rekeying; otherwise the deletion runs after a
            // confirmation. The form is disabled while poller.DeleteProfile runs on a new thread,
            // and re-enabled on the UI thread once the answer arrives.
            if (latestState.SystemState.Rekey) {
                MessageBox.Show(i18n.T("BlockedWhileRekeying"),
                                i18n.T("BlockedCaption"),
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var name = entry.Name;
            if (MessageBox.Show(i18n.T("ConfirmDelete", name),
                                i18n.T("ConfirmDeleteCaption"),
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) {
                return;
            }

            this.Cursor  = Cursors.WaitCursor;
            this.Enabled = false;

            new Thread(delegate () {
                String resp = poller.DeleteProfile(entry.GetID());

                InvokeIfRequired(this, (Action) delegate {
                    this.Cursor  = Cursors.Default;
                    this.Enabled = true;

                    // Only the exact answer Successful counts as success; any other text is
                    // reported as a failure.
                    if (resp == "Successful") {
                        addProtocol(ProtocolSeverity.INFO, i18n.T("ProfileDeletionSuccessful", name));
                    } else {
                        MessageBox.Show(i18n.T("ProfileDeletionFailed"),
                                        i18n.T("Failure"),
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                        addProtocol(ProtocolSeverity.ERROR, i18n.T("ProfileDeletionFailedShort", name));
                    }
                }, false);
            }).Start();
        }

        /// <summary>
        /// Loads the profile's parameters synchronously and opens the wizard with them. The
        /// wizard's delegate sends the edited parameters to poller.EditProfile, reports the result
        /// on the UI thread and then closes the wizard. A response starting with Successful counts
        /// as success.
        /// </summary>
        void editProfile(profileEntry entry) {
            if (latestState.SystemState.Rekey) {
                MessageBox.Show(
                    i18n.T("BlockedWhileRekeying"),
                    i18n.T("BlockedCaption"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                return;
            }

            var id        = entry.GetID();
            var name      = entry.Name;
            var connArgs = Veltanex.GetProfileParams(id);

            // A null or empty parameter set stops the edit before the wizard opens.
            if (connArgs == null || connArgs.Count == 0) {
                Logging.Error("Couldn't get params for profile " + id);
                MessageBox.Show(
                    i18n.T("ProfileParamsFailed"),
                    i18n.T("Failure"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                addProtocol(ProtocolSeverity.ERROR, i18n.T("ProfileParamsFailed"));
                return;
            }

            var wizard = new ProfileWizard(i18n.T("EditProfileCaption", entry.Name), connArgs, delegate(ProfileWizard form, Dictionary<string, string> connArgs_) {
                string resp = poller.EditProfile(id, connArgs_);

                InvokeIfRequired(this, (Action) delegate {
                    if (!resp.StartsWith("Successful")) {
                        Logging.Error("Profile editing failed, response: " + resp);
                        MessageBox.Show(
                            i18n.T("ProfileEditingFailed", name),
                            i18n.T("Failure"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error
                        );
                        addProtocol(ProtocolSeverity.ERROR, i18n.T("ProfileEditingFailedShort", name));
                    } else {
                        addProtocol(ProtocolSeverity.INFO, i18n.T("ProfileEditingSuccessful", name));
                    }
                },false);

                // Closes the wizard after the result has been queued for display. Mono closes no
                // disabled form, so it is enabled first.
                InvokeIfRequired(form, new Action(() => { form.Enabled = true; form.Close(); }), false);
            });

            wizard.ShowDialog();
            wizard.Dispose();
        }

        /// <summary>
        ///     Instantiates the VPN-Wizard and creates a new profile
        /// </summary>
        void createProfile() {
            // Opens an empty wizard and creates the profile from its parameters. A response of the
            // form "Successful <id>" counts as success, and the new ID then selects the matching
            // grid row.
            if (latestState.SystemState.Rekey) {
                MessageBox.Show(
                    i18n.T("BlockedWhileRekeying"),
                    i18n.T("BlockedCaption"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information
                );
                return;
            }

            var wizard = new ProfileWizard(i18n.T("new"), null, delegate(ProfileWizard form, Dictionary<string, string> connArgs) {
                string resp = poller.CreateProfile(connArgs);
                InvokeIfRequired(this, (Action) delegate {
                    if (!resp.StartsWith("Successful")) {
                        Logging.Error("Profile creation failed, response: " + resp);
                        MessageBox.Show(
                            i18n.T("ProfileCreationFailed"),
                            i18n.T("Failure"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error
                        );
                        addProtocol(ProtocolSeverity.ERROR, i18n.T("ProfileCreationFailedShort"));
                    } else {
                        addProtocol(ProtocolSeverity.INFO, i18n.T("ProfileCreationSuccessful",
                            connArgs["profile_name"]));

                        // Example: the answer "Successful 17" yields the ID "17". Only rows
                        // already in profileView are checked, so a row added by a later update is
                        // not selected here.
                        var newIdForProfile = resp.Substring("Successful ".Length);

                        // pre-select new connection in list
                        foreach (DataGridViewRow dataGridViewRow in profileView.Rows) {
                            dataGridViewRow.Selected = ((profileEntry)dataGridViewRow.DataBoundItem).HasID(newIdForProfile);
                        }
                    }

                },false);
                InvokeIfRequired(form, new Action(() => { form.Enabled = true; form.Close(); }), false);
            });

            wizard.ShowDialog();
            wizard.Dispose();
        }

        void createConnBtn_Click(object sender, EventArgs e) {
            createProfile();
        }

        /// <summary>
        /// Clicks on the edit or delete icons act only when the profile allows it. The row index is
        /// used directly as an index into profileList.
        /// </summary>
        void profileView_CellContentClick(object sender, DataGridViewCellEventArgs e) {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) {
                return; // only rows, no header
            }

            var column  = profileView.Columns[e.ColumnIndex];
            var profile = profileList[e.RowIndex];

            if (column.DataPropertyName == "DeleteImage" && profile.CanDelete()) {
                deleteProfile(profile);
            } else if (column.DataPropertyName == "EditImage" && profile.CanEdit()) {
                editProfile(profile);
            }
        }

        /// <summary>
        /// A double click on a row edits the profile when editing is allowed.
        /// </summary>
        void profileView_CellDoubleClick(object sender, DataGridViewCellEventArgs e) {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) {
                return; // only rows, no header
            }
            var profile = profileList[e.RowIndex];
            if (!profile.CanEdit()) {
                return;
            }
            editProfile(profile);
        }

        /// <summary>
        /// The hand cursor shows only over an edit or delete icon that is active; CellMouseLeave
        /// restores the default cursor.
        /// </summary>
        void profileView_CellMouseEnter(object sender, DataGridViewCellEventArgs e) {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) {
                return; // only rows, no header
            }

            var profile = profileList[e.RowIndex];
            var column  = profileView.Columns[e.ColumnIndex];
            if (column.DataPropertyName == "DeleteImage" && profile.CanDelete() ||
                column.DataPropertyName == "EditImage" && profile.CanEdit()) {
                profileView.Cursor = Cursors.Hand;
            }
        }

        void profileView_CellMouseLeave(object sender, DataGridViewCellEventArgs e) {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) {
                return; // only rows, no header
            }
            profileView.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Delete removes and Return edits the first selected profile, each only when the profile
        /// allows it.
        /// </summary>
        void profileView_KeyDown(object sender, KeyEventArgs e) {
            if (profileView.SelectedRows.Count == 0) {
                return;
            }
            var profile = profileList[profileView.SelectedRows[0].Index];
            if (e.KeyCode == Keys.Delete && profile.CanDelete()) {
                deleteProfile(profile);
            } else if (e.KeyCode == Keys.Return && profile.CanEdit()) {
                editProfile(profile);
            }
        }

        void changePINToolStripMenuItem_Click(object sender, EventArgs e) {
            ShowChangePinForm();
        }

        /// <summary>
        /// Explains once per run why profiles cannot be managed, the first time the profiles tab is
        /// opened with an API version that does not support profile operations.
        /// </summary>
        void tabControl_SelectedIndexChanged(object sender, EventArgs e) {
            if (tabControl.SelectedTab == profilesTab &&
                latestState != null &&
                !latestState.APIVersion.SupportsProfileOps() &&
                !versionNotificationShown)
            {
                MessageBox.Show(i18n.T("no_profile_ops_long"),
                                i18n.T("no_profile_ops"),
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                versionNotificationShown = true;
            }
        }

        #endregion

        #region VPN scripts

        /// <summary>
        /// Only one script thread runs at a time: a running one is aborted and joined before the
        /// start script begins.
        /// </summary>
        void RunVpnStartScript() {
            if (scriptThread != null && scriptThread.IsAlive) {
                Logging.Info("Stopping running script thread");
                scriptThread.Abort();
                scriptThread.Join();
            }
            scriptThread = new Thread(RunScript) { IsBackground = true };
            scriptThread.Start("StartVpn");
        }

        /// <summary>
        /// Same as RunVpnStartScript, but runs the stop command.
        /// </summary>
        void RunVpnStopScript() {
            if (scriptThread != null && scriptThread.IsAlive) {
                Logging.Info("Stopping running script thread");
                scriptThread.Abort();
                scriptThread.Join();
            }
            scriptThread = new Thread(RunScript) { IsBackground = true };
            scriptThread.Start("StopVpn");
        }

        /// <summary>
        /// Example: the type StartVpn, the command "net use", exit code 1 and no output give
        /// "Executed StartVpn 'net use' with Exitcode: '1'" followed by "none" for both output and
        /// error.
        /// </summary>
        static string ScriptReport(object type, string command, int exitCode, string output, string error) {
            return string.Format("Executed {0} '{1}' with Exitcode: '{2}'\nCommand-Output: {3}\nCommand-Error: {4}",
                type,
                command,
                exitCode,
                string.IsNullOrEmpty(output) ? "none" : output,
                string.IsNullOrEmpty(error) ? "none" : error);
        }

        /// <summary>
        /// Runs the configured start or stop command through cmd.exe on the script thread. It does
        /// nothing while Veltanex.IsCpContext() is true or when the command is empty. The outcome
        /// is logged with ScriptReport and added to the protocol, and any failure is also shown in
        /// a message box on the UI thread.
        /// </summary>
        void RunScript(object type) {
            Process process = null;
            string error    = string.Empty;
            string output   = string.Empty;
            // Stays 255 in the report when the process never started or its exit code could not be
            // read.
            int exitCode    = 255;
            string command  = string.Empty;

            if (Veltanex.IsCpContext()) {
                return;
            }

            switch (type.ToString()) {
                case "StartVpn":
                    command = config.GuiOnVpnStart;
                    break;
                case "StopVpn":
                    command = config.GuiOnVpnStop;
                    break;
                default:
                    Logging.Error("Invalid Script Arg: " + type);
                    return;
            }

            if (command == "") {
                Logging.Debug("Empty " + type + "Script. returning...");
                return;
            }

            try {
                process = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + command) {
                    CreateNoWindow         = true,
                    UseShellExecute        = false,
                    RedirectStandardError  = true,
                    RedirectStandardOutput = true
                });

                // Both pipes are read while the script runs, so a script with much output does not
                // wait on a full pipe while this thread waits for its end.
                var outputRead = process.StandardOutput.ReadToEndAsync();
                var errorRead  = process.StandardError.ReadToEndAsync();

                // A non-zero ScriptTimeout is passed to WaitForExit as milliseconds; 0 waits until
                // the script ends.
                int timeout = config.ScriptTimeout;
                if (timeout != 0) {
                    Logging.Debug("Using ScriptTimeout: " + timeout);
                    process.WaitForExit(timeout);
                } else {
                    process.WaitForExit();
                }

                output   = outputRead.Result;
                error    = errorRead.Result;
                exitCode = process.ExitCode;

                if (exitCode == 0) {
                    Logging.Info(ScriptReport(type, command, exitCode, output, error));
                    addProtocol(ProtocolSeverity.INFO, i18n.T("ScriptSuccess", type));
                } else {
                    Logging.Error(ScriptReport(type, command, exitCode, output, error));
                    addProtocol(ProtocolSeverity.ERROR, i18n.T("ScriptError", type));
                    InvokeIfRequired(this, (MethodInvoker) delegate {
                        MessageBox.Show(this,
                                        i18n.T("ScriptError", type) + ":\n\n" + error,
                                        i18n.T("ScriptError", type),
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }, false);
                }
                process.Close();
            } catch (ThreadAbortException) {
                Logging.Debug("ThreadAbortException");
                if (process != null) process.Close();
            } catch (Exception ex) {
                Logging.Error("Error Running Command", ex);
                Logging.Error(ScriptReport(type, command, exitCode, output, error));
                addProtocol(ProtocolSeverity.ERROR, i18n.T("ScriptError", type));
                InvokeIfRequired(this, (MethodInvoker) delegate {
                    MessageBox.Show(this,
                                    i18n.T("ScriptError", type) + ":\n\n" + ex.Message,
                                    i18n.T("ScriptError", type),
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                }, false);

                // process is null when Process.Start itself threw; the resulting exception is
                // caught and logged here like any other cleanup error.
                try {
                    process.Kill();
                    process.Close();
                } catch (Exception cleanupEx) {
                    Logging.Error(string.Format("Error cleaning up process '{0}'", command), cleanupEx);
                }
            }
        }

        #endregion VPN scripts

        #region desired state attributes

        // main state
        volatile GuiState currentState;

        // issue state
        struct Issues {
            /// <summary>
            /// Problems that are independent of the main state. stateUpdated recomputes them on
            /// every update, except authFailed, which the authFailed handler sets.
            /// </summary>
            public bool authRequired;
            public bool authFailed;
            public bool machineAuthFailed;
            public bool rekeyingNeeded;
            public bool noProfileOps;
            public override string ToString() {
                // An anonymous function inside a struct cannot capture this, so the lambda below
                // reads a copy. Example output: "authRequired=True, authFailed=False,
                // machineAuthFailed=False, rekeyingNeeded=False, noProfileOps=False".
                Issues this_ = this;
                return string.Join(", ",
                    this.GetType().GetFields()
                        .Select(fi => string.Format("{0}={1}", fi.Name, fi.GetValue(this_))));
            }
        };
        /// <summary>
        /// A value-type field, so the assignments through currentIssues change it in place, while
        /// copies such as prevIssues stay unchanged.
        /// </summary>
        Issues currentIssues;

        /// <summary>
        /// Set by the poller's force events. While set, stateUpdated leaves the corresponding
        /// connection state as it was forced.
        /// </summary>
        volatile bool internetLocked;
        volatile bool vpnLocked;

        /// <summary>
        /// Null means no error. The text is translated for the tooltip and the protocol, and shown
        /// raw on the picture.
        /// </summary>
        volatile string internetError;
        volatile string vpnError;

        /// <summary>
        /// Tray icon and text for the main state, set by VisualizeMainState and used by
        /// UpdateNotifyIcon when nothing more specific applies.
        /// </summary>
        volatile Icon serviceIcon;
        volatile string serviceStatus;
        /// <summary>
        /// Tray icon and text for the current issues. VisualizeIssues resets them on every pass,
        /// and UpdateNotifyIcon uses them only when both are set.
        /// </summary>
        volatile Icon issueIcon;
        volatile string issueStatus;

        /// <summary>
        /// Set when a login was postponed because the window was minimized; Main_Resize shows it
        /// once the window is restored.
        /// </summary>
        bool authPending;
        /// <summary>
        /// Callback of the most recent balloon, run by notifyIcon_BalloonTipClicked.
        /// </summary>
        Action balloonTipCallback;

        #endregion desired state attributes

        /// <summary>
        /// Thread running the current VPN script, so that the next script can abort and join it
        /// first.
        /// </summary>
        Thread scriptThread;

        #region Types

        // row of the profile list
        struct profileEntry {
            /// <summary>
            /// Profiles whose ID starts with center_ can be neither edited nor deleted, and no
            /// profile can while Veltanex.IsCpContext() is true.
            /// </summary>
            string ID;
            /// <summary>
            /// Evaluated on every CanEdit or CanDelete call, so the icons and permissions follow
            /// the card state current at that moment.
            /// </summary>
            Func<bool> opsSupported;

            public string Type { get; private set; }
            public string Name { get; private set; }

            /// <summary>
            /// The grid reads this image through the editColumn binding, and it turns grey when
            /// editing is not allowed.
            /// </summary>
            public Image EditImage {
                get {
                    if (CanEdit()) {
                        return Properties.Resources.configure_16;
                    }
                    return Properties.Resources.configure_16_grey;
                }
                private set {
                }
            }

            public Image DeleteImage {
                get {
                    if (CanDelete()) {
                        return Properties.Resources.trash_16;
                    }
                    return Properties.Resources.trash_16_grey;
                }
                private set {
                }
            }

            /// <summary>
            /// Calling this() first clears every field, which a struct constructor must do before
            /// it assigns auto-properties.
            /// </summary>
            public profileEntry(string type, string name, string id, Func<bool> opsSupported) : this() {
                Type = type;
                Name = name;
                ID   = id;
                this.opsSupported = opsSupported;
            }

            public bool HasID(string id) {
                return ID == id;
            }

            public string GetID() {
                return ID;
            }

            public bool CanDelete() {
                return opsSupported() && !ID.StartsWith("center_") && !Veltanex.IsCpContext();
            }

            public bool CanEdit() {
                return opsSupported() && !ID.StartsWith("center_") && !Veltanex.IsCpContext();
            }

            /// <summary>
            /// Equality compares only ID, Name and Type, ignoring the ops delegate, so the entries
            /// built fresh on each update match the rows already in the list.
            /// </summary>
            public override bool Equals(object obj) {
                if (obj.GetType() != typeof(profileEntry)) {
                    return false;
                }
                var other = (profileEntry) obj;
                return other.ID == ID && other.Name == Name && other.Type == Type;
            }

            /// <summary>
            /// Hashes the same three values that Equals compares, as Except in
            /// UpdateInternetProfiles needs.
            /// </summary>
            public override int GetHashCode() {
                return Tuple.Create(ID, Name, Type).GetHashCode();
            }
        }

        /// <summary>
        /// DISABLED means unusable because the GUI is not ready, as opposed to DISCONNECTED. The
        /// member names are part of the translation keys built in the transitions (for example
        /// VpnStatusCONNECTED), so renaming a member changes the key it looks up.
        /// </summary>
        enum ConnectionState {
            DISCONNECTED  = 0,
            CONNECTING    = 1,
            CONNECTED     = 2,
            DISCONNECTING = 3,
            DISABLED      = 4,
            WISPR_NEEDED  = 5,
            NOLINK        = 6
        }

        /// <summary>
        /// stateUpdated checks the conditions behind the first five values in the same order as the
        /// numbers here, and stops at the first one that fails; RESUME is only set by the power
        /// handler.
        /// </summary>
        enum GuiState {
            NO_SERVICE           = 0,
            NO_VELTANEX          = 1,
            VELTANEX_UNREACHABLE = 2,
            AUTH_REQUIRED        = 3,
            RESUME               = 4,
            READY                = 5
        }

        #endregion Types
    }
}
