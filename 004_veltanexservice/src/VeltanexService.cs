/*
 * Runs the core of a Windows service that watches a network card device, keeps one CardConnection
 * per Windows session key and answers HTTP requests through Worker threads. Start launches three
 * background loops: ServerLoop accepts requests and hands each to a Worker with this instance,
 * CheckerLoop finds the device adapter and tracks whether it is reachable, and StatePollLoop
 * refreshes every connection's state. Session change events arrive at HandleEvent, which rekeys,
 * reassigns or removes connections and starts or stops the logon UI processes. Connections is
 * shared by all of them and is locked on the dictionary itself for changes. VeltanexAdapter and
 * Reachable are written by CheckerLoop and read by the other paths.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using veltanex;
using Microsoft.Win32;
using Topshelf;
using Topshelf.Logging;

#endregion

namespace veltanex_service
{
    /// <summary>
    /// Holds the whole service state; the HTTP workers receive this instance, so its public members
    /// are what request handling can reach.
    /// </summary>
    class VeltanexService
    {
        #region Win32 Structs / Enums / Methods
        // http://msdn.microsoft.com/en-us/library/windows/desktop/ms682621.aspx
        internal struct WTS_SESSION_INFO
        {
            /// <summary>
            /// The fields are read by Marshal.PtrToStructure in declaration order, so their order
            /// and types must keep the native layout: an int id, a string pointer, then the state
            /// enum.
            /// </summary>
            public int iSessionID;

            /// <summary>
            /// Marshaled as a pointer to an ANSI string, which matches the ANSI export the runtime
            /// binds for the unsuffixed entry point under the default character set.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public String sWinsWorkstationName;

            /// <summary>
            /// Stored as an int-sized enum; WindowsSessions compares it against WTSActive to count
            /// logged-in users.
            /// </summary>
            public WTS_CONNECTSTATE_CLASS oState;

        }

        // http://msdn.microsoft.com/en-us/library/windows/desktop/aa383835.aspx
        internal struct WTS_CLIENT_ADDRESS
        {
            /// <summary>
            /// The address family value tells how to read the bytes that follow.
            /// </summary>
            public int iAddressFamily;

            /// <summary>
            /// ByValArray with SizeConst 20 inlines a fixed 20-byte buffer in the struct, so the
            /// struct size matches the native one.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] bAddress;
        }

        // http://msdn.microsoft.com/en-us/library/windows/desktop/aa383831.aspx
        internal struct WTS_CLIENT_DISPLAY
        {
            public int iHorizontalResolution;
            public int iVerticalResolution;
            public int iColorDepth;
        }

        // http://msdn.microsoft.com/en-us/library/windows/desktop/ms686718.aspx
        public enum WTS_CONNECTSTATE_CLASS
        {
            /// <summary>
            /// Values start at 0 in this order, so WTSActive is 0; the order must match the native
            /// enum because states arrive as raw numbers.
            /// </summary>
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }

        // https://msdn.microsoft.com/en-us/library/windows/desktop/ms687229(v=vs.85).aspx
        public enum WTS_INFO_CLASS
        {
            /// <summary>
            /// The numeric position is what WTSQuerySessionInformation receives, so the order
            /// matters: WTSUserName is 5 and WTSDomainName is 7, the two classes GetUserNameById
            /// asks for.
            /// </summary>
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType,
            WTSIdleTime,
            WTSLogonTime,
            WTSIncomingBytes,
            WTSOutgoingBytes,
            WTSIncomingFrames,
            WTSOutgoingFrames,
            WTSClientInfo,
            WTSSessionInfo,
            WTSConfigInfo,
            WTSValidationInfo,
            WTSSessionAddressV4,
            WTSIsRemoteSession
        }


        /// <summary>
        /// A nonzero return means success. The returned array must be released with WTSFreeMemory,
        /// and iCount gives its number of entries.
        /// </summary>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessions")]
        static extern int WTSEnumerateSessions(
            IntPtr pServer,
            [MarshalAs(UnmanagedType.U4)] Int32 iReserved,
            [MarshalAs(UnmanagedType.U4)] Int32 iVersion,
            ref IntPtr pSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref Int32 iCount);

        /// <summary>
        /// A zero server handle means the local server. A true result leaves a native buffer in
        /// pBuffer that the caller must release with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformation")]
        public static extern bool WTSQuerySessionInformation(
            System.IntPtr pServer,
            uint iSessionID,
            WTS_INFO_CLASS oInfoClass,
            out IntPtr pBuffer,
            out uint iBytesReturned);

        /// <summary>
        /// SetLastError lets a failed call be examined through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQueryUserToken(UInt32 sessionId, out IntPtr Token);

        /// <summary>
        /// Each successful enumerate or query call above needs exactly one matching free, done
        /// after its data has been copied into managed values.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        #endregion

        /// <summary>
        /// Both session-id getters return this value, and GetUserNameById maps it to "SYSTEM"
        /// without asking Windows. It equals Int32.MaxValue, the id HandleEvent uses, so all paths
        /// address the same Connections key.
        /// </summary>
        private const UInt32 CP_ID = 0x7FFFFFFF;

        public const int WTS_CURRENT_SESSION = -1;

        #region Member Variables

        /// <summary>
        /// Created and started in ServerLoop and stopped when that loop ends.
        /// </summary>
        private System.Net.HttpListener _listener;

        /// <summary>
        /// Checked at the top of each pass by all three loops. Start sets it and Stop clears it. A
        /// listener that fails to start also calls Stop, which ends the checker and poll loops as
        /// well.
        /// </summary>
        private bool _run;

        /// <summary>
        /// True only while HandleEvent runs StopAll on connections; it is reset to false right
        /// after those calls.
        /// </summary>
        public bool StopAllRunning;

        /// <summary>
        /// Guarded by locking on the list itself. ServerLoop adds each request thread and prunes
        /// finished ones before comparing the count with ServiceMaxRequests.
        /// </summary>
        private readonly List<Thread> _workerThreads;

        #endregion

        #region Properties

        /// <summary>
        /// Set by CheckerLoop after each probe. StatePollLoop skips refreshing while it is false.
        /// </summary>
        public bool Reachable { get; private set; }

        /// <summary>
        /// Set by FindVeltanex: true for a configured IP or DNS name, otherwise true only when
        /// auto-detection returns an adapter.
        /// </summary>
        public bool HardwareFound { get; private set; }

        /// <summary>
        /// Keyed by session id. Writers lock on the dictionary itself, and StatePollLoop also waits
        /// on it with Monitor.Wait, which releases the same lock.
        /// </summary>
        public Dictionary<uint, CardConnection> Connections { get; private set; }

        /// <summary>
        /// Loaded once in the constructor; the loops copy values such as PollingInterval at their
        /// start.
        /// </summary>
        public VeltanexConfig Config { get; private set; }

        #region VeltanexAdapter

        /// <summary>
        /// Null means no usable device: Connect refuses and CheckerLoop runs discovery again.
        /// CheckerLoop clears it on every pass that ends unreachable.
        /// </summary>
        public CardAdapter VeltanexAdapter { get; private set; }

        #endregion

        /// <summary>
        /// Holds the last adapter in use before VeltanexAdapter was cleared after a loss of
        /// reachability. It is kept so the previous device stays known while no new adapter is set.
        /// </summary>
        public CardAdapter OldCardAdapter { get; private set; }

        #endregion

        #region Constructor

        /// <summary>
        ///     Default Constructor for the Service Object
        /// </summary>
        public VeltanexService()
        {
            // Config is loaded before anything else because every loop and Connect read it.
            Config = VeltanexConfig.GetConfig();
            _run = true;
            Reachable = false;
            VeltanexAdapter = null;
            Connections = new Dictionary<uint, CardConnection>();
            _workerThreads = new List<Thread>();
            StopAllRunning = false;
            // SystemEvents is static, so this subscription keeps the service object referenced for
            // as long as it stays attached.
            SystemEvents.SessionEnded += SystemEventsOnSessionEnded;
        }

        #endregion

        /// <summary>
        /// Returns the connection for the current session key, or null. If getting the id throws,
        /// it falls back to the console key but returns that entry only when it is in credential
        /// provider mode (iscp).
        /// </summary>
        public CardConnection Connection(bool iscp)
        {
            uint sessionid;
            try
            {
                // Both getters return CP_ID, so iscp changes only which getter runs; the lookup
                // key is the same either way.
                sessionid = iscp ? GetConsoleSessionId() : GetActiveSessionId();
            }
            catch (Exception exc)
            {
                try
                {
                    sessionid = GetConsoleSessionId();
                    // ContainsKey guards the indexer, which would throw on a missing key.
                    var connection = Connections.ContainsKey(sessionid) ? Connections[sessionid] : null;
                    if (connection != null && connection.iscp)
                    {
                        Logging.Debug("No Active Session but a cp-session found: " + sessionid);
                        return connection;
                    }
                }
                catch (Exception exc2)
                {
                    Logging.Debug("Error checking for cp-session", exc2);
                }

                // Reached when no credential provider connection could be used; the original
                // failure is logged, not the fallback one.
                Logging.Error("Error getting Connection", exc);
                return null;
            }
            // A session with no stored connection yields null, which callers must handle.
            if (Connections.ContainsKey(sessionid))
            {
                return Connections[sessionid];
            }
            return null;
        }

        /// <summary>
        /// Only a system shutdown triggers StopLogon; a logoff ending is logged and otherwise
        /// ignored.
        /// </summary>
        private void SystemEventsOnSessionEnded(object sender, SessionEndedEventArgs sessionEndedEventArgs)
        {
            Logging.Debug("SystemEventsOnSessionEnded: " + sessionEndedEventArgs.Reason);
            if (sessionEndedEventArgs.Reason == SessionEndReasons.SystemShutdown)
            {
                StopLogon();
            }
        }

        /// <summary>
        /// Handles a session change: it first moves matching connections under one key, then acts
        /// on the reason, and finally stops all connections if more than one Windows session is
        /// active while that is disallowed.
        /// </summary>
        public void HandleEvent(SessionChangeReasonCode reason, int id)
        {
            CardConnection connection = null;
            // id passed by the event is not reliable
            // http://sqa.stackexchange.com/questions/177/how-do-i-detect-a-windows-user-session-logoff-with-c

            id = Int32.MaxValue;
            // The incoming id has been replaced by Int32.MaxValue, equal to CP_ID, so every lookup
            // below uses the same key as Connect and Disconnect.
            uint activeid;
            try
            {
                activeid = GetActiveSessionId();
            }
            catch (Exception exc)
            {
                Logging.Debug("Error in HandleEvent " + reason.ToString(), exc);
                // activeid appears only in log messages, so this fallback affects logging and
                // nothing else.
                activeid = 255;
                //Ignore Exception
            }
            // The first lookup decides which connection the switch below works on. It is taken
            // before the rekeying loop, so it is null when the entry sits under another key.
            lock (Connections)
            {
                if (Connections.ContainsKey((uint) id))
                {
                    connection = Connections[(uint) id];
                    Logging.Debug(String.Format("SessionChangeEvent1 '{0}', ID '{1}', ActiveID '{2}', Username '{3}'", reason.ToString(), id, activeid, connection.WinUserName));
                }
                else
                {
                    Logging.Debug(String.Format("SessionChangeEvent2 '{0}', ID '{1}', ActiveID '{2}', Username '{3}'", reason.ToString(), id, activeid, GetUserNameById((uint) id)));
                }
                // ToArray copies the entries so the dictionary can change inside the loop. Because
                // id is CP_ID, GetUserNameById returns "SYSTEM", so only connections owned by
                // "SYSTEM" are moved under that key.
                foreach (var pair in Connections.ToArray())
                {
                    var cc = pair.Value;
                    if (cc.WinUserName != GetUserNameById((uint)id))
                    {
                        continue;
                    }
                    if (pair.Key != id)
                    {
                        Logging.Debug(String.Format("Changing Session id for '{0}': {1} => {2}", cc.WinUserName, pair.Key, id));
                        Connections.Remove(pair.Key);
                        Connections.Add((uint)id, cc);
                    }
                }
            }
            switch (reason)
            {
                // On logon the logon UI is closed. A connection held in credential provider mode
                // is handed to the name from GetUserNameById(id) and leaves that mode.
                case SessionChangeReasonCode.SessionLogon:
                    StopLogon();
                    if (connection != null && connection.iscp)
                    {
                        connection.WinUserName = GetUserNameById((uint) id);
                        connection.iscp = false;
                        Logging.Info("Assigning CredentialProvider-Session to " + connection.WinUserName);
                    }
                    if (connection != null)
                    {
                        Logging.Info(String.Format("Session '{0}' resumed. Restoring session for '{1}'.", id, connection.WinUserName));
                    }
                    break;
                // The connection is stopped (when configured), disconnected and dropped, and then
                // the logon UI is started again for the next user.
                case SessionChangeReasonCode.SessionLogoff:
                    lock (Connections)
                    {
                        if (Connections.ContainsKey((uint) id))
                        {
                            var cc = Connections[(uint) id];
                            if (Config.StopConnectionsOnLogout)
                            {
                                Logging.Info(String.Format("Session '{0}' stopped. Stopping connection for '{1}'.", id, cc.WinUserName));
                                // StopAllRunning brackets StopAll so other code can see a mass
                                // stop in progress.
                                StopAllRunning = true;
                                cc.StopAll();
                                StopAllRunning = false;
                            }
                            cc.disconnect();
                            Connections.Remove((uint)id);
                        }
                    }
                    StartLogon();
                    break;
                case SessionChangeReasonCode.ConsoleDisconnect:
                    StopLogon();
                    // Console session disconnected (lock, rdp etc)
                    // No need to terminate the session at this point since that could be the
                    // proper way to stop a session..... 
                    break;
                // A remote connect removes every connection owned by "SYSTEM", which are the ones
                // marked for the credential provider. They are dropped without calling disconnect.
                case SessionChangeReasonCode.RemoteConnect:
                    StopLogon();
                    lock (Connections)
                    {
                        foreach (var pair in Connections.ToArray())
                        {
                            // loop over all connections
                            var cc = pair.Value;
                            if (cc.WinUserName != "SYSTEM")
                            {
                                continue;
                            }
                            Logging.Info(String.Format("Removing Empty-Session {0}", pair.Key));
                            Connections.Remove(pair.Key);
                        }
                    }
                    break;
                // Locking hands the connection to the credential provider: it is renamed to
                // "SYSTEM" through CP_ID and marked iscp, so Connection(true) can still find it
                // while the logon UI runs.
                case SessionChangeReasonCode.SessionLock:
                    if (connection != null)
                    {
                        connection.WinUserName = GetUserNameById(CP_ID);
                        connection.iscp = true;
                        Logging.Info("Assigning User-Session of " + connection.WinUserName + " to Credential Provider");
                    }
                    StartLogon();
                    break;
                // A console connect and a session lock both bring the logon UI up; an unlock
                // removes it.
                case SessionChangeReasonCode.ConsoleConnect:
                    StartLogon();
                    break;
                case SessionChangeReasonCode.SessionUnlock:
                    StopLogon();
                    break;
                // Remote disconnects and remote control events deliberately change nothing.
                case SessionChangeReasonCode.RemoteDisconnect:
                    break;
                case SessionChangeReasonCode.SessionRemoteControl:
                    break;
                default:
                    Logging.Info("Unknown SessionEvent occured: " + reason.ToString());
                    break;
            }
            // Counts sessions in the WTSActive state; for example, two users active at once gives
            // 2, so StopAll runs on every connection. The connections stay in the dictionary.
            if (!Config.AllowMultipleActiveSessions)
            {
                // Only one active session allowed. see if there are more than one and stopall connections

                IEnumerable<WTS_SESSION_INFO> pids = WindowsSessions().Where(s => s.oState == WTS_CONNECTSTATE_CLASS.WTSActive);
                if (pids.Count() > 1)
                {
                    Logging.Error(String.Format("More than one User ({0}) is currently logged in. Stopping all Connections.", pids.Count()));
                    StopAllRunning = true;
                    lock (Connections)
                    {
                        foreach (var pair in Connections)
                        {
                            var cc = pair.Value;
                            cc.StopAll();
                        }
                    }
                    StopAllRunning = false;
                }
            }
        }

        /// <summary>
        /// StopLogon runs first so an earlier instance is terminated before a new one is started.
        /// </summary>
        public void StartLogon()
        {
            StopLogon();
            RegistryKey LM = Registry.LocalMachine;
            int logonui;
            // The registry key depends on Veltanex.IsVroni(); a missing key ends the method
            // without starting anything.
            if (Veltanex.IsVroni())
            {
                var key = LM.OpenSubKey(@"SOFTWARE\elvolia mbh\vroni");
                if (key == null)
                {
                    return;
                }
                // LogonUI is read as a string value. TryParse leaves logonui at 0 for text that is
                // not a number, so "1" starts the UI while "0", empty or non-numeric text does
                // not.
                int.TryParse((string) key.GetValue("LogonUI"), out logonui);
                key.Close();
            }
            else
            {
                var key = LM.OpenSubKey(@"SOFTWARE\elvolia mbh\veltanex-client");
                if (key == null)
                {
                    return;
                }
                int.TryParse((string) key.GetValue("LogonUI"), out logonui);
                key.Close();
            }

            if (logonui == 0)
            {
                return;
            }
            var starter = new PreLogonStart();
            // WinSta0\Winlogon is the desktop that shows the Windows logon screen, so the logon UI
            // appears there rather than on a user desktop.
            starter.Start(@"WinSta0\Winlogon", Veltanex.LogonUiExe());
        }

        /// <summary>
        /// Terminates both the logon UI and the GUI executable; StartLogon relies on this to avoid
        /// a second copy.
        /// </summary>
        public void StopLogon()
        {
            PreLogonStart killer = new PreLogonStart();
            killer.TerminateSystemProcess(Veltanex.LogonUiExe());
            killer.TerminateSystemProcess(Veltanex.GuiExe());
        }


        /// <summary>
        ///     Starts all checks and the server
        /// </summary>
        public void Start()
        {
            // _run is set again here, so the service can be started after an earlier Stop.
            _run = true;
            var threads = new Thread[]
            {
                new Thread(ServerLoop), new Thread(CheckerLoop), new Thread(StatePollLoop),
            };

            foreach (var thread in threads)
            {
                // Background threads do not keep the process alive once the host ends.
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /// <summary>
        ///     Stops all checks and the server at the end of this last loop
        /// </summary>
        public void Stop()
        {
            _run = false;
        }

        private void ServerLoop()
        {
            Logging.Debug("Starting server on: http://" + Config.ListenOn + "/");
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://" + Config.ListenOn + "/");
            try
            {
                // Start fails with HttpListenerException, for example when the prefix is taken or
                // not permitted. Stop then ends all three loops, not only this one.
                _listener.Start();
            }
            catch (HttpListenerException e)
            {
                Logging.Error("Couldn't start HTTP server", e);
                Stop();
                return;
            }

            while (_run)
            {
                // Finished threads are collected first and removed afterwards, because the list
                // cannot change while it is being enumerated.
                var remove = new List<Thread>();
                lock (_workerThreads)
                {
                    foreach (var thread in _workerThreads)
                    {
                        if (!thread.IsAlive)
                        {
                            remove.Add(thread);
                        }
                    }
                    foreach (var thread in remove)
                    {
                        Logging.Debug("Removing dead worker thread");
                        _workerThreads.Remove(thread);
                    }

                    // When the number of live workers reaches ServiceMaxRequests, no more requests
                    // are accepted until one of them ends. Dead threads are pruned first, so only
                    // running requests count.
                    if (_workerThreads.Count() >= Config.ServiceMaxRequests)
                    {
                        Logging.Info(String.Format("Reached maximum '{0}' of current requests: {1}", Config.ServiceMaxRequests, _workerThreads.Count()));
                        Thread.Sleep(100);
                        continue;
                    }
                }

                try
                {
                    // GetContext blocks until a request arrives, so a cleared _run is noticed only
                    // after the next request.
                    HttpListenerContext context = _listener.GetContext();
                    Logging.Debug("Processing Request");
                    var worker = new Worker(context, this);
                    // The worker gets the request context and this service; the thread is recorded
                    // only after it has started.
                    var thread = new Thread(worker.ProcessRequest);
                    thread.IsBackground = true;
                    thread.Start();
                    lock (_workerThreads)
                    {
                        _workerThreads.Add(thread);
                    }
                }
                catch (Exception e)
                {
                    Logging.Error("Error creating worker thread", e);
                }
            }
            // Stopping the listener releases the prefix once the loop ends.
            _listener.Stop();
        }

        /// <summary>
        /// Keeps VeltanexAdapter and Reachable current. Each pass first makes sure there is an
        /// adapter, then probes it, and on a change of reachability either upgrades the adapter and
        /// reads its hidden password field, or drops the adapter.
        /// </summary>
        private void CheckerLoop()
        {
            // The interval is read once, so later config changes do not affect a running loop.
            int sleep = Config.PollingInterval;
            while (_run)
            {
                // Discovery tries, in order: FindVeltanex, the BridgingIP (only when
                // Veltanex.IsVroni()), a DNS-name VeltanexIP as a permanent pseudo adapter, then
                // an explicitly set IP as a temporary pseudo adapter.
                if (VeltanexAdapter == null)
                {
                    VeltanexAdapter = FindVeltanex();
                    if (VeltanexAdapter == null)
                    {
                        //Vroni: Try Bridging IP if no adapter found
                        if (Veltanex.IsVroni() && !String.IsNullOrEmpty(Config.BridgingIP))
                        {
                            // The device counts as present when /index.cst returns any response at
                            // all.
                            string target = string.Format("http://{0}/index.cst", Config.BridgingIP);
                            // Each request waits a tenth of VeltanexTimeout. For example, 30000
                            // gives a 3000 ms wait.
                            var resp = Veltanex.SendHTTPRequest(target, Config.VeltanexTimeout/10, false);

                            Logging.Debug(String.Format("Checker BridgingIP Response: {0}", resp == null ? "NULL" : resp.ToString()));
                            if (resp != null)
                            {
                                //found Vroni, use it as pseudodevice instead
                                resp.Close();
                                Logging.Debug(String.Format("Using {0} as target. Generating a permanent PseudoDevice.", Config.BridgingIP));
                                VeltanexAdapter = CardAdapter.GetPseudoAdapter(Config.BridgingIP);
                                VeltanexAdapter.SetAsPermanentPseudo();
                            }
                        }

                        if (VeltanexAdapter == null)
                        {
                            // VeltanexIpIsDns is checked before WasSetExplicitly, so a DNS name
                            // always gets a permanent pseudo adapter.
                            if (Config.VeltanexIpIsDns())
                            {
                                Logging.Debug(String.Format("Using {0} as target. Generating a permanent PseudoDevice.", Config.VeltanexIP));
                                VeltanexAdapter = CardAdapter.GetPseudoAdapter(Config.VeltanexIP);
                                VeltanexAdapter.SetAsPermanentPseudo();
                            }
                            else if (Config.VeltanexIP.WasSetExplicitly())
                            {
                                Logging.Info("Unable to find veltanex adapter for configured IP " + Config.VeltanexIP +
                                             ", using pseudo-adapter");
                                VeltanexAdapter = CardAdapter.GetPseudoAdapter(Config.VeltanexIP);
                            }
                            else
                            {
                                // With no adapter the loop waits twice the interval; for example,
                                // a PollingInterval of 5000 gives 10000 ms before the next try.
                                Reachable = false;
                                Logging.Debug("Unable to resolve veltanex ip");
                                Thread.Sleep(sleep*2);
                                continue;
                            }
                        }
                    }
                }
                // From here on VeltanexAdapter is non-null.
                Logging.Debug("veltanex address: " + VeltanexAdapter.IPAddr);

                // The value before this probe is used to detect a change of state and to log ping
                // errors only while the device was last seen as up.
                bool wasReachable = Reachable;
                try
                {
                    if (Veltanex.IsVroni())
                    {
                        HttpWebResponse resp = null;
                        // The number of tries is VeltanexTimeout/10000, each waiting
                        // VeltanexTimeout/10. For example, 30000 gives 3 tries of 3000 ms. A
                        // timeout below 10000 gives no tries, so resp stays null and the device is
                        // reported unreachable.
                        for (int count = 1; resp == null && count <= Config.VeltanexTimeout/10000; count++)
                        {
                            // Each try requests /index.cst from the current adapter and stops at
                            // the first response.
                            string target = string.Format("http://{0}/index.cst", VeltanexAdapter.IPAddr);
                            resp = Veltanex.SendHTTPRequest(target, Config.VeltanexTimeout/10, false);

                            Logging.Debug(String.Format("Checker Loop Response: {0}", resp == null ? "NULL" : resp.ToString()));
                        }

                        if (resp != null)
                        {
                            resp.Close();
                        }
                        // Only a response makes the device reachable; the response itself is
                        // closed unread.
                        Reachable = (resp != null);
                    }
                    else
                    {
                        var ping = new Ping();
                        PingReply resp = null;
                        int count;
                        // The device is pinged up to VeltanexTimeout/1000 times with 1000 ms each,
                        // stopping at the first success. For example, 5000 allows up to 5 pings. A
                        // timeout below 1000 sends no ping at all.
                        for (count = 1; (resp == null || resp.Status != IPStatus.Success) && count <= Config.VeltanexTimeout/1000; count++)
                        {
                            try
                            {
                                resp = ping.Send(VeltanexAdapter.IPAddr, 1000);
                            }
                            catch (Exception exc)
                            {
                                if (wasReachable)
                                {
                                    Logging.Debug(String.Format("Error while pinging {0} (count: {1})", VeltanexAdapter.IPAddr, count), exc);
                                }
                            }
                            Logging.Debug(String.Format("PingReply: {0} (count: {1})", resp != null ? resp.Status.ToString() : "NULL", count));
                        }

                        // On failure discovery runs again. If it finds a different IP, the adapter
                        // is switched and Reachable is left as it was, so the new address is
                        // pinged on the next pass.
                        bool pingSuccess = (resp != null && resp.Status == IPStatus.Success);
                        if (!pingSuccess)
                        {
                            var newAdapter = FindVeltanex();
                            if (newAdapter != null && VeltanexAdapter.IPAddr != newAdapter.IPAddr)
                            {
                                Logging.Info("Veltanex Adapter Changed. Updating...");
                                VeltanexAdapter = newAdapter;
                            }
                            else
                            {
                                Reachable = false;
                            }
                        }
                        else
                        {
                            Reachable = true;
                        }
                    }
                }
                catch (Exception exc)
                {
                    // An exception marks the device unreachable only if it was reachable;
                    // otherwise Reachable is already false.
                    if (wasReachable)
                    {
                        Logging.Error("Error while pinging " + VeltanexAdapter.IPAddr, exc);
                        Reachable = false;
                    }
                }
                Logging.Debug("Found veltanex: " + Reachable);

                if (wasReachable != Reachable)
                {
                    if (Reachable)
                    {
                        Logging.Info("veltanex is reachable at: " + VeltanexAdapter.IPAddr);
                        // A temporary pseudo adapter comes from an explicit IP that discovery
                        // could not match. Once the device answers it is replaced by a real
                        // adapter if one can be found by that IP, and is otherwise made permanent
                        // so this check is not repeated.
                        if (VeltanexAdapter.IsPseudo && !VeltanexAdapter.IsPermPseudo)
                        {
                            var veltanexAdapter = CardAdapter.FindVeltanexByIP(Config.VeltanexIP);
                            if (veltanexAdapter != null && !veltanexAdapter.IsPseudo)
                            {
                                Logging.Info("Properly detected veltanex, replacing pseudo-adapter");
                                VeltanexAdapter = veltanexAdapter;
                            } else
                            {
                                VeltanexAdapter.SetAsPermanentPseudo();
                            }
                        }

                        //try find out the hidden password
                        try
                        {
                            // The login page is fetched with the full VeltanexTimeout, not the
                            // tenth used for probing.
                            string target = string.Format("http://{0}/index.cst", VeltanexAdapter.IPAddr);
                            var resp = Veltanex.SendHTTPRequest(target, Config.VeltanexTimeout, true, null, true);
                            string loginpage = CardConnection.ReadData(resp);
                            resp.Close();

                            // Line breaks are removed so the pattern can match a tag that was
                            // split across lines.
                            loginpage = loginpage.Replace("\r\n", "").Replace("\n", "").Replace("\r", "");
                            // The pattern needs the attributes in exactly this order and at least
                            // one character of value. The lazy group ends at the first closing
                            // quote, and with no match HiddenPassword keeps its previous value.
                            var regex =
                                new Regex(
                                    "<input name=\"passwd\" type=\"hidden\" value=\"(?<pwval>.+?)\"",
                                    RegexOptions.Multiline | RegexOptions.IgnoreCase);
                            Match match = regex.Match(loginpage);
                            if (match.Success)
                            {
                                //replaces escaped html entities
                                VeltanexAdapter.HiddenPassword = WebUtility.HtmlDecode(match.Result("${pwval}"));
                                Logging.Debug("Found Hidden Password Field");
                            }
                        }
                        catch (Exception exc)
                        {
                            Logging.Error("Unable to determine Hidden Password", exc);
                            // Any failure, including a null response or one that cannot be read,
                            // leaves an empty hidden password, so Connect skips caching the login
                            // name.
                            VeltanexAdapter.HiddenPassword = "";
                        }
                    }

                    else
                    {
                        // After the connection is lost, save the last adapter
                        if (VeltanexAdapter != null)
                        {
                            // The adapter is kept in OldCardAdapter before VeltanexAdapter is
                            // cleared.
                            OldCardAdapter = VeltanexAdapter;
                        }
                        VeltanexAdapter = null;
                        Logging.Error("Lost connection to veltanex");
                    }
                }
                // If we lost the reachable state of the veltanex Null the known adapter so it blocks a connection
                if (!Reachable)
                {
                    // After the connection is lost, save the last adapter
                    if (VeltanexAdapter != null)
                    {
                        OldCardAdapter = VeltanexAdapter;
                    }
                    // Clearing on every unreachable pass, not only on the change, makes the next
                    // pass run discovery again; for example, an adapter found in this pass whose
                    // probe fails is dropped even though Reachable was already false.
                    VeltanexAdapter = null;
                }
                Logging.Debug(String.Format("Sleeping {0}", sleep));
                Thread.Sleep(sleep);
            }
        }

        /// <summary>
        /// Refreshes the state of every stored connection each interval while the device is
        /// reachable. The dictionary stays locked for the whole pass, so Connect, Disconnect and
        /// HandleEvent wait behind it.
        /// </summary>
        private void StatePollLoop()
        {
            // As in CheckerLoop, the interval is read once.
            int sleep = Config.PollingInterval;
            while (_run)
            {
                lock (Connections)
                {

                    // poll state from cards if there are is a connection active
                    if (Connections.Count > 0) // are there connections?
                    {
                        // While the device is unreachable, this wait takes the place of the sleep
                        // at the bottom of the loop, because continue skips it. It gives up the
                        // lock while it waits.
                        if (!Reachable)
                        {
                            Logging.Debug("No veltanex connected.");
                            Monitor.Wait(Connections, sleep);
                            continue;
                        }
                        foreach (var pair in Connections.ToArray())
                        {
                            var cardconnection = pair.Value;

                            // A null state means the refresh failed. If CheckerLoop has set a
                            // different adapter since the connection was made, the connection
                            // moves to it and tries once more.
                            var state = cardconnection.refreshState();
                            if (state == null)
                            {
                                //refreshState failed
                                if (VeltanexAdapter != null && cardconnection.veltanexAdapter != VeltanexAdapter)
                                {
                                    cardconnection.UpdateAdapter(VeltanexAdapter);
                                    // Retry with new adapter
                                    state = cardconnection.refreshState();
                                }
                                // A login page as the reply ends the session: the entry is removed
                                // without calling disconnect.
                                if (cardconnection.ReceivedLoginPage)
                                {
                                    Logging.Error("Received Login Page as reply, giving up session");
                                    Connections.Remove(pair.Key);
                                }
                            }
                            // A successful refresh, including the retry, resets RefreshFailed to
                            // 0, so only consecutive failures count toward the limit below.
                            if (state != null)
                            {
                                //reset in case refreshState sucessful
                                cardconnection.RefreshFailed = 0;
                            }

                            // ContainsKey skips a connection already removed above. Reaching 10
                            // failures drops the entry without calling disconnect.
                            if (cardconnection.RefreshFailed >= 10 && Connections.ContainsKey(pair.Key))
                            {
                                Logging.Error("Refreshing state failed 10 times. Stopping connection for " + cardconnection.name);
                                Connections.Remove(pair.Key);
                            }
                        }
                    }
                }
                Thread.Sleep(sleep);
            }
        }

        /// <summary>
        /// Returns a message string rather than a flag: success is recognised only by "Logged in
        /// as" in the result of CardConnection.connect, and any other text is passed back to the
        /// caller unchanged.
        /// </summary>
        public string Connect(string username, string password, string lang, bool iscp = false)
        {
            if (VeltanexAdapter == null)
            {
                return "No veltanex to connect to";
            }

            uint sessionid;
            string winuser;
            try
            {
                // With either flag the key is CP_ID, so every caller shares a single connection
                // slot.
                sessionid = iscp ? GetConsoleSessionId() : GetActiveSessionId();
            }
            catch (Exception exc)
            {
                Logging.Error("Unable to find active Session", exc);
                return "NoOrTooManyActiveSession";
            }

            // Resolves to "SYSTEM" for CP_ID, so the new connection is owned by that name.
            winuser = GetUserNameById(sessionid);
            // get CardConnection from list
            if (Connections.ContainsKey(sessionid)) // connection is already active!?!?
            {
                //Force Reconnect, stopping running connection
                var oldconnection = Connections[sessionid];
                // An existing connection for the same key is disconnected and removed before the
                // new login, so each key holds at most one connection.
                oldconnection.disconnect();
                lock (Connections)
                {
                    Connections.Remove(sessionid);
                }
            }
            // create new CardConnection 
            var connection = new CardConnection(VeltanexAdapter) {WinUserName = winuser, iscp = iscp};

            // Send the connect Command
            string result = connection.connect(username, password, lang);

            if (!result.Contains("Logged in as"))
            {
                // Error during connect/login - no need to monitor this connection
                return result;
            }
            // login successful, maintain CardConnection in list of active Cardconnections
            Logging.Info(String.Format("Starting new veltanex session for '{0}' ({1})", winuser, sessionid));
            lock (Connections)
            {
                // A connect for the same session that ran alongside this one is replaced, as above.
                CardConnection concurrent;
                if (Connections.TryGetValue(sessionid, out concurrent)) concurrent.disconnect();
                Connections[sessionid] = connection;
            }


            // The login name is written to the local machine registry only when not
            // Veltanex.IsVroni() and a hidden password was found; CreateSubKey opens the key or
            // creates it.
            if (!Veltanex.IsVroni() && ! String.IsNullOrEmpty(VeltanexAdapter.HiddenPassword))
            {
                var lkey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\elvolia mbh\veltanex-client");
                if (lkey != null)
                {
                    Logging.Info("Caching Loginname: " + username);
                    lkey.SetValue("CachedLoginname", username);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the result of disconnect for the current key, or true when nothing was stored.
        /// It then removes every connection owned by "SYSTEM" without calling disconnect.
        /// </summary>
        public bool Disconnect(bool iscp = false)
        {
            bool result = true;
            uint sessionid;
            try
            {
                sessionid = iscp ? GetConsoleSessionId() : GetActiveSessionId();
            }
            catch (Exception exc)
            {
                Logging.Error("Unable to find active Session", exc);
                return false;
            }
            if (Connections.ContainsKey(sessionid))
            {
                Logging.Info("Stopping Connection for session " + sessionid);
                var connection = Connections[sessionid];

                // The connection is disconnected before the entry is removed, so a failed
                // disconnect still drops it from the dictionary.
                result = connection.disconnect();
                lock (Connections)
                {
                    Connections.Remove(sessionid);
                }
            }
            lock (Connections)
            {
                foreach (var pair in Connections.ToArray())
                {
                    var cc = pair.Value;
                    if (cc.WinUserName == "SYSTEM")
                    {
                        Logging.Info("Removing orphaned session");
                        Connections.Remove(pair.Key);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// An explicit or DNS VeltanexIP takes priority over auto-detection and sets HardwareFound
        /// without probing. For a DNS name this returns null, so the caller builds a permanent
        /// pseudo adapter instead.
        /// </summary>
        private CardAdapter FindVeltanex()
        {
            if (!String.IsNullOrEmpty(Config.VeltanexIP))
            {
                // values set in configfile override else we try to detect
                if (Config.VeltanexIP.WasSetExplicitly() || Config.VeltanexIpIsDns())
                {
                    HardwareFound = true;
                    Logging.Debug(String.Format("Using veltanex IP '{0}' from configfile", Config.VeltanexIP));
                    // A configured IP is looked up once with no fallback to auto-detection, even
                    // if that lookup returns null.
                    return Config.VeltanexIpIsDns() ? null : CardAdapter.FindVeltanexByIP(Config.VeltanexIP);
                }
            }
            try
            {
                // Auto-detection sets HardwareFound from the result; an exception leaves
                // HardwareFound at its previous value and returns null.
                CardAdapter result = CardAdapter.FindActiveVeltanex();
                HardwareFound = (result != null);
                return result;
            }
            catch (Exception exc)
            {
                Logging.Error("Error finding active veltanex", exc);
                return null;
            }
        }
        /// <summary>
        /// The result is CP_ID no matter which sessions exist, so no Windows query is made here.
        /// </summary>
        private UInt32 GetActiveSessionId()
        {
            return CP_ID;
        }

        /// <summary>
        /// Returns the same CP_ID as GetActiveSessionId, so both modes address one key.
        /// </summary>
        private uint GetConsoleSessionId()
        {
            return CP_ID;
        }

        /// <summary>
        /// Lists the sessions of the local server and returns an empty list if enumeration fails.
        /// The native array is walked one struct size at a time; for example, on 64-bit each entry
        /// takes 24 bytes (int, padding, pointer, int, padding), so entries start at offsets 0, 24
        /// and 48.
        /// </summary>
        private List<WTS_SESSION_INFO> WindowsSessions()
        {
            IntPtr server = System.IntPtr.Zero;
            IntPtr ppSessionInfo = System.IntPtr.Zero;

            Int32 count = 0;
            // Version must be 1 and reserved must be 0; count receives the number of entries.
            Int32 retval = WTSEnumerateSessions(server, 0, 1, ref ppSessionInfo, ref count);
            Int32 dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

            // A long holds the pointer so the same arithmetic works for 32-bit and 64-bit
            // addresses.
            long current = (long)ppSessionInfo;

            var result = new List<WTS_SESSION_INFO>();

            Logging.Debug("Searching for windows sessions");
            if (retval != 0)
            {
                for (int i = 0; i < count; i++)
                {
                    // PtrToStructure reads the station name into a managed string, so the native
                    // buffer can be freed once the loop is done.
                    var sessionInfo = (WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)current, typeof(WTS_SESSION_INFO));
                    current += dataSize;
                    Logging.Debug("Session: " + sessionInfo.iSessionID + " Status: " + sessionInfo.oState);

                    result.Add(sessionInfo);
                }
                // The whole array is freed once, and only on success; a failed call leaves nothing
                // to free.
                WTSFreeMemory(ppSessionInfo);
            }
            else
            {
                Logging.Error("Unable to Enumerate WTSSessions:" + retval);
            }
            return result;
        }

        private string GetUserNameById(uint id)
        {
            if (id == CP_ID) { return "SYSTEM"; }
            string username = string.Empty;
            string domainname = string.Empty;
            uint bytes;
            IntPtr ptrBuffer;

            // Get Username
            if (WTSQuerySessionInformation(System.IntPtr.Zero, id, WTS_INFO_CLASS.WTSUserName, out ptrBuffer, out bytes))
            {
                // The buffer is read as ANSI text before it is freed, matching the ANSI export in
                // use.
                username = Marshal.PtrToStringAnsi(ptrBuffer);
                WTSFreeMemory(ptrBuffer);
            }
            // Get Domainname
            if (WTSQuerySessionInformation(System.IntPtr.Zero, id, WTS_INFO_CLASS.WTSDomainName, out ptrBuffer, out bytes))
            {
                domainname = Marshal.PtrToStringAnsi(ptrBuffer);
                WTSFreeMemory(ptrBuffer);
            }
            Logging.Debug("GetUserNameById: " + id + " => '" + domainname + "\\" + username + "'");

            // The backslash is added only when a domain was returned, so a name without a domain
            // has no leading separator.
            return (domainname != string.Empty) ? domainname + "\\" + username : username;
        }
    }
}
