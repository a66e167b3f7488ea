/*
 * Polls a local service on a background thread and publishes its state to subscribers. Each poll
 * calls the static Veltanex API in a fixed order, fills a chain of ServiceState flags and, once
 * authenticated, reads a CardState, then raises StateUpdated with both. Login, WISPr login,
 * logout, connection start/stop and profile changes call the service, mostly on their own
 * background thread, and then poll at once so subscribers need not wait for the next interval.
 * pollerUpdate is serialized through updateRunning under updateLock, and isinitial tells the
 * service when a poll is the first after Start or a power resume. Connection start and stop
 * coordinate by aborting each other's thread and waiting for it to end.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Win32;

namespace veltanex {

    public class VeltanexServicePoller {

        /// <summary>
        /// Reused for every poll; each pollerUpdate overwrites its fields and raises StateUpdated
        /// with it.
        /// </summary>
        private ServiceState serviceState = new ServiceState();


        // Persistent state
        public string LoginResponse { get; private set; }

        // Delegates

        public delegate void VeltanexMessageHandler(string message);
        /// <summary>
        /// The card state passed along is the last one an authenticated poll read; it is not
        /// cleared when a later poll finds auth false.
        /// </summary>
        public delegate void VeltanexStateHandler(ServiceState serviceState, CardState cardState);
        public delegate void VeltanexErrorHandler(Exception e);
        /// <summary>
        /// Connection methods raise these with a state string and true before their service call,
        /// and with null and false once that call returns or throws.
        /// </summary>
        public delegate void VeltanexForceConnStateHandler(string state, bool @lock);


        // Events

        public event VeltanexMessageHandler AuthFailed;
        public event Action AuthSucceed;

        /// <summary>
        /// Receives either an error message taken from the card state or the literal "WisprError".
        /// </summary>
        public event VeltanexMessageHandler WisprFailed;
        public event Action WisprSucceed;

        public event VeltanexMessageHandler MachineAuthUnconfigured;
        public event VeltanexForceConnStateHandler ForceInternetState;
        public event VeltanexForceConnStateHandler ForceVPNState;
        /// <summary>
        /// Raised only from pollerUpdate's catch; exceptions in the auth, WISPr and connection
        /// threads are only logged.
        /// </summary>
        public event VeltanexErrorHandler ErrorOccured;

        public event VeltanexStateHandler StateUpdated;


        /// <summary>
        /// pollerLoop copies PollingInterval when a loop starts, so a later change to it takes
        /// effect only after Stop and Start.
        /// </summary>
        VeltanexConfig config;

        bool run;

        /// <summary>
        /// Sent to AuthStatus and to the card state command. Set by Start and on power resume,
        /// cleared only after a card state read succeeds, so a failed read is retried as initial.
        /// </summary>
        private bool isinitial = true;

        // Threads
        Thread pollingThread;
        /// <summary>
        /// Each thread field holds the last thread started for that job; the IsAlive checks on them
        /// keep at most one running per job.
        /// </summary>
        Thread authThread;
        Thread wisprThread;
        Thread stopConnectionThread;
        Thread startConnectionThread;

        /// <summary>
        /// Written only by pollerUpdate, but read without locking by the WISPr and VPN waits on
        /// other threads.
        /// </summary>
        CardState latestState;

        /// <summary>
        /// Volatile because pollerUpdate's finally clears it outside the lock while another thread
        /// spins on it inside the lock.
        /// </summary>
        volatile bool updateRunning = false;
        readonly object updateLock = new object();

        /// <summary>
        /// Only creates the polling thread; nothing polls until Start.
        /// </summary>
        public VeltanexServicePoller() {

            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEventsOnPowerModeChanged;

            config = VeltanexConfig.GetConfig("");

            // Init threads
            pollingThread = new Thread(() => pollerLoop());
            // A background thread does not keep the process alive when the other threads end.
            pollingThread.IsBackground = true;


            LoginResponse = "";
        }

        private void SystemEventsOnPowerModeChanged(object sender, PowerModeChangedEventArgs powerModeChangedEventArgs) {
            Logging.Debug("VeltanexServicePoller SystemEventsOnPowerModeChanged: " + powerModeChangedEventArgs.Mode);
            // The next poll then passes isinitial as true.
            if (powerModeChangedEventArgs.Mode == PowerModes.Resume) {
                isinitial = true;
            }
        }

        /// <summary>
        /// Starts Background Polling thread
        /// </summary>
        public void Start() {
            Logging.Debug("Starting Poller");
            if (run) {
                Logging.Debug("Poller already running");
                return;
            }
            run = true;
            isinitial = true;
            // A poller stopped before gets a new thread: a finished one cannot start again.
            if ((pollingThread.ThreadState & ThreadState.Unstarted) == 0) {
                pollingThread = new Thread(() => pollerLoop());
                pollingThread.IsBackground = true;
            }
            pollingThread.Start();
        }

        /// <summary>
        /// Stops Background Polling thread
        /// </summary>
        public void Stop() {
            Logging.Debug("Stopping Poller");
            if (!run) {
                Logging.Debug("Poller not running");
                return;
            }
            // This only clears the flag. The loop ends after its current poll and sleep; a Start
            // meanwhile gives the poller a new thread, and the old loop ends all the same.
            run = false;
        }

        /// <summary>
        /// Poller thread loop
        /// </summary>
        private void pollerLoop() {
            int pollingInterval = config.PollingInterval;
            // The identity check ends an old loop once Start has replaced pollingThread, even
            // though run is true again.
            while (run && pollingThread == Thread.CurrentThread) {

                Logging.Debug("Polling");
                pollerUpdate();

                // The interval is in milliseconds; the first poll runs as soon as the loop starts.
                System.Threading.Thread.Sleep(pollingInterval);
            }
        }

        /// <summary>
        /// Updates serviceState and cardState variables
        /// Raises StateUpdated event with latest data
        /// </summary>
        private void pollerUpdate() {

            // Check for nested pollerUpdate which will cause a deadlock
            if (updateRunning && new System.Diagnostics.StackTrace().GetFrames().Count(f => f.GetMethod().Name == "pollerUpdate") > 1) {
                // Reached when this thread is already inside pollerUpdate, as when a StateUpdated
                // handler calls Logout. The stack then holds the outer frame and this one (2 > 1),
                // and waiting on the flag the outer call holds would never end.
                Logging.Error("Detected poller deadlock! Skipping nested polling.");
                return;
            }

            // Waits for any other caller to finish before taking the flag. The lock makes the check
            // and the set one step, so only one of two threads that both see false enters.
            lock (updateLock) {
                // The waiter sleeps while holding the lock, so further callers queue on the lock
                // rather than on the flag.
                while (updateRunning) { System.Threading.Thread.Sleep(100); }
                updateRunning = true;
            }

            // The flag is released in any case: a caller aborted while it polls (a connection
            // start that a stop cancels) or a failing StateUpdated handler would otherwise leave it
            // set, and every later pollerUpdate would wait forever in the loop above.
            try {

                // When a service call throws, StateUpdated still fires: flags set before the
                // failure hold new values, later ones keep the previous poll's values.
                try {

                    // technical
                    serviceState.service = (Veltanex.IsTestEnv() || Veltanex.ServiceIsRunning()) && Veltanex.ServiceResponding();
                    // Each flag needs the one before it, and && skips the remaining service calls.
                    // If ServiceResponding is false, Connected, Reachable, AuthStatus and
                    // MachineAuthStatus are not called and every flag is false. A test environment
                    // skips only the running check, not the responding one.
                    serviceState.connected = serviceState.service && Veltanex.Connected();
                    serviceState.reachable = serviceState.connected && Veltanex.Reachable();
                    serviceState.auth = serviceState.reachable && Veltanex.AuthStatus(isinitial);
                    // Any status text other than exactly "FAILED" counts as machine auth.
                    serviceState.machineAuth = serviceState.auth && Veltanex.MachineAuthStatus() != "FAILED";
                    Logging.Debug("Service state: " + serviceState.ToString());
                    // read out card state
                    if (serviceState.auth) {
                        // Bool concatenation yields "True" or "False", e.g.
                        // "full_state_object&isinitial=True".
                        latestState = CardState.deserializeFromBase64(Veltanex.PassCommand("full_state_object&isinitial=" + isinitial, 1f));
                        isinitial = false;
                    }
                }
                catch (Exception e) {
                    this.RaiseErrorOccured(e);
                    Logging.Error("Error while polling", e);
                }
            

                // call event with data
                RaiseStateUpdated(serviceState, latestState);
            }
            finally {
                updateRunning = false;
            }
        }

        /// <summary>
        /// Calls OnStateUpdated event handler with latest data, but doesn't poll
        /// </summary>
        private void softRefresh() {
            RaiseStateUpdated(serviceState, latestState);
        }
        #region Auth

        /// <summary>
        /// Start authentication. Starts thread, authenticates asynchronously
        /// </summary>
        /// <param name="login">CardID</param>
        /// <param name="passwd">Password</param>
        public void StartAuth(string login, string passwd) {
            Logging.Debug("Starting auth");
            // A second call while a login runs is only logged and dropped; its credentials are not
            // kept.
            if (authThread != null && authThread.IsAlive) {
                Logging.Debug("Auth Failed: Login is already running");
                return;
            }
            authThread = new Thread(() => this.DoAuth(login, passwd));
            authThread.IsBackground = true;
            authThread.Start();
        }

        /// <summary>
        /// Does nothing, not even the logout, when no auth thread is alive; if Abort throws, Logout
        /// is skipped too.
        /// </summary>
        public void AbortAuth() {
            Logging.Debug("Aborting auth");
            if (authThread != null && authThread.IsAlive) {
                try {
                    authThread.Abort();
                    Veltanex.Logout();
                }
                catch (Exception e) {
                    Logging.Error("Error while stopping auth", e);
                }
            }
        }

        /// <summary>
        /// Performs authentification. Is called asynchronously on a thread
        /// </summary>
        /// <param name="login">CardID</param>
        /// <param name="passwd">Password</param>
        private void DoAuth(string login, string passwd) {

            Logging.Debug("Doing auth");

            // Try to login, parse output
            try {

                // Kept in LoginResponse and passed to AuthFailed, but success is judged by
                // AuthStatus, not by this text.
                LoginResponse = Veltanex.Login(login, passwd);
                
                // call event
                if (!Veltanex.AuthStatus(false)) {
                    this.RaiseAuthFailed(LoginResponse);
                }
                else {
                    this.RaiseAuthSucceed();
                }


                // Polls after the event is raised, so AuthSucceed and AuthFailed handlers run
                // before subscribers get the new state.
                pollerUpdate();
            }
            catch(Exception e) {
                // service is probably not running
                Logging.Error("Caught exception while auth", e);
            }
        }

        /// <summary>
        /// Sends Logout command through service
        /// </summary>
        /// <returns>Logout success</returns>
        public bool Logout() {

            Logging.Debug("Logout");
            // Uses the last poll's flags and returns false without polling when the service was
            // not reachable.
            if (!serviceState.reachable) {
                return false;
            }
            bool success = false;
            try {
                // Boolean.Parse accepts only true or false text in any letter case; any other
                // reply throws, is logged, and leaves success false.
                success = Boolean.Parse(Veltanex.Logout());
            } catch (Exception e){
                Logging.Error("Caught Exception while Logout", e);
            }
            Logging.Debug("Logged out: " + success);
            // Polls whether or not the logout succeeded.
            pollerUpdate();
            return success;
        }

        public bool AcknowledgeNotification(string ID) {
            try {
                // Any exception from the service yields false instead of reaching the caller.
                return Veltanex.AckNotification(ID);
            } catch (Exception e) {
                Logging.Error("Error while acknowledging notification", e);
                return false;
            }
        }

        /// <summary>
        /// starts WISPr authentication sequence
        /// </summary>
        /// <param name="login"></param>
        /// <param name="passwd"></param>
        public void StartWisprAuth(string login, string passwd) {
            Logging.Debug("Starting WISPr auth");
            // Same single-run rule as StartAuth, checked on the WISPr thread.
            if (wisprThread != null && wisprThread.IsAlive) {
                Logging.Debug("Auth Failed: Login is already running");
                return;
            }
            wisprThread = new Thread(() => this.DoWisprAuth(login, passwd));
            wisprThread.IsBackground = true;
            wisprThread.Start();
        }

        /// <summary>
        /// Aborts WISPr authentication process
        /// </summary>
        public void AbortWisprAuth() {
            // CancelWisprLogin is sent even when no WISPr thread is alive.
            Logging.Debug("Aborting WISPr auth");
            if (wisprThread != null && wisprThread.IsAlive) {
                try {
                    wisprThread.Abort();
                }
                catch (Exception e) {
                    Logging.Error("Error while stopping auth", e);
                }
            }
            // terminate pending WISPr login
            Veltanex.CancelWisprLogin();

        }

        /// <summary>
        /// Only tells the service; a running DoWisprAuth keeps waiting until the polled status
        /// leaves "sending".
        /// </summary>
        public void CancelWisprAuth() {
            Logging.Debug("Canceling WISPr auth");
            Veltanex.CancelWisprLogin();
        }

        /// <summary>
        /// Performs authentification. Is called asynchronously on a thread
        /// </summary>
        /// <param name="login">CardID</param>
        /// <param name="passwd">Password</param>
        private void DoWisprAuth(string login, string passwd) {

            Logging.Debug("Doing auth");

            // Try to login, parse output
            try {

                string response = Veltanex.WisprLogin(login, passwd);

                // A failed request ends here, so WisprFailed is raised only once.
                if (response != "sending") {
                    this.RaiseWisprFailed("WisprError");
                    return;
                }

                // Polls so latestState reflects the pending login before the wait loop first reads
                // it.
                pollerUpdate(); 

                // wait for user input
                while (latestState.ActiveInternet.GetWISPrStatus() == "sending") {
                    // The loop only reads latestState, which changes when the polling thread or
                    // another caller runs pollerUpdate, so it ends only while polling continues.
                    Thread.Sleep(500);
                }

                // A WISPR_BABEL error is preferred over a WISPR one; with neither, the generic
                // "WisprError" is sent.
                CardError err = latestState.Errors.FirstOrDefault(e => e.Type == "WISPR_BABEL");
                if (err == null) {
                    err = latestState.Errors.FirstOrDefault(e => e.Type == "WISPR");
                }
                // Success is decided by the status alone, even when WISPr errors are listed.
                if(latestState.ActiveInternet.GetWISPrStatus() == "authenticated") {
                    this.RaiseWisprSucceed();
                }
                else if (err != null) {
                    this.RaiseWisprFailed(err.Message);
                }
                else {
                    this.RaiseWisprFailed("WisprError");
                }
            }
            catch (Exception e) {
                // service is probably not running
                Logging.Error("Caught exception while doing WISPr auth",e);
            }
        }

        #endregion

        #region Connection

        /// <summary>
        /// Starts asynchronous Thread which stops all connections
        /// backs up stopConnectionThread
        /// </summary>        
        /// <param name="type">Type of connection to stop, "internet" or "vpn"</param>
        public void StopConnection(string type, Action preStopCallback = null) {

            // A second stop request while one runs is only logged and dropped, along with its
            // callback.
            if (stopConnectionThread != null && stopConnectionThread.IsAlive) {
                Logging.Info(String.Format("Connection stop attempt already running ({0}), not starting a new one", type));
                return;
            }

            Logging.Debug("Stopping Connection " + type);

            // The stop thread aborts a running start and waits for it to end, aborts any WISPr
            // login, runs the callback, and only then asks the service to disconnect.
            stopConnectionThread = new Thread(() => {

                try {

                    if (startConnectionThread != null && startConnectionThread.IsAlive) {
                        Logging.Debug("Aborting start-connection thread");
                        startConnectionThread.Abort();

                        // Waiting lets the start thread's finally blocks clear the forced state,
                        // and keeps that thread from issuing a connect after the stop.
                        while (startConnectionThread.IsAlive) {
                            Logging.Debug("startConnectionThread still alive");
                            Thread.Sleep(100);
                        }
                    }
                    if (wisprThread != null && wisprThread.IsAlive) {
                        this.AbortWisprAuth();
                    }

                    // Cleanup
                    if (preStopCallback != null) {
                        // Runs on the stop thread; if it throws, the exception is logged and the
                        // disconnect is skipped.
                        preStopCallback();
                    }

                    // Any other type string leaves only the aborts and the callback done.
                    if (type == "internet") {
                        this.DoStopInternet();
                    }
                    else if (type == "vpn") {
                        this.DoStopVPN();
                    }
                }
                catch (Exception e) {
                    Logging.Error("Exception in DoStopConnection", e);
                }
            });
            stopConnectionThread.IsBackground = true;
            stopConnectionThread.Start();
        }
        
        /// <summary>
        /// Backs up a startConnectionThread
        /// </summary>
        /// <param name="type">Type of connection to be started: "internet" or "vpn"</param>
        /// <param name="Ref">Profile ID</param>
        /// <param name="internetRef">Internet Profile ID for VPN</param>
        public void StartConnection(string type, string Ref, string internetRef = "") {

            // A start request while one runs is only logged and dropped.
            if (startConnectionThread != null && startConnectionThread.IsAlive) {
                Logging.Info(String.Format("Connection attempt already running ({0}: {1}), not starting a new one", type, Ref));
                return;
            }

            Logging.Debug(String.Format("Starting Connection {0} ({1})", type, Ref));

            if (stopConnectionThread != null && stopConnectionThread.IsAlive) {
                Logging.Debug("Aborting StopConnection-Thread");
                // The new start thread below waits until the aborted stop thread has ended before
                // connecting.
                stopConnectionThread.Abort();
            }

            startConnectionThread = new Thread(() => {
                try {

                    while (stopConnectionThread != null && stopConnectionThread.IsAlive) {
                        Logging.Debug("stopConnectionThread still alive");
                        Thread.Sleep(100);
                    }

                    if (type == "internet") {
                        this.DoStartInternet(Ref);
                    }
                    else if (type == "vpn") {
                        this.DoStartVPN(Ref,internetRef);
                    }
                }
                catch (Exception e) {
                    Logging.Error("Exception in DoStartConnection", e);
                }
            });
            startConnectionThread.IsBackground = true;
            startConnectionThread.Start();
        }

        /// <summary>
        /// Stops internet Connection.
        /// </summary>
        private void DoStopInternet() {

            // The lock flag stays true for the whole service call and is cleared in the finally,
            // even when the call throws.
            RaiseForceInternetState("disconnecting", true);

            string response = "";
            try {
                softRefresh();
                response = Veltanex.StopConnection("internet");
            }
            finally {
                RaiseForceInternetState(null, false);
            }

            // Only the exact reply "Disconnecting" counts as success; anything else is logged as
            // an error.
            if (response == "Disconnecting") {
                Logging.Debug("Internet disconnect under way");
            }
            else {
                Logging.Error("Internet disconnect failed, response: " + response);
            }
            // Polls whatever the reply, so subscribers see the real state after the forced one is
            // cleared.
            pollerUpdate();
        }


        /// <summary>
        /// Stops vpn Connection.
        /// </summary>
        private void DoStopVPN() {

            // Same sequence as DoStopInternet, with the VPN events and service type.
            RaiseForceVPNState("disconnecting", true);
            
            string response;
            try {
                softRefresh();
                response = Veltanex.StopConnection("vpn");
            }
            finally {
                RaiseForceVPNState(null, false);
            }

            if (response == "Disconnecting") {
                Logging.Debug("VPN disconnect under way");
            }
            else {
                Logging.Error("VPN disconnect failed, response: " + response);
            }
            pollerUpdate();
        }


        /// <summary>
        /// Starts internet connection with given profile ID
        /// </summary>
        /// <param name="Ref">ID of internet profile</param>
        private void DoStartInternet(string Ref) {

            RaiseForceInternetState("connecting", true);

            string response;
            try {
                softRefresh();
                response = Veltanex.StartConnection("internet", Ref);
            }
            finally {
                RaiseForceInternetState(null, false);
            }
            
            // Only the exact reply "Connecting" counts as under way.
            if (response == "Connecting") {
                Logging.Debug("Internet connect under way");
                // no need to change state here, polling will take care of that
            }
            else {
                Logging.Error("Internet connect failed, response: " + response);
            }
            pollerUpdate();
        }

        /// <summary>
        /// Starts vpn connection with given profile ID
        /// </summary>
        /// <param name="Ref">ID of vpn profile</param>
        /// <param name="internetRef">Internet Profile ID for VPN</param>
        private void DoStartVPN(string Ref, string internetRef = "") {

            RaiseForceVPNState("connecting", true);

            string response = string.Empty;
            try {
                // When the API version supports it and an internet profile is given, a single
                // service call brings up internet and VPN together.
                if (latestState.APIVersion.SupportsDualConnect() && !string.IsNullOrEmpty(internetRef)) {
                    response = Veltanex.StartDualConnection(internetRef, Ref);
                }
                else {
                    // create tunnel
                    if (!latestState.ActiveInternet.IsConnected()) {
                        Logging.Info("Starting Internet before starting VPN");
                        // Raises and clears the internet forced state and polls on its own, inside
                        // this method's VPN forced state.
                        this.DoStartInternet(internetRef);

                        // Waits on latestState, which the polling thread updates, until internet
                        // is no longer connecting.
                        while (latestState.ActiveInternet.IsConnecting()) {
                            Thread.Sleep(500);
                        }
                        if (!latestState.ActiveInternet.IsConnected()) {
                            Logging.Error("Internet connection failed, aborting VPN connecting");
                            // Returning here still runs the finally, but skips the final poll and
                            // the response check below.
                            return;
                        }
                    }
                    else {
                        // Update state to detect connected wispr state
                        softRefresh();
                    }
                    
                    // create VPN connection
                    response = Veltanex.StartConnection("vpn", Ref);
                }
            }
            finally {
                RaiseForceVPNState(null, false);
            }


            if (response == "Connecting") {
                Logging.Debug("VPN connect under way");
                // no need to change state here, polling will take care of that
            }
            else {
                Logging.Error("VPN connect failed, response: " + response);
            }
            pollerUpdate();
        }
        #endregion

        #region Config

        /// <summary>
        /// Service exceptions reach the caller; the poll runs only after a successful call, and the
        /// raw reply is returned.
        /// </summary>
        public string CreateProfile(Dictionary<string, string> args) {
            var response = Veltanex.CreateProfile(args);
            this.pollerUpdate();
            return response;
        }

        public string EditProfile(string id, Dictionary<string, string> args) {
            var response = Veltanex.EditProfile(id, args);
            this.pollerUpdate();
            return response;
        }

        public string DeleteProfile(string id) {
            var response = Veltanex.DeleteProfile(id);
            this.pollerUpdate();
            return response;
        }

        #endregion

        #region Event stuff

        /// <summary>
        /// Handlers run synchronously on whichever thread raises the event: the poller, an auth or
        /// WISPr thread, a connection thread, or a public method's caller.
        /// </summary>
        protected void RaiseStateUpdated(ServiceState serviceState, CardState cardState) {
            Logging.Debug("RaiseStateUpdated");
            if (this.StateUpdated != null) {
                this.StateUpdated(serviceState, cardState);
            }

        }

        protected void RaiseMachineAuthUnconfigured(string msg) {
            Logging.Debug("RaiseMachineAuthUnconfigured");
            if (this.MachineAuthUnconfigured != null) {
                this.MachineAuthUnconfigured(msg);
            }
        }

        protected void RaiseAuthSucceed() {
            Logging.Debug("RaiseAuthSucceed");
            if (this.AuthSucceed != null) {
                this.AuthSucceed();
            }

        }

        protected void RaiseAuthFailed(string msg) {
            Logging.Debug("RaiseAuthFailed");
            if (this.AuthFailed != null) {
                this.AuthFailed(msg);
            }

        }

        protected void RaiseWisprSucceed() {
            Logging.Debug("RaiseWisprSucceed");
            if (this.WisprSucceed != null) {
                this.WisprSucceed();
            }

        }

        protected void RaiseWisprFailed(string msg) {
            Logging.Debug("RaiseWisprFailed");
            if (this.WisprFailed != null) {
                this.WisprFailed(msg);
            }
        }

        /// <summary>
        /// Unlike the other raise helpers, the forced state events are not logged.
        /// </summary>
        protected void RaiseForceInternetState(string state, bool @lock) {
            if (this.ForceInternetState != null) {
                this.ForceInternetState(state, @lock);
            }
        }

        protected void RaiseForceVPNState(string state, bool @lock) {
            if (this.ForceVPNState != null) {
                this.ForceVPNState(state, @lock);
            }
        }
        /// <summary>
        /// Passes the exception to Logging.Debug as well as to subscribers.
        /// </summary>
        protected void RaiseErrorOccured(Exception e) {
            Logging.Debug("RaiseErrorOccured", e);
            if (this.ErrorOccured != null) {
                this.ErrorOccured(e);
            }
        }
        #endregion
    }

}
