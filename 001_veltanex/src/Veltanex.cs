/*
 * Client side of a local HTTP command channel to a Windows service. Each public call builds a
 * query such as "?cmd=connected&…". AskService checks that the service is running, appends a
 * marker when the caller is the system account, sends the query to the address from VeltanexConfig
 * and reads the whole UTF-8 reply. A reply is plain text, a boolean that the wrappers parse, or an
 * object in the "length:Base64" form that SerializeToBase64 writes and DeserializeFromBase64 reads
 * back under ServiceTypesBinder. Most failures come back as fixed strings or null rather than
 * exceptions, and the cached IsVroni result chooses the service name, GUI executable and event log
 * source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Authentication;
using System.Security.Principal;

using log4net;
using System.ServiceProcess;
using System.Management;

namespace veltanex {
    static public class Veltanex {

        /// <summary>
        /// Prefix of the per-user UI mutex name that OpenUIMutex builds.
        /// </summary>
        const string UIMutexName = "Veltanex";
        /// <summary>
        /// Cache for IsVroni; null until the first call, then fixed for the rest of the process.
        /// </summary>
        private static bool? _isVroni = null;
        /// <summary>
        /// Holds the opened or created mutex in a static field so it stays alive as long as the
        /// process, not just for the duration of OpenUIMutex.
        /// </summary>
        private static Mutex UIMutex = null;

        /// <summary>
        /// Reduces the language to "de" or "en". A configured GuiLanguage wins over the thread's UI
        /// culture, so "de-AT" gives "de" and "fr-FR" gives "en". The check is case-sensitive, so
        /// "DE" also gives "en".
        /// </summary>
        public static string Culture() {
            try {
                VeltanexConfig cfg = VeltanexConfig.GetConfig("");
                string lang = String.IsNullOrEmpty(cfg.GuiLanguage) ? System.Threading.Thread.CurrentThread.CurrentUICulture.ToString() : cfg.GuiLanguage;
                if (lang.StartsWith("de"))
                    return "de";
                else
                    return "en";
            } catch(Exception e) {
                // A config failure still yields a usable language, so callers building commands
                // never see an exception from here.
                Logging.Error(e);
                return "en";
            }
        }

        /// <summary>
        /// True when a debugger is attached or the TEST variable parses as a boolean true ("true"
        /// or "True"). AskService and GetCurrentCardState use this to skip the service-running
        /// check.
        /// </summary>
        public static bool IsTestEnv() {
            bool test = System.Diagnostics.Debugger.IsAttached;
            if (!test) {
                // test if TEST env variable is set to true
                bool.TryParse(Environment.GetEnvironmentVariable("TEST"), out test);
            }
            // TryParse leaves test false when the variable is missing or unparseable, so only a
            // real "true" enables test mode.
            return test;
        }

        /// <summary>
        /// Directory of the file the executing assembly was loaded from; the Uri turns the file:
        /// codebase into a local path.
        /// </summary>
        public static string InstallPath() {
            string codebase = (new Uri(Assembly.GetExecutingAssembly().CodeBase)).LocalPath;
            return Path.GetDirectoryName(codebase);
        }

        public static string GuiExe() {
            string ip = InstallPath();
            // The Vroni variant ships a different GUI executable in the same directory.
            if (!IsVroni("")) return ip + @"\veltanex-gui.exe";
            else return ip + @"\vroni-gui.exe";
        }

        public static string LogonUiExe() {
            string ip = InstallPath();
            return ip + @"\LogonUI.exe";
        }

        /// <summary>
        /// True when the current process runs as the LocalSystem account. AskService then appends
        /// "&amp;cp=true" to every request.
        /// </summary>
        public static bool IsCpContext() {
            using (WindowsIdentity wid = WindowsIdentity.GetCurrent()) {
                return wid.IsSystem;
            }
        }

        /// <summary>
        /// Only the first call does any work; later calls return the cached answer and ignore path.
        /// With no path given, the assembly's directory is used. The result is true if either
        /// vroni.config or vroni-test.config exists there.
        /// </summary>
        public static bool IsVroni(string path = "") {
            if (_isVroni.HasValue) return _isVroni.Value;

            if (String.IsNullOrEmpty(path)) {
                try {
                    string codebase = (new Uri(Assembly.GetExecutingAssembly().CodeBase)).LocalPath;
                    path = Path.GetDirectoryName(codebase);
                    // If the lookup throws, path stays empty and the file checks below run against
                    // "\vroni.config".
                    Logging.Debug("IsVroni Path: " + path);
                }
                catch { }
            }

            _isVroni = System.IO.File.Exists(path + @"\vroni.config") || System.IO.File.Exists(path + @"\vroni-test.config");
            return _isVroni.Value;
        }

        /// <summary>
        /// Returns true when a mutex with this user- and type-specific name already exists, meaning
        /// another instance holds it. Otherwise the mutex is created already owned by this thread
        /// and false is returned. Either way UIMutex keeps the handle.
        /// </summary>
        public static bool OpenUIMutex(string type) {
            string name = UIMutexName + "_" + Environment.UserName + "_" + type;
            try
            {
                UIMutex = Mutex.OpenExisting(name);
                return true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                UIMutex = new Mutex(true, name);
                return false;
            }
        }


        /// <summary>
        /// The service answers "True" or "False". Any other text, such as "Service Not Running",
        /// fails Boolean.Parse and is rethrown with that text as the message.
        /// </summary>
        public static bool Connected() {
            string result = PassCommand("connected");
            try {
                return Boolean.Parse(result);
            }
            catch {
                // The reply text becomes the exception message, so callers can show the service's
                // own error.
                throw new Exception(result);
            }
        }

        public static bool Reachable() {
            string result = PassCommand("reachable");
            try {
                return Boolean.Parse(result);
            }
            catch {
                throw new Exception(result);
            }
        }

        /// <summary>
        /// A bool formats as "True" or "False", so the query becomes for example
        /// "?cmd=auth&amp;isinitial=False".
        /// </summary>
        public static bool AuthStatus(bool isinitial = false) {
            string result = PassCommand("auth&isinitial="+isinitial);
            try {
                return Boolean.Parse(result);
            }
            catch {
                throw new Exception(result);
            }
        }

        public static string MachineAuthStatus() {
            return PassCommand("machineauth");
        }

        public static string Logout() {
            return PassCommand("logout");
        }

        /// <summary>
        /// Name and password are percent-encoded, so characters such as '&amp;' or '=' cannot break
        /// the query. The reply language comes from Culture().
        /// </summary>
        public static string Login(String username, String password) {
            return AskService(String.Format("?cmd=login&login={0}&passwd={1}&lang={2}", EscapeString(username), EscapeString(password), Culture()));
        }

        public static string RunningConfig() {
            return PassCommand("config");
        }

        /// <summary>
        /// type is used both in the command and as the parameter prefix: type "vpn" with Ref "7"
        /// gives "?cmd=start_vpn&amp;vpn_ref=7". Neither value is escaped.
        /// </summary>
        public static string StartConnection(string type, string Ref) {
            return AskService(String.Format("?cmd=start_{0}&{0}_ref={1}", type, Ref));
        }

        public static string StartDualConnection(string internetRef, string vpnRef) {
            return AskService(String.Format("?cmd=start_dual&internet_ref={0}&vpn_ref={1}", internetRef, vpnRef));
        }

        public static string StopConnection(string type) {
            return AskService(String.Format("?cmd=stop_{0}", type));
        }

        /// <summary>
        /// Unlike Connected, a non-boolean reply here escapes as a FormatException from
        /// Boolean.Parse.
        /// </summary>
        public static bool AckNotification(string ID) {
            return Boolean.Parse(AskService("?cmd=ack_notification&id=" + ID));
        }

        public static bool AckJob(string ID) {
            return Boolean.Parse(AskService("?cmd=ack_job&id=" + ID));
        }

        public static string WisprLogin(String username, String password) {
            return AskService(String.Format("?cmd=wispr_login&username={0}&password={1}", EscapeString(username), EscapeString(password)));
        }

        public static string CancelWisprLogin() {
            return PassCommand("wispr_cancel_login");
        }

        public static string ServiceVersion() {
            return PassCommand("version");
        }


        public static string GetVeltanexIp() {
            return PassCommand("cardip");
        }

        public static string GetVeltanexHwName() {
            return PassCommand("hwname");
        }

        public static string GetVeltanexSerial() {
            return PassCommand("serial");
        }

        /// <summary>
        /// Any failure to fetch or decode the adapter yields null.
        /// </summary>
        public static CardAdapter GetAdapter() {
            try {
                return DeserializeFromBase64<CardAdapter>(PassCommand("adapter"));
            } catch {
                return null;
            }
        }

        /// <summary>
        /// A null adapter from GetAdapter raises NullReferenceException here, which the catch maps
        /// to UNKNOWN.
        /// </summary>
        public static VeltanexVersion GetVeltanexVersion() {
            try {
                return GetAdapter().VeltanexVersion;
            } catch {
                return VeltanexVersion.UNKNOWN;
            }
        }

        public static string GetAdapterProperties() {
            return PassCommand("adapter_properties");
        }

        public static ServiceReturned<List<CardScannedWLAN>> ScanWLANs() {
            // The factor of 2 doubles the configured service timeout, since a scan waits longer
            // than a plain query.
            return RequestObject<List<CardScannedWLAN>>("scan_wlans", 2f);
        }

        public static ServiceReturned<List<CardScannedBT>> ScanBluetooth() {
            return RequestObject<List<CardScannedBT>>("scan_bt", 2f);
        }

        public static string PairBluetooth(string id) {
            return PassCommand("pair_bt&id="+id, 4.0f);
        }

        public static string CreateProfile(Dictionary<string, string> args) {
            // Keys are sent as given and only the values are escaped. For example {name: "a b"}
            // becomes "create_profile&lang=en&name=a%20b". An empty dictionary leaves a trailing
            // "&".
            return PassCommand("create_profile&lang=" + Culture() + "&" + String.Join("&", args.Select(kvp => String.Format("{0}={1}", kvp.Key, EscapeString(kvp.Value))) ));
        }

        public static string EditProfile(string id, Dictionary<string, string> args) {
            return PassCommand("edit_profile&id="+id+"&lang=" + Culture() + "&" + String.Join("&", args.Select(kvp => String.Format("{0}={1}", kvp.Key, EscapeString(kvp.Value)))));
        }

        public static string DeleteProfile(string id) {
            return PassCommand("delete_profile&id="+id);
        }

        public static Dictionary<string, string> GetProfileParams(string id) {
            string res = PassCommand("get_profile_params&id="+id);
            // "Failed" is the service's error reply. Any other reply that is not in
            // "length:Base64" form also ends as null through DeserializeFromBase64.
            if (res == "Failed") return null;
            return DeserializeFromBase64<Dictionary<string, string>>(res);
        }

        public static string CheckProfileArgs(Dictionary<string, string> args) {
            return PassCommand("check_profile_args&lang=" + Culture() + "&" + String.Join("&", args.Select(kvp => String.Format("{0}={1}", kvp.Key, EscapeString(kvp.Value)))));
        }

        public static string RekeySmartcard(string pin) {
            return PassCommand("rekey&lang=" + Culture() + "&pin="+EscapeString(pin), 4.0f);
        }

        public static string ChangeSmartcardPin(string oldpin, string newpin) {
            return PassCommand("change_pin&lang=" + Culture() + "&oldpin="+EscapeString(oldpin)+"&newpin="+EscapeString(newpin));
        }    
    
        public static string UnlockSmartcardPin(string oldpin, string newpin) {
            return PassCommand("unlock_pin&lang=" + Culture() + "&oldpin="+EscapeString(oldpin)+"&newpin="+EscapeString(newpin));
        }


        /// <summary>
        /// Parameter template for a LAN profile. Each value is a fixed string, null, or text
        /// beginning with '?' that spells out the expected form, such as "?x.x.x.x" or "?0-32".
        /// </summary>
        public static Dictionary<string, string> lanArgs = new Dictionary<string, string>() {
            { "profile_name", null },
            { "profile_type", "internet" },
            { "profile_isauto", "?1/0" },
            { "internet_type", "lan" },
            { "permanent", "?true/false" },
            { "addresses.lan.addr", "?x.x.x.x" },
            { "addresses.lan.addr.prefixlen", "?0-32" },
            { "addresses.lan.interface", "1" },
            { "interfaces.1.mtu", "?296-4096" },
            { "interfaces.1.disabled", "0" },
            { "interfaces.1.dhcp", "?1/0" },
            { "interfaces.1.subtype", "physical" },
            { "general.defaultgw", "?x.x.x.x" },
            { "dnssrv.parent.1", "?x.x.x.x" }
        };
        public static Dictionary<string, string> usbArgs = new Dictionary<string, string>() {
            { "profile_name", null },
            { "profile_type", "internet" },
            { "profile_isauto", "?1/0" },
            { "internet_type", "usb" },
            { "permanent", "?true/false" },
            { "interfaces.2.subtype", "modem" },
            { "interfaces.2.subtype.modem.username", null },
            { "interfaces.2.subtype.modem.passwd", null },
            { "interfaces.2.subtype.modem.phone_nr", null },
            { "interfaces.2.subtype.modem.pin", null },
            { "interfaces.2.subtype.modem.apn", "?Access Point Name" },
            { "interfaces.2.subtype.modem.mode", "?0=UMTS, 1=GSM/EDGE, 100=Analog, 200=ISDN, 201=ISDN 128k" },
            { "interfaces.2.mtu", "?296-4096" },
            { "interfaces.2.disabled", "0" },
        };
        public static Dictionary<string, string> wifiArgs = new Dictionary<string, string>() {
            { "profile_name", null },
            { "profile_type", "internet" },
            { "profile_isauto", "?1/0" },
            { "internet_type", "wifi" },
            { "permanent", "?true/false" },
            { "interfaces.3.subtype", "physical" },
            { "interfaces.3.subtype.physical.wifi_encrypt", "?none|wep|wpa" },
            { "interfaces.3.subtype.physical.wifi_psk", "?password" },
            { "interfaces.3.subtype.physical.wifi_nwid", "?SSID" },
            { "interfaces.3.mtu", "?296-4096" },
            { "interfaces.3.no_wispr", "?1/0" },
            { "interfaces.3.disabled", "0" },
            { "interfaces.3.dhcp", "1" }
        };
        public static Dictionary<string, string> btArgs = new Dictionary<string, string>() {
            { "profile_name", null },
            { "profile_type", "internet" },
            { "internet_type", "bluetooth" },
            { "permanent", "?true/false" },
            { "interfaces.4.disabled", "0" },
            { "interfaces.4.mtu", "?296-4096" },
            { "interfaces.4.subtype", "modem" },
            { "interfaces.4.subtype.modem.apn", "?Access Point Name" },
            { "interfaces.4.subtype.modem.bt_contype", "?dun|pan" },
            { "interfaces.4.subtype.modem.bt_phone", null },
            { "interfaces.4.subtype.modem.dialstr", null },
            { "interfaces.4.subtype.modem.passwd", null },
            { "interfaces.4.subtype.modem.phone_nr", null },
            { "interfaces.4.subtype.modem.username", null }
        };
        /// <summary>
        /// Besides interface 5, this template also sets keys for interface 1.
        /// </summary>
        public static Dictionary<string, string> pppoeArgs = new Dictionary<string, string>() {
            { "profile_name", null },
            { "profile_type", "internet" },
            { "profile_isauto", "?1/0" },
            { "internet_type", "pppoe" },
            { "permanent", "?true/false" },
            { "interfaces.5.subtype", "pppoe" },
            { "interfaces.5.subtype.pppoe.username", null },
            { "interfaces.5.subtype.pppoe.passwd",null },
            { "interfaces.5.mtu", "?296-4096" },
            { "interfaces.5.disabled", "0" },
            { "interfaces.1.disabled", "0" },
            { "interfaces.1.dhcp", "0" },
            { "interfaces.1.desc", "pppoe interface" }
        };
        /// <summary>
        /// Maps each internet_type value to its template. The inner dictionaries are the same
        /// instances as the fields above, so a change made through either is seen by both.
        /// </summary>
        public static Dictionary<string, Dictionary<string,string>> argsForConnType = new Dictionary<string, Dictionary<string, string>>() {
            { "lan", lanArgs },
            { "usb", usbArgs },
            { "wifi", wifiArgs },
            { "bluetooth", btArgs },
            { "pppoe", pppoeArgs }
        };


        /// <summary>
        /// False also for every non-running state and for the exception message ServiceStatus
        /// returns when the service cannot be queried.
        /// </summary>
        public static bool ServiceIsRunning() {
            return ServiceStatus() == "Running";
        }
        
        /// <summary>
        /// Queries the service whose name matches the variant. Paused-transition states fall to
        /// "Unknown". On an exception, such as a service that is not installed, the message text is
        /// returned in place of a state name.
        /// </summary>
        public static string ServiceStatus() {
            try {
                ServiceController sc = new ServiceController(IsVroni("") ? "VroniService" : "VeltanexService");
                switch(sc.Status) {
                    case ServiceControllerStatus.Running:                        
                        return "Running";
                    case ServiceControllerStatus.Stopped:
                        return "Stopped";
                    case ServiceControllerStatus.Paused:
                        return "Paused";
                    case ServiceControllerStatus.StopPending:
                        return "Stop Pending";
                    case ServiceControllerStatus.StartPending:
                        return "Start Pending";
                    default:
                        return "Unknown";
                }
            } catch(Exception e) {
                Logging.Error("ServiceStatus Exception: ", e);
                return e.Message;
            }
        }

        public static bool ServiceResponding() {
            try {
                // A live service answers "Pong"; the fixed failure strings from AskService and any
                // exception both count as not responding.
                return PassCommand("ping") == "Pong";
            } catch {
                return false;
            }
        }


        public enum JobState {
            Running,
            Success,
            Failed,
            Canceled
        }

        // Wrappers for communicating with the service, using a string as paction //


        public static string PassCommand(string cmd, float timeoutFactor = 1.0f) {
            // Every wrapper funnels through here; "auth&isinitial=True" becomes
            // "?cmd=auth&isinitial=True" before AskService adds the host.
            return AskService("?cmd=" + cmd, timeoutFactor);
        }

        public static ServiceReturned<T> RequestObject<T>(string cmd, float timeoutFactor = 1.0f) where T : class {
            // Yields null when the reply is not a serialized ServiceReturned, for example "Service
            // Not Running".
            return ServiceReturned<T>.Deserialize(PassCommand(cmd, timeoutFactor));
        }

        public static string EscapeString(string str) {
            // Percent-encodes everything outside the unreserved set, so "a&b" becomes "a%26b". A
            // null argument throws ArgumentNullException.
            return System.Uri.EscapeDataString(str);
        }

        public static string UnescapeString(string str) {
            return System.Uri.UnescapeDataString(str);
        }

        /// <summary>
        /// Splits on '&amp;', ignoring '?' in names and unescaping both sides. "?cmd=login&amp;x"
        /// gives {cmd: "login", x: ""}, because an unmatched value group reads as "". With a
        /// repeated name, the later value wins.
        /// </summary>
        public static Dictionary<string, string> ParseQueryString(string query) {
            Regex urlParams = new Regex(@"(?<name>[^=\?&]+)(=(?<value>[^&]*))?");
            MatchCollection paramCol = urlParams.Matches(query);
            Dictionary<string, string> paramDict = new Dictionary<string, string>();
            foreach (Match m in paramCol) {
                paramDict[UnescapeString(m.Groups["name"].Value)] = UnescapeString(m.Groups["value"].Value);
            }
            return paramDict;
        }

        public static string DllVersion() {
            return Version.AsString();
        }

        /// <summary>
        /// Walks at most the newest maxentries entries, newest first, and keeps those whose source
        /// is this variant's service. With 500 entries and maxentries 100, minimum is 400 and i
        /// runs from 499 down to 400. If maxentries exceeds the count, minimum is clamped to 0.
        /// </summary>
        public static String GetServiceEventLog(int maxentries) {
            StringBuilder sb = new StringBuilder();
            try
            {
                EventLog el = new EventLog("Application");
                EventLogEntry ee = null;
                EventLogEntryCollection ec = el.Entries;
                int minimum = ec.Count - maxentries;
                if (minimum < 0) minimum = 0;
                for (int i = ec.Count - 1; i >= minimum; i--)
                {
                    ee = ec[i];
                    if (ee.Source == (IsVroni("") ? "VroniService" : "VeltanexService"))
                    {
                        sb.AppendLine("[Index]\t" + ee.Index +
                                      "\n[EventID]\t" + ee.InstanceId +
                                      "\n[TimeWritten]\t" + ee.TimeWritten +
                                      "\n[MachineName]\t" + ee.MachineName +
                                      "\n[Source]\t" + ee.Source +
                                      "\n[UserName]\t" + ee.UserName +
                                      "\n[Message]\t" + ee.Message +
                                      "\n-----------------------------------------------\n");
                    }
                }
                el.Close();
            }
            catch (Exception e)
            {
                // Whatever was gathered before the failure is still returned.
                Logging.Error("Error in GetServiceEventLogAsList", e);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same window as GetServiceEventLog, but it stops once maxentriesshow matches are
        /// collected. The check runs after every entry, so with maxentriesshow 0 the method returns
        /// after inspecting only the newest entry.
        /// </summary>
        public static List<EventLogEntry> GetServiceEventLogAsList(int maxentries, int maxentriesshow)
        {
            List<EventLogEntry> resultlist = new List<EventLogEntry>();
            try
            {
                EventLog el = new EventLog("Application");
                EventLogEntry ee = null;
                EventLogEntryCollection ec = el.Entries;
                int count = 0;
                int minimum = ec.Count - maxentries;
                if (minimum < 0) minimum = 0;
                for (int i = ec.Count - 1; i >= minimum; i--)
                {
                    ee = ec[i];
                    if (ee.Source == (IsVroni("") ? "VroniService" : "VeltanexService"))
                    {
                        resultlist.Add(ee);
                        count++;
                    }
                    if (count >= maxentriesshow) return resultlist;
                }
            }
            catch (Exception e)
            {
                Logging.Error("Error in GetServiceEventLogAsList", e);
            }
            return resultlist;
        }

        /// <summary>
        /// Sends a GET with redirects off and no proxy; timeout is in milliseconds. It returns null
        /// on any failure, so a non-null response belongs to the caller, who must close it.
        /// </summary>
        public static HttpWebResponse SendHTTPRequest(string url, int timeout, bool handleTimeoutAsError = true, CookieContainer cookies = null, bool keepalive = true) {

            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
            request.AllowAutoRedirect = false;
            request.Proxy = null;
            request.KeepAlive = keepalive;
            request.Timeout = timeout;
            request.CookieContainer = cookies;

            // the query may carry credentials, so only the part before it is logged
            string logUrl = url.Split('?')[0];

            try {
                return (HttpWebResponse)request.GetResponse();
            } catch (WebException we) {
                // Timeouts may be expected, so handleTimeoutAsError decides whether they are
                // logged as errors or only as debug output.
                if (we.Status != WebExceptionStatus.Timeout) {
                    Logging.Error(String.Format("HTTP request for URL {0} failed with status {1}", logUrl, we.Status.ToString()));
                }
                else {
                    string msg = String.Format("HTTP request for URL {0} timed out", logUrl);
                    if (handleTimeoutAsError) Logging.Error(msg, we);
                    else Logging.Debug(msg);
                }
                if (we.Response != null) {
                    // must close the response here
                    Logging.Debug("Closing WebResponse");
                    // An error response still holds a connection, and leaving it open can block
                    // later requests to the same host.
                    we.Response.Close();
                }
                return null;
            } catch (Exception e) {
                Logging.Error(String.Format("HTTP request for URL {0} caused an exception", logUrl), e);
                return null;
            }
        }

        /// <summary>
        /// Returns the reply body, or one of two fixed strings. "Service Not Running" skips the
        /// network entirely and "Service Not Responding" means no response object came back.
        /// Callers compare against or parse these strings.
        /// </summary>
        private static String AskService(String what, float timeoutFactor=1.0f) {
            // Only the part before the first '&' is logged, for example "?cmd=login", so
            // parameters such as passwords stay out of the log.
            Logging.Debug("AskService: " + what.Split('&')[0]);
            if (!IsTestEnv() && !ServiceIsRunning()) return "Service Not Running";
            VeltanexConfig cfg = VeltanexConfig.GetConfig("");
            string url = "http://" + cfg.ListenOn + @"/" + what;
            if (IsCpContext()) url += "&cp=true";
            
            // Adds 2000 ms to the scaled configured timeout: with VeltanexTimeout 10000 and factor
            // 2 the request waits up to 22000 ms.
            HttpWebResponse response = Veltanex.SendHTTPRequest(url, (int)(cfg.VeltanexTimeout * timeoutFactor) + 2000);
            if (response == null) return "Service Not Responding";
            string result;
            try {
                result = ReadData(response);
            } finally {
                response.Close();
            }
            
            return result;
        }
        
        /// <summary>
        /// Null when the service is down outside test mode, or when the reply cannot be turned into
        /// a CardState.
        /// </summary>
        public static CardState GetCurrentCardState(string cmd = "full_state_object") {
            if (!IsTestEnv() && !ServiceIsRunning()) return null;
            try {
                return CardState.deserializeFromBase64(PassCommand(cmd));
            } catch {
                return null;
            }
        }

        public static string ReadData(HttpWebResponse response) {
            /*
             * I strongly recommend you read this:
             * http://blogs.msdn.com/b/csharpfaq/archive/2004/03/26/how-do-i-retrieve-data-from-a-stream.aspx
             */

            if (response == null) {
                // Lets callers pass a failed request straight through and get an empty string.
                return "";
            }

            StringBuilder sb = new StringBuilder();
            Stream s = response.GetResponseStream();
            // The decoder keeps a character that a read splits until its last byte has come.
            Decoder decoder = System.Text.Encoding.UTF8.GetDecoder();
            int count = 0;

            byte[] buf = new byte[8192];
            // Sized for the worst case, so one read of 8192 bytes decodes into at most
            // GetMaxCharCount(8192) = 8193 chars without overflow.
            char[] data = new char[System.Text.Encoding.UTF8.GetMaxCharCount(buf.Length)];
            do {

                count = s.Read(buf, 0, buf.Length);
                if (count != 0) {
                    // GetChars returns how many chars this chunk produced; only those are
                    // appended, since the rest of data may hold leftovers from an earlier read.
                    sb.Append(data, 0, decoder.GetChars(buf, 0, count, data, 0));
                }
            }
            while (count > 0); // any more?

            return sb.ToString();
        }


        // Serialization/Deserialization helpers

        public static string SerializeToBase64(object obj) {
            // Output is "byteCount:Base64", for example a 3-byte stream becomes "3:" followed by
            // its Base64 text. On failure "" is returned, which DeserializeFromBase64 turns into
            // null.
            try {
                MemoryStream mstream = new MemoryStream();
                BinaryFormatter formatter = new BinaryFormatter();

                formatter.Serialize(mstream, obj);
                byte[] str = mstream.ToArray();

                return String.Format("{0}:{1}", str.Length, Convert.ToBase64String(str, 0, str.Length, Base64FormattingOptions.None));
            } catch(Exception e) {
                Logging.Error("Error while serializing object", e);
                return "";
            }
        }

        /// <summary>
        /// Expects exactly one ':', which Base64 text never contains, so plain replies such as
        /// "Failed" give null. The leading number limits how many decoded bytes are written; a
        /// number larger than the decoded data makes Write throw, which also ends as null.
        /// </summary>
        public static T DeserializeFromBase64<T>(String serialized) where T : class {
            try {
                string[] components = serialized.Split(':');
                if (components.Length != 2) return null;
                int length = Int32.Parse(components[0]);
                string data = components[1];

                MemoryStream ms = new MemoryStream();
                BinaryFormatter bf = new BinaryFormatter();
                // The binder checks every type named in the stream before the formatter creates
                // it.
                bf.Binder = new ServiceTypesBinder();

                byte[] ba = Convert.FromBase64String(data);
                ms.Write(ba, 0, length);

                // Rewinds after writing, otherwise Deserialize would start reading at the end of
                // the stream.
                ms.Position = 0;
                return (T)bf.Deserialize(ms);
            } catch {
                return null;
            }
        }
    }
    /// <summary>
    /// Carries either a result object or an error string from the service, never both; Failed is
    /// true exactly when Error is set.
    /// </summary>
    [Serializable]
    public class ServiceReturned<T> where T : class {

        private T _object;
        
        public string Error { get; private set; }
        public bool Failed {
            get {
                return Error != null;
            }
            // Empty setter; Failed is always derived from Error.
            private set {
            }
        }

        public T Object {
            get {
                // Reading the result of a failed call throws, so callers check Failed first.
                if (Error != null) throw new ApplicationException("Service returned an error, can't access result!");
                return _object;
            }
            private set {
                _object = value;
            }
        }

        public ServiceReturned(string error) {
            Error = error;
            _object = null;
        }
        public ServiceReturned(T obj) {
            Error = null;
            _object = obj;
        }

        public string Serialize() {
            return Veltanex.SerializeToBase64(this);
        }

        public static ServiceReturned<T> Deserialize(string serialized) {
            return Veltanex.DeserializeFromBase64<ServiceReturned<T>>(serialized);
        }
    }

    /// <summary>
    /// Lets the formatter make only the types that the service sends: this library's own, plain
    /// values, and lists and dictionaries of them. Any other type fails the deserialization.
    /// </summary>
    sealed class ServiceTypesBinder : SerializationBinder {
        /// <summary>
        /// Non-primitive value types and classes the service may send inside its objects;
        /// typeof(object) lets untyped members through.
        /// </summary>
        static readonly Type[] values = { typeof(string), typeof(object), typeof(decimal), typeof(DateTime), typeof(TimeSpan) };
        /// <summary>
        /// Generic type definitions that are allowed. The last entry is the definition of the
        /// default string comparer's type, so a serialized Dictionary's comparer can be bound.
        /// </summary>
        static readonly Type[] collections = { typeof(List<>), typeof(Dictionary<,>), typeof(KeyValuePair<,>), typeof(Nullable<>), EqualityComparer<string>.Default.GetType().GetGenericTypeDefinition() };

        /// <summary>
        /// Resolves the named type (throwOnError makes an unknown type throw) and rejects any type
        /// that Allowed refuses.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName) {
            Type type = Type.GetType(typeName + ", " + assemblyName, true);
            if (!Allowed(type)) throw new SerializationException("Type not expected from the service: " + typeName);
            return type;
        }

        /// <summary>
        /// Recursive check: arrays by element type, generics by definition plus every argument.
        /// Dictionary&lt;string, List&lt;int&gt;&gt; passes because Dictionary&lt;,&gt; and
        /// List&lt;&gt; are listed, string is in values and int is primitive.
        /// </summary>
        static bool Allowed(Type type) {
            if (type.IsArray) return Allowed(type.GetElementType());
            if (type.IsGenericType) {
                Type definition = type.GetGenericTypeDefinition();
                return (definition.Assembly == typeof(Veltanex).Assembly || collections.Contains(definition)) && type.GetGenericArguments().All(Allowed);
            }
            return type.Assembly == typeof(Veltanex).Assembly || type.IsPrimitive || values.Contains(type);
        }
    }
}
