/*
 * Runs one HTTP session with a card device at the adapter's IP address. It logs in and out through
 * index.cst and sends every state query and action through state.cst, whose XML reply is parsed
 * into a CardState that replaces CurrentState. Cookies kept in veltanexCookies carry the session
 * from one request to the next, so connect must succeed before other calls, and UpdateAdapter
 * moves those cookies when the address changes. Most public operations encode a command as query
 * arguments to refreshState, then read the new state's Errors or status to build a result string.
 * Connectivity flags from the previous refresh are compared with the new state to log connect and
 * disconnect transitions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Xml;
using System.Management;
using System.Xml.XPath;
using System.ServiceProcess;
using veltanex;
using Microsoft.Win32;

namespace veltanex_service
{
    /// <summary>
    /// Holds one user's session with one card. Every operation reads or replaces CurrentState, so
    /// results depend on the most recent successful refresh.
    /// </summary>
    public class CardConnection
    {
        /// <summary>
        /// connect sets NOTDONE at the start of every login. It becomes OK or FAILED only when the
        /// login reply carries a challenge.
        /// </summary>
        public enum MachineAuthStates { OK, FAILED, NOTDONE };

        public string name { get; private set; }
        public CookieContainer veltanexCookies { get; private set; }
        /// <summary>
        /// Starts as a CardState built from an empty response, so capability and connection checks
        /// made before the first refresh see that default. After that, each successful refreshState
        /// replaces the whole object.
        /// </summary>
        public CardState CurrentState { get; private set; }
        private VeltanexConfig config;
        public CardConnection.MachineAuthStates MachineAuthStatus;

        public CardAdapter veltanexAdapter { get; private set; }
        public int RefreshFailed;
        public string WinUserName;
        /// <summary>
        /// Message produced by the last successful connect. Every new CardState is built with it,
        /// so the login text travels with the state.
        /// </summary>
        private string LoginResponse;
        /// <summary>
        /// Appended as the Lang argument to every state query. It also goes into login and logout
        /// requests.
        /// </summary>
        private String Lang = "en";
        /// <summary>
        /// Updated only when a state query returns HTML, where it is true when that page's title
        /// ends in " Login". A later valid XML reply leaves it unchanged.
        /// </summary>
        public bool ReceivedLoginPage { get; private set; }
        /// <summary>
        /// Internet connectivity as seen at the end of the previous refreshState. It is compared
        /// with the new state to detect transitions.
        /// </summary>
        private bool InternetActive;
        /// <summary>
        /// VPN counterpart of InternetActive, updated at the same point.
        /// </summary>
        private bool VpnActive;
        public bool iscp;

        /// <summary>
        /// Any reply containing an HTML doctype is treated as not being state XML.
        /// </summary>
        private Regex htmlRegex = new Regex(@"<!DOCTYPE html", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
        /// <summary>
        /// Singleline lets the title text match across line breaks in the page.
        /// </summary>
        private Regex htmlLoginRegex = new Regex("<title>.+ Login</title>", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        /// <summary>
        /// Hides secret values before arguments are logged. For example,
        /// "?login=bob&amp;passwd=x&amp;Lang=en" becomes "?login=bob&amp;passwd=***&amp;Lang=en".
        /// It also matches "passwd" inside longer keys such as config.tmp.gui.wispr.passwd, and
        /// args.pins.0 through args.pins.9.
        /// </summary>
        private static readonly Regex secretArgsRegex = new Regex(@"(passwd|wifi_psk|args\.rk\.0|args\.pins\.[0-9])=[^&]*", RegexOptions.IgnoreCase);

        public CardConnection(CardAdapter adapter)
        {
            this.veltanexCookies = new CookieContainer();
            this.CurrentState = new CardState("");
            // Configuration supplies the request timeout and the polling interval used by StopAll.
            this.config = VeltanexConfig.GetConfig("");
            this.RefreshFailed = 0;
            this.name = String.Empty;
            this.veltanexAdapter = adapter;
            this.WinUserName = "";
            this.LoginResponse = "";
            this.InternetActive = false;
            this.VpnActive = false;
            this.iscp = false;

        }

        /// <summary>
        /// Logs in and returns a readable message instead of throwing. Success begins with "Logged
        /// in as". Failure returns the server's reason, a fixed phrase, or an exception message.
        /// </summary>
        public string connect(string username, string password, string lang)
        {
            Logging.Debug("Login with " + username);
            this.name = username;
            this.Lang = lang;
            MachineAuthStatus = MachineAuthStates.NOTDONE;

            // Goes through queryIndex, so any session cookie the device sets lands in
            // veltanexCookies and is sent with every later request.
            HttpWebResponse response = queryIndex(String.Format("?login={0}&passwd={1}&Lang={2}",
                Veltanex.EscapeString(username), Veltanex.EscapeString(password), Veltanex.EscapeString(Lang)));

            // A null response means the request got no answer at all.
            if (response == null)
            {
                return "Request timed out";
            }

            string responseData = ReadData(response);
            // Only the body stream is done with here. The headers and cookies of this same
            // response object are still read further down.
            response.Close();

            if (String.IsNullOrEmpty(responseData))
            {
                Logging.Error("Received no data for Login");
                return "Unable to get data";
            }

            try
            {
                // Removing line breaks lets the single-line patterns below match markup that spans
                // several source lines.
                responseData = responseData.Replace("\r\n", "").Replace("\n", "").Replace("\r", "");
                Logging.Debug("Login Response: '" + responseData + "'");

                // A "status fail" block means the server rejected the login. Its paragraph text,
                // HTML-decoded, becomes the returned reason.
                Regex failRegex = new Regex(@"<div class=""status fail"">\s*<p>(?<reason>.+)</p>\s*</div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);

                /* Handle login fail markup */
                Match fail = failRegex.Match(responseData);
                if (fail.Success)
                {

                    return WebUtility.HtmlDecode(fail.Result("${reason}"));
                }
                try
                {
                    // A successful state query confirms that the new session works and fills
                    // CurrentState before success is reported.
                    if (this.refreshState(arguments: "") == null)
                    {
                        return "Login Failed";
                    }

                    // Machine authentication runs only when this header is present and the login
                    // reply set at least one cookie. The first cookie's value is passed as the
                    // session ID.
                    string challenge = response.Headers["X-Auth-Challenge"];
                    string respstring;

                    // Check if header for challenge is present and session ID cookie exists, then do machine authentication
                    if (challenge != null && response.Cookies.Count > 0)
                    {
                        Logging.Info("Attempting machine authentication...");
                        string machineAuthResult = sendMachineAuthResponse(challenge, response.Cookies[0].Value);
                        // Only an exact "OK" counts. A missing result header gives null here,
                        // which marks the status FAILED.
                        if ("OK".Equals(machineAuthResult))
                        {
                            MachineAuthStatus = MachineAuthStates.OK;
                        } else
                        {
                            MachineAuthStatus = MachineAuthStates.FAILED;
                        }
                        respstring = String.Format("Logged in as {0}, machine authentication status: {1}", name, machineAuthResult);
                    } else
                    {
                        respstring = String.Format("Logged in as {0}", name);
                    }

                    // Stored so that every CardState built by later refreshes carries this login
                    // message.
                    LoginResponse = respstring;
                    Logging.Info(respstring);
                    return respstring;
                }
                catch (Exception e)
                {
                    Logging.Error("Unable to query data", e);
                    return "Unable to query data";
                }
            }
            catch (Exception e)
            {
                Logging.Error("Login failed", e);
                return e.Message;
            }
        }

        /*
         * Sends the response to the challenge from the veltanex and returns with a string containing the result phrase
         * The result phrase sent by the server is expected to be OK on successful authentication
         * @returns string 
         */
        private string sendMachineAuthResponse(string challenge, string sessionID)
        {
            HttpWebResponse response = null;
            try
            {
                // Without a key in the container, authentication is skipped and a message is
                // returned. Because that message is not "OK", connect records FAILED.
                if (MachineAuth.GetKeyFromContainer(MachineAuth.KeyName) == null)
                {
                    return "No private key found in store";
                }
                string authResponse = MachineAuth.GetAuthResponse(MachineAuth.GetKeyFromContainer(MachineAuth.KeyName), challenge, sessionID);
                // The signed response goes back on index.cst within the same cookie session. The
                // device's verdict is read from the X-Auth-Result header.
                response = queryIndex("?auth_response=" + authResponse);
                string result = response.Headers["X-Auth-Result"];
                response.Close();
                return result;
            }
            catch (Exception e)
            {
                // Any exception, including reading headers when queryIndex returned null, yields
                // "Failed".
                Logging.Error("Machine authentication failed", e);
                return "Failed";
            }
            finally
            {
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        /// <summary>
        /// Returns true only when the logout page shows a "status success" block. The name and
        /// cookies are left as they are.
        /// </summary>
        public bool disconnect()
        {
            Logging.Debug("Disconnecting " + name);

            HttpWebResponse response = queryIndex(String.Format("?logout&Lang={0}", Veltanex.EscapeString(Lang)));

            if (response == null)
            {
                return false;
            }
            string responseData = ReadData(response);
            response.Close();

            // An empty body, which ReadData also returns for a null response, counts as a failed
            // logout.
            if (responseData.Equals(""))
            {
                Logging.Debug("Received no data for Logout");
                return false;

            }

            try
            {
                responseData = responseData.Replace("\r\n", "").Replace("\n", "").Replace("\r", "");

                // Same line-break stripping as in connect, so this pattern can match the success
                // markup.
                Regex successRegex = new Regex(@"<div class=""status success"">\s*<p>(?<reason>.+)</p>\s*</div>", RegexOptions.IgnoreCase | RegexOptions.Multiline);

                /* Handle logout success markup */
                Match success = successRegex.Match(responseData);
                if (success.Success)
                {
                    Logging.Info("Logged out: " + name);
                    return true;
                }
                Logging.Error("Logout failed: " + name);
                return false;

            }
            catch (Exception e)
            {
                Logging.Error("Logout failed", e);
                return false;

            }
        }

        /// <summary>
        /// Every state query that should update CurrentState goes through here. The arguments may
        /// carry an action, and timeoutFactor scales the request timeout. It returns the new state,
        /// or null on any exception, in which case CurrentState keeps its previous value.
        /// </summary>
        public CardState refreshState(string arguments = "", float timeoutFactor = 1)
        {
            Logging.Debug("Refreshing state for " + name);
            // Arguments can contain passwords and PINs, so only the masked form is logged.
            Logging.Debug("Arguments: " + MaskSecrets(arguments));
            try
            {
                XmlDocument stateDoc = this.queryState(arguments, timeoutFactor);
                var newState = new CardState(this.LoginResponse);
                newState.FromXml(stateDoc);
                // serializedState takes the same lock while serializing, so it never reads a state
                // that is being swapped.
                lock (this.CurrentState)
                {
                    this.CurrentState = newState;
                }
                string active = "";
                RegistryKey activeSettings = null;

                bool doneSomething = false;


                // A falling edge (connected at the last refresh, not connected now) logs event
                // 1001. A rising edge logs 1000. The registry updates in both branches run only
                // when activeSettings refers to an open key.
                if (InternetActive && !CurrentState.ActiveInternet.IsConnected())
                {
                    Logging.Info("Internet connection was disconnected", 1001);
                    if (activeSettings != null)
                    {
                        if (Convert.ToInt32(activeSettings.GetValue("UserCost", 0)) != 0)
                        {
                            Logging.Info(string.Format("Setting UserCost for {0} to 0", active));
                            activeSettings.SetValue("UserCost", 0, RegistryValueKind.DWord);
                            doneSomething = true;
                        }
                    }
                }
                else if (!InternetActive && CurrentState.ActiveInternet.IsConnected())
                {
                    Logging.Info(string.Format("Internet connection '{0}' is connected for {1}", CurrentState.ActiveInternet.Ref, name), 1000);
                    if (activeSettings != null)
                    {
                        var internet = CurrentState.Networks.FirstOrDefault(n => n.ID == CurrentState.ActiveInternet.Ref);
                        // A USB network sets UserCost to 2, any other network sets it to 0. Each
                        // write happens only when the current value differs, and each write marks
                        // that a change was made.
                        if (internet != null && internet.Type.ToLower() == "usb") /*special handling for usb*/
                        {
                            if (Convert.ToInt32(activeSettings.GetValue("UserCost", 0)) != 2)
                            {
                                Logging.Info(string.Format("Setting UserCost for {0} to 2", active));
                                activeSettings.SetValue("UserCost", 2, RegistryValueKind.DWord);
                                doneSomething = true;
                            }
                        }
                        else if (Convert.ToInt32(activeSettings.GetValue("UserCost", 0)) != 0)
                        {
                            Logging.Info(string.Format("Setting UserCost for {0} to 0", active));
                            activeSettings.SetValue("UserCost", 0, RegistryValueKind.DWord);
                            doneSomething = true;
                        }
                    }

                }
                if (activeSettings != null)
                {
                    activeSettings.Close();
                    // The DusmSvc service is restarted only when a UserCost value actually
                    // changed. If it is running or starting, it is stopped and awaited first, then
                    // started and awaited until Running.
                    if (doneSomething)
                    {
                        Logging.Info("Restarting DusmSvc");
                        ServiceController controller = new ServiceController("DusmSvc");
                        if (controller.Status.Equals(ServiceControllerStatus.Running) || controller.Status.Equals(ServiceControllerStatus.StartPending))
                        {
                            Logging.Info("Stopping DusmSvc");
                            controller.Stop();
                            controller.WaitForStatus(ServiceControllerStatus.Stopped);

                        }

                        // Re-reads the controller's cached status after the stop, before calling
                        // Start.
                        controller.Refresh();
                        Logging.Info("Starting DusmSvc");
                        controller.Start();
                        controller.WaitForStatus(ServiceControllerStatus.Running);
                    }
                }

                // VPN transitions are logged with events 1003 for disconnect and 1002 for connect,
                // and make no registry changes.
                if (VpnActive && !CurrentState.ActiveVpn.IsConnected())
                {
                    Logging.Info("VPN connection was disconnected", 1003);
                }
                else if (!VpnActive && CurrentState.ActiveVpn.IsConnected())
                {
                    Logging.Info(string.Format("VPN connection '{0}' is connected for {1}", CurrentState.ActiveVpn.Ref, name), 1002);
                }
                // The flags are updated last, so the next refresh compares against the state just
                // stored.
                InternetActive = CurrentState.ActiveInternet.IsConnected();
                VpnActive = CurrentState.ActiveVpn.IsConnected();

                return newState;
            }
            catch (Exception e)
            {
                Logging.Error("Error while refreshing state", e);
                return null;
            }
        }

        /// <summary>
        /// Returns CurrentState as a Base64 string produced by CardState.serializeToBase64.
        /// </summary>
        public string serializedState()
        {
            lock(this.CurrentState)
            {
                return CardState.serializeToBase64(this.CurrentState);
            }
        }

        /// <summary>
        /// Stops the VPN first, then the internet connection. Each phase loops while the connection
        /// is not disconnected, for at most 21 passes (currentTimeout 0 through 20) of
        /// PollingInterval each. For example, a 500 ms interval allows up to 10.5 s per phase.
        /// </summary>
        public void StopAll()
        {
            int timeoutFactor = 20;
            int currentTimeout = 0;

            // CurrentState changes between passes only when a refreshState runs, either the one
            // inside stopConnection or one from another caller.
            while (!CurrentState.ActiveVpn.IsDisconnected() && currentTimeout <= timeoutFactor)
            {

                // A stop action is sent only while the VPN is connected or connecting. In any
                // other non-disconnected status, the loop just waits.
                if (CurrentState.ActiveVpn.IsConnected() || CurrentState.ActiveVpn.IsConnecting())
                {
                    Logging.Debug("Stopping VPN: " + CurrentState.ActiveVpn.GetStatus());
                    this.stopConnection("vpn");
                }
                currentTimeout++;
                Thread.Sleep(this.config.PollingInterval);

            }
            currentTimeout = 0;

            while (!CurrentState.ActiveInternet.IsDisconnected() && currentTimeout <= timeoutFactor)
            {
                // Same check for the internet connection, run only after the VPN phase has ended.
                if (CurrentState.ActiveInternet.IsConnected() || CurrentState.ActiveInternet.IsConnecting())
                {
                    Logging.Debug("Stopping Internet: " + CurrentState.ActiveInternet.GetStatus());
                    this.stopConnection("internet");
                }
                currentTimeout++;
                Thread.Sleep(this.config.PollingInterval);
            }
        }

        /// <summary>
        /// Returns the parsed state XML without touching CurrentState, or null when there is no
        /// response, the reply is HTML, or parsing fails. Non-empty arguments must already start
        /// with "?".
        /// </summary>
        private XmlDocument queryState(string arguments, float timeoutFactor = 1)
        {
            // Lang is always added. Empty arguments become "?Lang=en", and "?action=reboot"
            // becomes "?action=reboot&Lang=en".
            if (String.IsNullOrEmpty(arguments))
            {
                arguments = "?Lang=" + Veltanex.EscapeString(Lang);
            } else
            {
                arguments = arguments + "&Lang=" + Veltanex.EscapeString(Lang);
            }
            Logging.Debug("queryState('" + MaskSecrets(arguments) + "')");

            XmlDocument doc = new XmlDocument();

            string url = String.Format("http://{0}/state.cst{1}", veltanexAdapter.IPAddr, arguments);

            // The timeout is the configured value times the factor, truncated to int.
            // rekeySmartcard passes 8.0 to get eight times the normal limit.
            HttpWebResponse response = Veltanex.SendHTTPRequest(url, (int)(config.VeltanexTimeout * timeoutFactor), true, veltanexCookies, true);

            if (response == null)
            {
                return null;
            }
            string data = String.Empty;
            try
            {
                /* This can return!
                 * HTML as of late, mostly when connection to veltanex is lost
                 */
                data = ReadData(response);

                // The HTML check runs before XML parsing, so a login page is reported through
                // ReceivedLoginPage instead of surfacing as a parse error.
                if (DataIsHtml(data))
                {
                    ReceivedLoginPage = DataIsLoginHtml(data);
                    Logging.Error(String.Format("Received invalid xml for queryState: '{0}'", data));
                    response.Close();
                    return null;
                }

                // Parsing goes through a StringReader because the body has already been read into
                // a string.
                doc.Load(new StringReader(data));
            }
            catch (Exception e)
            {
                // The raw reply is logged to help diagnose malformed XML.
                Logging.Error("XML State parsing failed:\n'" + data + "'", e);
                return null;
            }
            finally
            {
                response.Close();
            }
            return doc;

        }

        /// <summary>
        /// Sends a request to index.cst with the shared cookie container and the unscaled
        /// configured timeout. The caller must close the returned response, which may be null.
        /// </summary>
        private HttpWebResponse queryIndex(string arguments)
        {
            Logging.Debug("queryIndex('" + MaskSecrets(arguments) + "')");
            string url = String.Format("http://{0}/index.cst{1}", veltanexAdapter.IPAddr, arguments);
            return Veltanex.SendHTTPRequest(url, config.VeltanexTimeout, true, veltanexCookies, true);

        }

        /// <summary>
        /// Null passes through unchanged. Every matched secret keeps its key and gets "***" as its
        /// value.
        /// </summary>
        private static string MaskSecrets(string arguments)
        {
            return arguments == null ? null : secretArgsRegex.Replace(arguments, "$1=***");
        }

        /// <summary>
        /// Checks the request against the last refreshed state before sending the start action. The
        /// return codes are fixed strings. "Connecting" means the action was sent, whatever the
        /// outcome of that refresh.
        /// </summary>
        public String startConnection(string Ref, string type)
        {
            switch (type)
            {
                // An internet start is rejected while the internet is already connecting or
                // connected, or when Ref is not among the known networks.
                case "internet":
                    if(this.CurrentState.ActiveInternet.IsConnecting())
                    {
                        return "InternetAlreadyConnecting";
                    }
                    else if(this.CurrentState.ActiveInternet.IsConnected())
                    {
                        return "InternetAlreadyConnected";
                    }

                    var internets = this.CurrentState.Networks;
                    if(internets.FirstOrDefault(o => o.ID == Ref) == null)
                    {
                        return "UnknownInternetConnection";
                    }

                    break;

                // The order matters. A VPN that is already connecting is reported first, then a
                // missing internet connection, and only then a VPN that is already connected.
                case "vpn":
                    if(this.CurrentState.ActiveVpn.IsConnecting())
                    {
                        return "VpnAlreadyConnecting";
                    }
                    else if(!this.CurrentState.ActiveInternet.IsConnected())
                    {
                        return "VpnNeedsInternet";
                    }
                    else if(this.CurrentState.ActiveVpn.IsConnected())
                    {
                        return "VpnAlreadyConnected";
                    }

                    var vpns = this.CurrentState.VPNs;
                    if(vpns.FirstOrDefault(o => o.ID == Ref) == null)
                    {
                        return "UnknownVpnConnection";
                    }
                    break;

                default:
                    return "UnknownConnectionType";

            }
            // For example, type "vpn" and Ref "v1" send "?action.vpn.start=true&args.start.0=v1".
            this.refreshState(String.Format("?action.{0}.start=true&args.start.0={1}", type, Veltanex.EscapeString(Ref)));
            return "Connecting";

        }

        /// <summary>
        /// Both IDs are validated against the last state. If the internet is already up, only the
        /// VPN is started, through startConnection and its checks. Otherwise a single internet
        /// start carries the VPN ID as the second argument.
        /// </summary>
        public String startDualConnection(string internetRef, string vpnRef)
        {
            if(this.CurrentState.Networks.FirstOrDefault(o => o.ID == internetRef) == null)
            {
                return "UnknownInternetConnection";
            }
            if(this.CurrentState.VPNs.FirstOrDefault(o => o.ID == vpnRef) == null)
            {
                return "UnknownVpnConnection";
            }

            if(this.CurrentState.ActiveInternet.IsConnected())
            {
                return this.startConnection(vpnRef, "vpn");
            }
            this.refreshState(String.Format("?action.internet.start=true&args.start.0={0}&args.start.1={1}", Veltanex.EscapeString(internetRef), Veltanex.EscapeString(vpnRef)));
            return "Connecting";

        }

        /// <summary>
        /// Stopping the internet connection first stops an active VPN through a recursive call, so
        /// the VPN is always torn down before the link it runs over.
        /// </summary>
        public String stopConnection(string type)
        {
            if(type != "internet" && type != "vpn")
            {
                return "UnknownConnectionType";
            }
            if(type == "internet" && this.CurrentState.ActiveVpn.IsConnected())
            {
                if(this.stopConnection("vpn") != "Disconnecting")
                {
                    return "VPNDisconnectFailed";
                }
            }
            this.refreshState(String.Format("?action.{0}.disconnect=true&args.disconnect.0=disconnect", type));
            return "Disconnecting";
        }

        /// <summary>
        /// Network IDs are snapshotted, editProfile runs with the "select" ID, and then any ID
        /// present in the refreshed CurrentState but absent from the snapshot is taken as the new
        /// profile. This relies on editProfile's refresh having replaced CurrentState. It returns
        /// "Successful" followed by the first new ID.
        /// </summary>
        public string createInetProfile(Dictionary<string, string> connectionArgs, string lang)
        {
            if(!this.CurrentState.APIVersion.SupportsProfileOps())
            {
                return "Failed NotSupported";
            }
            var oldNetworks = new List<CardNetwork>(this.CurrentState.Networks);
            var selectResult = this.editProfile("select", connectionArgs, lang);
            if(selectResult != "Successful")
            {
                return selectResult;
            }
            var addedNetworks = this.CurrentState.Networks.Where(net => !oldNetworks.Any(net2 => net.ID == net2.ID));
            if(!addedNetworks.Any())
            {
                Logging.Error("No new network after connection creation found");
                return "NoNewNetwork";
            }
            return "Successful " + addedNetworks.First().ID;

        }

        /// <summary>
        /// Returns "Successful", "Failed" followed by a reason, or "Syntax" followed by key=message
        /// pairs joined with "&amp;" that name the parameters that are missing or rejected. The
        /// caller's connectionArgs dictionary is modified in place.
        /// </summary>
        public string editProfile(string id, Dictionary<string, string> connectionArgs, string lang)
        {
            //code and error id:
            //success/failed errorid
            if(!this.CurrentState.APIVersion.SupportsProfileOps())
            {
                return "Failed NotSupported";
            }
            else if(!connectionArgs.ContainsKey("internet_type"))
            {
                return "Failed NoType";
            }

            string type = connectionArgs["internet_type"];

            // Parameters the API expects to be specified for every connection type
            if(!Veltanex.argsForConnType.ContainsKey(type))
            {
                return "Failed UnknownType";
            }

            // The value of a required parameter decides how it is handled. A fixed string is
            // forced into the arguments. A value starting with "?" is a hint that is reported
            // without its "?" when the parameter is missing. Null means the parameter is required
            // with no hint.
            Dictionary<string, string> requiredParameters = Veltanex.argsForConnType[type];

            // Check if the API version in use expects a different parmameter name
            if(this.CurrentState.APIVersion.NewDns())
            {
                // With NewDns, the DNS key dnssrv.parent.1 is renamed to dnssrv.0.parent.1, both
                // in the required set and in the caller's arguments, so the later checks and
                // request use the new name.
                if(requiredParameters.ContainsKey("dnssrv.parent.1"))
                {
                    requiredParameters.Add("dnssrv.0.parent.1", requiredParameters["dnssrv.parent.1"]);
                    requiredParameters.Remove("dnssrv.parent.1");
                }

                if(connectionArgs.ContainsKey("dnssrv.parent.1"))
                {
                    connectionArgs.Add("dnssrv.0.parent.1", connectionArgs["dnssrv.parent.1"]);
                    connectionArgs.Remove("dnssrv.parent.1");
                }
            }

            // Required parameters with a fixed value always take that value in the connection arguments
            foreach(KeyValuePair<string, string> kvp in requiredParameters.Where(kvp => kvp.Value != null && !kvp.Value.StartsWith("?")))
            {
                // For example, given required {mode:"auto", user:"?guest", pw:null} and empty
                // arguments, mode is set to "auto" here and the check below returns "Syntax
                // user=guest&pw".
                connectionArgs[kvp.Key] = kvp.Value;
            }

            // If a required parameter is missing in the connection arguments, fail
            var missingArgs = requiredParameters
                 .Where(arg => !connectionArgs.Keys.Contains(arg.Key))
                 .Select(ma => { return ma.Value != null ? ma.Key + "=" + Veltanex.EscapeString(ma.Value.Substring(1)) : ma.Key; });

            if(missingArgs.Any())
            {
                return "Syntax " + string.Join("&", missingArgs);
            }

            // Each argument is sent as config.wizard.<key>=<escaped value>.
            var connectionArgStrings = connectionArgs
                .Select(kvp => String.Format("config.wizard.{0}={1}", kvp.Key, Veltanex.EscapeString(kvp.Value))).ToList();

            // This is checked twice for some reason by the API
            if(connectionArgs.ContainsKey("interfaces.3.subtype.physical.wifi_psk"))
            {
                // The WiFi key is sent a second time under a confirm.wizard field with the same
                // value.
                connectionArgStrings.Add("confirm.wizard.interfaces.3.subtype.physical.wifi_psk=" + Veltanex.EscapeString(connectionArgs["interfaces.3.subtype.physical.wifi_psk"]));
            }


            // The wizard is reset through select and then exit, and then opened on the profile ID.
            // These calls use queryState, so their replies are ignored and CurrentState is not
            // touched until the save below.
            queryState("?action.wizard.reset=true&args.reset.0=select");
            queryState("?action.wizard.reset=true&args.reset.0=exit");
            queryState("?action.wizard.edit=true&args.edit.0=" + Veltanex.EscapeString(id));
            // The save runs through refreshState, so the state it returns, and CurrentState,
            // reflect the result of saving.
            var cardState = this.refreshState("?Lang=" + Veltanex.EscapeString(lang) + "&action.wizard.save=true&args.save.0=quicksave&" + string.Join("&", connectionArgStrings));
            if(cardState == null)
            {
                return "Failed StateRefresh";
            }

            // Action errors take precedence over syntax errors, and only the first action error's
            // message is returned.
            var actionErrors = cardState.Errors.Where(e => e.Type == "ACTION");
            if(actionErrors.Any())
            {
                return "Failed " + actionErrors.First().Message;
            }

            var syntaxErrors = cardState.Errors.Where(e => e.Type == "SYNTAX");
            var syntaxErrorStrings = new List<string>();
            foreach(var syntaxError in syntaxErrors)
            {
                var ID = syntaxError.ID;
                var escapedMsg = Veltanex.EscapeString(syntaxError.Message);

                // Only syntax errors on wizard keys can be mapped back to caller arguments. Errors
                // on other keys are logged and dropped.
                if(!ID.StartsWith("config.wizard."))
                {
                    Logging.Error("Got syntax error for non-wizard key " + ID + " while trying to create connection");
                    continue;
                }
                ID = ID.Substring("config.wizard.".Length);

                // This is a prefix match, so one error can cover several required keys. For
                // example, with required keys x.1 and x.2, the error ID config.wizard.x yields
                // "x.1=msg&x.2=msg".
                var addMultiple = requiredParameters.Keys.Where(k => k.StartsWith(ID));

                if(!addMultiple.Any())
                {
                    syntaxErrorStrings.Add(string.Format("{0}={1}", ID, escapedMsg));
                }
                else
                {
                    syntaxErrorStrings.AddRange(addMultiple.Select(arg => string.Format("{0}={1}", arg, escapedMsg)));
                }

            }
            if(syntaxErrorStrings.Any())
            {
                return "Syntax " + string.Join("&", syntaxErrorStrings);
            }

            return "Successful";
        }

        /// <summary>
        /// Copies the cookies stored for the old address onto the new address so the session
        /// continues after the adapter changes. The old IP is read before veltanexAdapter is
        /// replaced, which makes this order necessary.
        /// </summary>
        internal void UpdateAdapter(CardAdapter adapter)
        {
            Logging.Info(string.Format("Updating Adapter from {0} to {1}", veltanexAdapter.IPAddr, adapter.IPAddr));

            Uri uriOld = new Uri(string.Format("http://{0}/", veltanexAdapter.IPAddr));
            Uri uriNew = new Uri(string.Format("http://{0}/", adapter.IPAddr));

            veltanexCookies.Add(uriNew, veltanexCookies.GetCookies(uriOld));
            veltanexAdapter = adapter;
        }

        /// <summary>
        /// Deletion takes two requests: one names the profile, the other confirms it. If the first
        /// reply lists an INTERNET error, its message is returned and no confirmation is sent.
        /// </summary>
        public String deleteProfile(string ID)
        {

            var cardState = this.refreshState("?action.delete.id&args.id.0=" + Veltanex.EscapeString(ID));
            if(cardState == null)
            {
                return "Failed StateRefresh";
            }

            var errors = cardState.Errors.Where(e => e.Type == "INTERNET");

            if(errors.Any())
            {
                return errors.First().Message;
            }

            this.refreshState("?action.delete.ok&args.ok.0=ok");

            return "Successful";

        }

        /// <summary>
        /// Sends wizard values without a save action, only to collect validation results. It
        /// returns "Pass", "Failed StateRefresh", or "Syntax" followed by pairs. Unlike
        /// editProfile, it ignores ACTION errors and does not expand prefixes.
        /// </summary>
        public String checkSyntax(Dictionary<string, string> connectionArgs, string lang)
        {
            var connectionArgStrings = connectionArgs.Select(kvp => String.Format("config.wizard.{0}={1}", kvp.Key, Veltanex.EscapeString(kvp.Value))).ToList();

            if(connectionArgs.ContainsKey("interfaces.3.subtype.physical.wifi_psk"))
            {
                connectionArgStrings.Add("confirm.wizard.interfaces.3.subtype.physical.wifi_psk=" + Veltanex.EscapeString(connectionArgs["interfaces.3.subtype.physical.wifi_psk"]));
            }

            var cardState = this.refreshState("?Lang=" + Veltanex.EscapeString(lang) + "&" + string.Join("&", connectionArgStrings));
            if(cardState == null)
            {
                return "Failed StateRefresh";
            }

            var syntaxErrors = cardState.Errors.Where(o => o.Type == "SYNTAX");
            var syntaxErrorStrings = new List<string>();

            foreach(var syntaxError in syntaxErrors)
            {
                var ID = syntaxError.ID;
                var escapedMsg = Veltanex.EscapeString(syntaxError.Message);

                if(!ID.StartsWith("config.wizard."))
                {
                    Logging.Debug("Got syntax error for non-wizard key " + ID + " while checking syntax");
                    continue;
                }

                ID = ID.Substring("config.wizard.".Length);
                syntaxErrorStrings.Add(string.Format("{0}={1}", ID, escapedMsg));

            }
            if(syntaxErrorStrings.Any())
            {
                return "Syntax " + string.Join("&", syntaxErrorStrings);
            }

            return "Pass";

        }

        /// <summary>
        /// Requests the detailed profile view, then looks the ID up in the refreshed networks. It
        /// returns null when the refresh fails or no network has that ID.
        /// </summary>
        public Dictionary<string, string> getProfileParams(string ID)
        {
            var cardState = this.refreshState("?profile_detail=1");
            if(cardState == null)
            {
                return null;
            }
            var net = cardState.Networks.FirstOrDefault(n => n.ID == ID);
            if(net != null)
            {
                return net.GetParameters();
            }
            return null;

        }

        /// <summary>
        /// Acknowledges an info message with the given ID. The result means the card no longer
        /// lists it.
        /// </summary>
        public Boolean acknowledgeNotification(string ID)
        {
            return acknowledge("?action.infoack.msg=true&args.msg.0=", "MSG", ID);
        }

        /// <summary>
        /// Same as acknowledgeNotification, but for jobs listed under JOB elements.
        /// </summary>
        public Boolean acknowledgeJob(string ID)
        {
            return acknowledge("?action.joback.job=true&args.job.0=", "JOB", ID);
        }

        /// <summary>
        /// Acknowledged when the card answers and no longer lists the entry.
        /// </summary>
        private Boolean acknowledge(string action, string element, string ID)
        {
            try
            {
                XmlDocument state = queryState(action + Veltanex.EscapeString(ID));
                // The check uses queryState, so CurrentState is not updated here. It is true only
                // when a reply was parsed and has no element with that ID under /STATE/INFO.
                return state != null && state.SelectSingleNode("/STATE/INFO/" + element + "[@ID='" + ID + "']") == null;
            }
            catch (XPathException)
            {
                // An ID that makes the XPath expression invalid is reported as acknowledged.
                return true;
            }
        }

        /// <summary>
        /// Sends the credentials with the WISPr auth action as temporary config values, then
        /// returns the active internet connection's WISPr status from the refreshed state.
        /// </summary>
        public String wisprLogin(string username, string password)
        {
            var cardState = this.refreshState(String.Format("?action.wispr.auth=true&args.auth.0=auth&config.tmp.gui.wispr.user={0}&config.tmp.gui.wispr.passwd={1}", Veltanex.EscapeString(username), Veltanex.EscapeString(password)));
            if(cardState == null)
            {
                return "Failed StateRefresh";
            }
            return cardState.ActiveInternet.GetWISPrStatus();

        }

        /// <summary>
        /// Cancels a WISPr login. It returns the resulting WISPr status, or "Failed StateRefresh"
        /// when the refresh fails.
        /// </summary>
        public String wisprCancelLogin()
        {
            var cardState = this.refreshState("?action.wispr.cancel=true&args.cancel.0=cancel");
            if(cardState == null)
            {
                return "Failed StateRefresh";
            }
            return cardState.ActiveInternet.GetWISPrStatus();

        }

        /// <summary>
        /// Does nothing when the API version lacks reboot support. The state returned by the reboot
        /// request is ignored.
        /// </summary>
        public void Reboot()
        {
            if (!this.CurrentState.APIVersion.SupportsReboot())
            {
                return;
            }
            this.refreshState("?action=reboot");

        }

        /// <summary>
        /// Returns the state fetched with the syslog submenu. It is null when the API version lacks
        /// syslog support or the refresh fails.
        /// </summary>
        public CardState Log()
        {
            if (!this.CurrentState.APIVersion.SupportsSyslog())
            {
                return null;
            }
            return this.refreshState("?submenu=syslogc");
        }

        /// <summary>
        /// The ServiceReturned holds either an error message or the scanned list. ACTION and WIZARD
        /// errors both count as scan failures, and the first one's message is returned.
        /// </summary>
        public ServiceReturned<List<CardScannedWLAN>> scanWLANs()
        {
            if(!this.CurrentState.APIVersion.SupportsWifiScanning())
            {
                return new ServiceReturned<List<CardScannedWLAN>>("WiFi scanning not supported");
            }
            var cardState = this.refreshState("?action=wifi_scan");
            if(cardState == null)
            {
                return new ServiceReturned<List<CardScannedWLAN>>("State refresh failed");
            }
            var errors = cardState.Errors.Where(e => e.Type == "ACTION" || e.Type == "WIZARD");
            if(errors.Any())
            {
                var error = errors.First().Message;
                Logging.Error("Veltanex reported error while scanning for WiFis: " + error);
                return new ServiceReturned<List<CardScannedWLAN>>(error);
            }
            return new ServiceReturned<List<CardScannedWLAN>>(cardState.WLANs);
        }

        /// <summary>
        /// Same pattern as scanWLANs, returning the refreshed Blueteeth list.
        /// </summary>
        public ServiceReturned<List<CardScannedBT>> scanBluetooth()
        {
            if(!this.CurrentState.APIVersion.SupportsBluetoothOps())
            {
                return new ServiceReturned<List<CardScannedBT>>("BT scanning not supported");
            }
            var cardState = this.refreshState("?action=bt_scan");
            if(cardState == null)
            {
                return new ServiceReturned<List<CardScannedBT>>("State refresh failed");
            }

            var errors = cardState.Errors.Where(o => o.Type == "ACTION" || o.Type == "WIZARD");
            if(errors.Any())
            {
                var error = errors.First().Message;
                Logging.Error("Veltanex reported error while scanning for Bluetooth devices: " + error);
                return new ServiceReturned<List<CardScannedBT>>(error);
            }
            return new ServiceReturned<List<CardScannedBT>>(cardState.Blueteeth);

        }

        /// <summary>
        /// Reports success only when the refreshed scan list contains the ID and its paired value
        /// is "1". Anything else returns "Failed".
        /// </summary>
        public String pairBluetooth(String id)
        {
            if(!this.CurrentState.APIVersion.SupportsBluetoothOps())
            {
                return "Failed NotSupported";
            }
            var cardState = this.refreshState("?action.bt_pair.pair=true&args.pair.0=" + Veltanex.EscapeString(id));
            if(cardState == null)
            {
                return "Failed StateRefresh";

            }
            var scannedBT = cardState.Blueteeth.Where(bt => bt.ID == id);
            if(scannedBT.Any() && scannedBT.First().GetPaired() == "1")
            {
                return "Successful";
            }
            return "Failed";

        }

        /// <summary>
        /// The PIN travels as args.rk.0, which the masking pattern hides in logs. Errors of type
        /// REKEY, or ACTION errors with ID "rekey", count as failures.
        /// </summary>
        public string rekeySmartcard(string lang, string pin)
        {
            if(!this.CurrentState.APIVersion.SupportsRekeying())
            {
                return "Failed NotSupported";
            }
            var cardState = this.refreshState("?Lang=" + Veltanex.EscapeString(lang) + "&action.rekey.rk=true&args.rk.0=" + Veltanex.EscapeString(pin) + "&args.rk.1=block", timeoutFactor: 8.0f);
            if(cardState == null)
            {
                return "Failed StateRefresh";
            }
            var rekeyErrors = cardState.Errors.Where(e => e.Type == "REKEY" || (e.Type == "ACTION" && e.ID == "rekey"));
            if(rekeyErrors.Any())
            {
                return "Failed " + rekeyErrors.First().Message;
            }
            return "Successful";
        }

        /// <summary>
        /// args.pins.0 is "-u" when unlock is set and "-p" otherwise. The old PIN goes in
        /// args.pins.1 and the new PIN in both args.pins.2 and args.pins.3. The masking pattern
        /// covers all four.
        /// </summary>
        public string changeSmartcardPin(string lang, string oldpin, string newpin, bool unlock)
        {
            var locktype = unlock ? "-u" : "-p";
            var cardState = this.refreshState(String.Format("?Lang={0}&action.change_pin.pins=true&args.pins.0={3}&args.pins.1={1}&args.pins.2={2}&args.pins.3={2}", Veltanex.EscapeString(lang), Veltanex.EscapeString(oldpin), Veltanex.EscapeString(newpin), locktype));
            if(cardState == null)
            {
                return "Failed StateRefresh";
            }
            // Only ACTION errors with ID "change_pin" count as failures.
            var changePinErrors = cardState.Errors.Where(e => e.Type == "ACTION" && e.ID == "change_pin");
            if(changePinErrors.Any())
            {
                return "Failed " + changePinErrors.First().Message;
            }
            return "Successful";
        }

        /// <summary>
        /// A null response becomes an empty string, which callers treat as "no data".
        /// </summary>
        public static String ReadData(HttpWebResponse response)
        {
            if (response == null)
            {
                return "";
            }
            Logging.Debug("Reading data");
            string responseData = Veltanex.ReadData(response);
            Logging.Debug(String.Format("Read {0}", responseData.Length));
            return responseData;
        }

        /// <summary>
        /// True when the text contains an HTML doctype anywhere, as matched by htmlRegex.
        /// </summary>
        public Boolean DataIsHtml(string data)
        {
            return htmlRegex.IsMatch(data);
        }

        /// <summary>
        /// True when an HTML title ends in " Login". queryState uses this to set ReceivedLoginPage.
        /// </summary>
        public Boolean DataIsLoginHtml(string data)
        {
            return htmlLoginRegex.IsMatch(data);
        }
    }
}
