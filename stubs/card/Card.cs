// Stand-in for the veltanex card, a USB network device with its own web server, which this
// machine lacks. It answers /index.cst and /state.cst as shared/DEVICE-PROTOCOL.md describes and
// keeps its own state (users, sessions, profiles, connections, messages, jobs, scan results,
// PIN) that each request reads and changes. It is a test device, not the card's firmware.
//
//   mono veltanex-card.exe [--listen 127.0.0.2:80] [--version 1.6] [--user name:password]...
//       [--hidden-password text] [--pin 1234] [--puk 12345678] [--machine-key key.pem]
//       [--rekey] [--vroni]
//
// --machine-key takes the machine's PEM key; only its public half is used, to check the answers
// to X-Auth-Challenge. --vroni accepts the Vroni variant's dummy login (vroni/none).
// /hold?on=1 (a test's control, not the card's) keeps connections and jobs in their current step
// until /hold?on=0, so that a test sees a passing state for as long as it needs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using veltanex;

namespace veltanex_card {
    class Profile {
        public string ID, Kind, Name, Type;
        public Dictionary<string, string> Params = new Dictionary<string, string>();
    }

    class ActiveConnection {
        public string Ref, Status, Wispr;
        public bool Auto;
        public int Polls;
        public string PendingVpn;
    }

    class Session {
        public string User, Challenge, PendingDelete, WizardTarget = "select";
    }

    class Item {
        public string ID, Text, Action, State;
        public long Time;
        public int Polls;
    }

    class Card {
        /// <summary>
        /// A connection here counts as connected or gone after this many state answers, and no link
        /// is made, so its timing depends only on how often a client polls, unlike the card, where
        /// it follows the real network.
        /// </summary>
        const int StepPolls = 2;
        const string WisprPassword = "hotspot";

        readonly object sync = new object();
        readonly DateTime started = DateTime.UtcNow;
        public string Version = "1.6", HiddenPassword = "HIDDEN&PW", Pin = "1234", Puk = "12345678";
        public bool Rekey, Vroni, Hold;
        public RSAParameters? MachineKey;
        public Dictionary<string, string> Users = new Dictionary<string, string>();
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        readonly List<Profile> profiles = new List<Profile>();
        readonly List<Item> infos = new List<Item>();
        readonly List<string[]> syslog = new List<string[]>();
        /// <summary>
        /// Every Wi-Fi scan in this stub answers these same two networks, whatever is in range,
        /// unlike the card, whose scan reports what its radio finds.
        /// </summary>
        readonly List<string[]> wifis = new List<string[]> {
            new[] { "w1", "cafe", "00:11:22:33:44:55", "75%", "54", "wpa" },
            new[] { "w2", "Hotel Guest", "00:11:22:33:44:66", "40", "11", "none" }
        };
        /// <summary>
        /// Bluetooth scans here always list these two devices; pairing only sets their last field
        /// to "1", and no device is contacted, unlike the card, which scans and pairs over its
        /// radio.
        /// </summary>
        readonly List<string[]> bluetooth = new List<string[]> {
            new[] { "b1", "phone", "AA:BB:CC:DD:EE:01", "0000", "0" },
            new[] { "b2", "tablet", "AA:BB:CC:DD:EE:02", "1234", "0" }
        };
        ActiveConnection internet, vpn;
        bool autoSuppressed;
        int nextId = 10;

        public Card() {
            AddProfile("i1", "INTERNET", "Office LAN", "lan", "addresses.lan.addr=192.0.2.10", "addresses.lan.addr.prefixlen=24", "interfaces.1.dhcp=0");
            AddProfile("i2", "INTERNET", "Hotel WiFi", "wifi", "interfaces.3.subtype.physical.wifi_nwid=Hotel Guest", "interfaces.3.subtype.physical.wifi_encrypt=none", "interfaces.3.no_wispr=0");
            AddProfile("v1", "VPN", "Corp VPN", "ipsec");
            infos.Add(new Item { ID = "1", Text = "Firmware update available" });
        }

        void AddProfile(string id, string kind, string name, string type, params string[] param) {
            var p = new Profile { ID = id, Kind = kind, Name = name, Type = type };
            foreach (var kv in param) p.Params[kv.Split('=')[0]] = kv.Substring(kv.IndexOf('=') + 1);
            p.Params["profile_name"] = name;
            p.Params["internet_type"] = type;
            profiles.Add(p);
        }

        void Log(string line) {
            syslog.Add(new[] { "LINE", DateTime.Now.ToString("s") + " " + line });
        }

        void AddJob(string action, string babel) {
            infos.Add(new Item { ID = (nextId++).ToString(), Action = action, Text = babel, State = "running", Time = Now() });
        }

        static long Now() {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        // Raw query parsing: the clients escape with Uri.EscapeDataString, where + is no space.
        static List<KeyValuePair<string, string>> Query(string query) {
            return query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(part => {
                int eq = part.IndexOf('=');
                string key = eq < 0 ? part : part.Substring(0, eq);
                string value = eq < 0 ? null : part.Substring(eq + 1);
                return new KeyValuePair<string, string>(Uri.UnescapeDataString(key), value == null ? null : Uri.UnescapeDataString(value));
            }).ToList();
        }

        public void Handle(HttpListenerContext ctx) {
            var q = Query(ctx.Request.Url.Query);
            var args = new Dictionary<string, string>();
            foreach (var kv in q) args[kv.Key] = kv.Value;
            Cookie cookie = ctx.Request.Cookies["session"];
            string body;
            lock (sync) {
                Session session = cookie != null && sessions.ContainsKey(cookie.Value) ? sessions[cookie.Value] : null;
                if (ctx.Request.Url.AbsolutePath == "/index.cst") {
                    body = Index(ctx, args, session, cookie);
                } else if (ctx.Request.Url.AbsolutePath == "/state.cst") {
                    body = session == null ? LoginPage() : State(args, session);
                } else if (ctx.Request.Url.AbsolutePath == "/hold") {
                    Hold = args["on"] == "1";
                    body = "";
                } else {
                    ctx.Response.StatusCode = 404;
                    body = "not found";
                }
            }
            byte[] data = Encoding.ASCII.GetBytes(body);
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }

        string LoginPage() {
            return "<!DOCTYPE html>\n<html><head><title>Veltanex Login</title></head><body><form action=\"index.cst\">\n" +
                   "<input name=\"login\" type=\"text\">\n<input name=\"passwd\" type=\"hidden\" value=\"" + WebUtility.HtmlEncode(HiddenPassword) + "\"></form></body></html>";
        }

        static string Status(string kind, string text) {
            return "<html><body><div class=\"status " + kind + "\"><p>" + WebUtility.HtmlEncode(text) + "</p></div></body></html>";
        }

        string Index(HttpListenerContext ctx, Dictionary<string, string> args, Session session, Cookie cookie) {
            if (args.ContainsKey("login")) {
                string user = args["login"], password = args.ContainsKey("passwd") ? args["passwd"] : "";
                bool ok = (Users.ContainsKey(user) && (Users[user] == password || password == HiddenPassword))
                          || (Vroni && user == "vroni" && password == "none");
                if (!ok) {
                    Log("login failed for " + user);
                    return Status("fail", "Login failed: wrong login name or password");
                }
                string id = Guid.NewGuid().ToString("N");
                var s = new Session { User = user };
                sessions[id] = s;
                ctx.Response.AppendHeader("Set-Cookie", "session=" + id + "; Path=/");
                if (MachineKey != null) {
                    s.Challenge = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
                    ctx.Response.AppendHeader("X-Auth-Challenge", s.Challenge);
                }
                Log("login " + user);
                return Status("success", "Logged in as " + user);
            }
            if (args.ContainsKey("auth_response")) {
                ctx.Response.AppendHeader("X-Auth-Result", CheckAuthResponse(session, cookie, args["auth_response"]));
                return Status("success", "Machine authentication");
            }
            if (args.ContainsKey("logout")) {
                if (session == null) return Status("fail", "Not logged in");
                sessions.Remove(cookie.Value);
                Log("logout " + session.User);
                return Status("success", "Logged out");
            }
            return LoginPage();
        }

        string CheckAuthResponse(Session session, Cookie cookie, string response) {
            if (session == null || session.Challenge == null || MachineKey == null) return "No challenge";
            try {
                var rsa = new RSACryptoServiceProvider();
                rsa.ImportParameters(new RSAParameters { Modulus = MachineKey.Value.Modulus, Exponent = MachineKey.Value.Exponent });
                byte[] signature = Convert.FromBase64String(response);
                bool valid = rsa.VerifyData(Encoding.UTF8.GetBytes(session.Challenge + cookie.Value), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                session.Challenge = null;
                return valid ? "OK" : "Signature invalid";
            } catch (FormatException) {
                return "Malformed response";
            }
        }

        string State(Dictionary<string, string> args, Session session) {
            var errors = new List<string>();
            var extra = new StringBuilder();
            bool details = false;
            Advance();

            if (args.ContainsKey("action.internet.start")) {
                Start(ref internet, args["args.start.0"], "INTERNET", errors);
                if (internet != null && args.ContainsKey("args.start.1")) internet.PendingVpn = args["args.start.1"];
            } else if (args.ContainsKey("action.vpn.start")) {
                if (internet == null || internet.Status != "connected") errors.Add(Error("VPN", null, "No internet connection"));
                else Start(ref vpn, args["args.start.0"], "VPN", errors);
            } else if (args.ContainsKey("action.internet.disconnect")) {
                autoSuppressed = true;
                Disconnect(internet);
                Disconnect(vpn);
            } else if (args.ContainsKey("action.vpn.disconnect")) {
                Disconnect(vpn);
            } else if (args.ContainsKey("action.wispr.auth")) {
                if (internet == null || internet.Wispr == null) errors.Add(Error("WISPR", null, "No hotspot login pending"));
                else {
                    bool ok = !String.IsNullOrEmpty(args["config.tmp.gui.wispr.user"]) && args["config.tmp.gui.wispr.passwd"] == WisprPassword;
                    internet.Wispr = "sending";
                    internet.Polls = ok ? 0 : -1;
                }
            } else if (args.ContainsKey("action.wispr.cancel")) {
                if (internet != null && internet.Wispr != null) {
                    internet.Wispr = "cancel";
                    Disconnect(internet);
                }
            } else if (args.ContainsKey("action.infoack.msg") || args.ContainsKey("action.joback.job")) {
                string id = args.ContainsKey("args.msg.0") ? args["args.msg.0"] : args["args.job.0"];
                infos.RemoveAll(i => i.ID == id);
            } else if (args.ContainsKey("action.wizard.reset")) {
                session.WizardTarget = "select";
            } else if (args.ContainsKey("action.wizard.edit")) {
                session.WizardTarget = args["args.edit.0"];
            } else if (args.ContainsKey("action.delete.id")) {
                string id = args["args.id.0"];
                var p = profiles.FirstOrDefault(x => x.ID == id && x.Kind == "INTERNET");
                if (p == null) errors.Add(Error("INTERNET", null, "Unknown profile " + id));
                else if (internet != null && internet.Ref == id) errors.Add(Error("INTERNET", null, "Profile " + p.Name + " is in use"));
                else session.PendingDelete = id;
            } else if (args.ContainsKey("action.delete.ok")) {
                if (session.PendingDelete != null) {
                    profiles.RemoveAll(x => x.ID == session.PendingDelete);
                    Log("deleted profile " + session.PendingDelete);
                    session.PendingDelete = null;
                }
            } else if (args.ContainsKey("profile_detail")) {
                details = true;
            } else if (args.ContainsKey("action") && args["action"] == "wifi_scan") {
                extra.Append("<SCAN>");
                foreach (var w in wifis)
                    extra.AppendFormat("<WIFI ID=\"{0}\"><SSID>{1}</SSID><BSSID>{2}</BSSID><SIGNAL>{3}</SIGNAL><RATE>{4}</RATE><ENCRYPT>{5}</ENCRYPT></WIFI>", w[0], Xml(w[1]), w[2], w[3], w[4], w[5]);
                extra.Append("</SCAN>");
            } else if ((args.ContainsKey("action") && args["action"] == "bt_scan") || args.ContainsKey("action.bt_pair.pair")) {
                if (args.ContainsKey("action.bt_pair.pair")) {
                    var bt = bluetooth.FirstOrDefault(b => b[0] == args["args.pair.0"]);
                    if (bt == null) errors.Add(Error("ACTION", null, "Unknown device"));
                    else {
                        bt[4] = "1";
                        Log("paired " + bt[1]);
                    }
                }
                extra.Append("<SCAN>");
                foreach (var b in bluetooth)
                    extra.AppendFormat("<BLUETOOTH ID=\"{0}\"><NAME>{1}</NAME><MAC>{2}</MAC><PIN>{3}</PIN><PAIRED>{4}</PAIRED></BLUETOOTH>", b[0], Xml(b[1]), b[2], b[3], b[4]);
                extra.Append("</SCAN>");
            } else if (args.ContainsKey("action.rekey.rk")) {
                if (args["args.rk.0"] != Pin) errors.Add(Error("REKEY", null, "Wrong PIN"));
                else {
                    Rekey = false;
                    AddJob("rekey", "Rekeying the smartcard");
                    Log("rekeyed");
                }
            } else if (args.ContainsKey("action.change_pin.pins")) {
                ChangePin(args, errors);
            } else if (args.ContainsKey("submenu") && args["submenu"] == "syslogc") {
                extra.Append("<SYSLOG>");
                foreach (var l in syslog) extra.AppendFormat("<{0}><CONTENT>{1}</CONTENT></{0}>", l[0], Xml(l[1]));
                extra.Append("</SYSLOG>");
            } else if (args.ContainsKey("action") && args["action"] == "reboot") {
                Log("reboot");
                internet = vpn = null;
                sessions.Clear();
                return LoginPage();
            }

            var wizard = args.Where(kv => kv.Key.StartsWith("config.wizard.")).ToDictionary(kv => kv.Key.Substring("config.wizard.".Length), kv => kv.Value);
            if (wizard.Count > 0) {
                bool save = args.ContainsKey("action.wizard.save");
                string confirm = args.ContainsKey("confirm.wizard.interfaces.3.subtype.physical.wifi_psk") ? args["confirm.wizard.interfaces.3.subtype.physical.wifi_psk"] : null;
                var syntax = CheckWizard(wizard, confirm, save);
                errors.AddRange(syntax.Select(kv => Error("SYNTAX", "config.wizard." + kv.Key, kv.Value)));
                if (save && syntax.Count == 0) SaveProfile(session, wizard, errors);
            }
            return StateXml(session, errors, extra.ToString(), details);
        }

        void Start(ref ActiveConnection conn, string id, string kind, List<string> errors) {
            var p = profiles.FirstOrDefault(x => x.ID == id && x.Kind == kind);
            if (p == null) {
                errors.Add(Error(kind, null, "Unknown profile " + id));
                return;
            }
            conn = new ActiveConnection { Ref = id, Status = "connecting" };
            if (p.Type == "wifi" && p.Params.ContainsKey("interfaces.3.no_wispr") && p.Params["interfaces.3.no_wispr"] == "0") conn.Wispr = "askuser";
            autoSuppressed = false;
            Log("connecting " + p.Name);
        }

        void Disconnect(ActiveConnection conn) {
            if (conn == null) return;
            conn.Status = "disconnecting";
            conn.Polls = 0;
            conn.PendingVpn = null;
        }

        // One step per state answer: connecting and disconnecting last StepPolls answers, a job
        // finishes after StepPolls answers, a WISPr login is decided on the next answer.
        void Advance() {
            if (Hold) return;
            if (internet == null && !autoSuppressed) {
                var auto = profiles.FirstOrDefault(p => p.Kind == "INTERNET" && p.Params.ContainsKey("profile_isauto") && p.Params["profile_isauto"] == "1");
                if (auto != null) {
                    internet = new ActiveConnection { Ref = auto.ID, Status = "connecting", Auto = true };
                    Log("autoconnecting " + auto.Name);
                }
            }
            Step(ref internet);
            Step(ref vpn);
            if (internet != null && internet.Status == "connected" && internet.PendingVpn != null) {
                var none = new List<string>();
                Start(ref vpn, internet.PendingVpn, "VPN", none);
                internet.PendingVpn = null;
            }
            foreach (var job in infos.Where(i => i.State == "running")) {
                if (++job.Polls >= StepPolls) job.State = "success";
            }
        }

        void Step(ref ActiveConnection conn) {
            if (conn == null) return;
            if (conn.Wispr == "failed") conn.Wispr = "askuser";
            if (conn.Wispr == "sending") {
                if (conn.Polls < 0) {
                    conn.Wispr = "failed";
                    pendingErrors.Add(Error("WISPR", null, "Hotspot login failed"));
                } else {
                    conn.Wispr = "authenticated";
                    conn.Status = "connected";
                }
                return;
            }
            if (conn.Status == "connecting" && (conn.Wispr == null || conn.Wispr == "authenticated") && ++conn.Polls >= StepPolls) {
                conn.Status = "connected";
                conn.Auto = false;
                Log("connected " + conn.Ref);
            } else if (conn.Status == "disconnecting" && ++conn.Polls >= StepPolls) {
                Log("disconnected " + conn.Ref);
                conn = null;
            }
        }

        readonly List<string> pendingErrors = new List<string>();

        void ChangePin(Dictionary<string, string> args, List<string> errors) {
            bool unlock = args["args.pins.0"] == "-u";
            string old = args["args.pins.1"], pin = args["args.pins.2"];
            if (old != (unlock ? Puk : Pin)) errors.Add(Error("ACTION", "change_pin", unlock ? "Wrong PUK" : "Wrong PIN"));
            else if (pin != args["args.pins.3"]) errors.Add(Error("ACTION", "change_pin", "The new PINs differ"));
            else if (!Regex.IsMatch(pin, "^[0-9]{4,8}$")) errors.Add(Error("ACTION", "change_pin", "The PIN must have 4 to 8 digits"));
            else {
                Pin = pin;
                Log(unlock ? "PIN unlocked" : "PIN changed");
                infos.Add(new Item { ID = (nextId++).ToString(), Text = unlock ? "The PIN of the smartcard was unlocked." : "The PIN of the smartcard was changed." });
            }
        }

        // Without a connection type the first type that knows the key gives the hint.
        static string HintOf(string key, Dictionary<string, string> required) {
            if (key == "dnssrv.0.parent.1") key = "dnssrv.parent.1";
            var known = (required != null ? new[] { required } : Veltanex.argsForConnType.Values.ToArray()).FirstOrDefault(r => r.ContainsKey(key));
            return known != null ? known[key] : "?";
        }

        /// <summary>
        /// Checks each given value against the hint the connection type names for its key; a
        /// save also needs every required key and a non-empty name.
        /// </summary>
        static Dictionary<string, string> CheckWizard(Dictionary<string, string> wizard, string confirm, bool save) {
            var errors = new Dictionary<string, string>();
            Dictionary<string, string> required = null;
            if (wizard.ContainsKey("internet_type")) {
                if (!Veltanex.argsForConnType.TryGetValue(wizard["internet_type"], out required)) errors["internet_type"] = "Unknown connection type";
            }
            foreach (var kv in wizard) {
                string hint = HintOf(kv.Key, required), v = kv.Value ?? "", error = null;
                Match range = Regex.Match(hint ?? "", @"^\?([0-9]+)-([0-9]+)$");
                int n;
                if (hint == "?x.x.x.x") {
                    IPAddress ip;
                    if (v != "" && !(IPAddress.TryParse(v, out ip) && v.Count(c => c == '.') == 3)) error = "Invalid IP address";
                } else if (range.Success) {
                    if (v != "" && !(int.TryParse(v, out n) && n >= int.Parse(range.Groups[1].Value) && n <= int.Parse(range.Groups[2].Value)))
                        error = String.Format("Value must be between {0} and {1}", range.Groups[1].Value, range.Groups[2].Value);
                } else if (hint == "?1/0" || hint == "?true/false" || hint == "?none|wep|wpa" || hint == "?dun|pan") {
                    if (!hint.Substring(1).Split('/', '|').Contains(v)) error = "Invalid value";
                } else if (hint != null && hint.StartsWith("?0=")) {
                    if (!Regex.Matches(hint, "([0-9]+)=").Cast<Match>().Any(m => m.Groups[1].Value == v)) error = "Invalid mode";
                } else if (hint == null && save && v.Trim() == "" && (kv.Key == "profile_name" || kv.Key.EndsWith("username"))) {
                    error = "Must not be empty";
                }
                if (error != null) errors[kv.Key] = error;
            }
            const string psk = "interfaces.3.subtype.physical.wifi_psk";
            // The key is checked once it is given, or on saving.
            if (wizard.ContainsKey("interfaces.3.subtype.physical.wifi_encrypt") && (save || wizard.ContainsKey(psk)) && !errors.ContainsKey(psk)) {
                string enc = wizard["interfaces.3.subtype.physical.wifi_encrypt"], key = wizard.ContainsKey(psk) ? wizard[psk] : "";
                if (enc == "wpa" && (key.Length < 8 || key.Length > 63)) errors[psk] = "A WPA key has 8 to 63 characters";
                else if (enc == "wep" && key.Length != 5 && key.Length != 13) errors[psk] = "A WEP key has 5 or 13 characters";
                else if (enc != "none" && confirm != null && confirm != key) errors[psk] = "The keys differ";
            }
            if (save && required != null) {
                foreach (var key in required.Keys.Where(k => !wizard.ContainsKey(k) && !(k == "dnssrv.parent.1" && wizard.ContainsKey("dnssrv.0.parent.1"))))
                    errors[key] = "Missing value";
            }
            return errors;
        }

        void SaveProfile(Session session, Dictionary<string, string> wizard, List<string> errors) {
            Profile p;
            if (session.WizardTarget == "select") {
                p = new Profile { ID = "i" + nextId++, Kind = "INTERNET" };
                profiles.Add(p);
            } else {
                p = profiles.FirstOrDefault(x => x.ID == session.WizardTarget && x.Kind == "INTERNET");
                if (p == null) {
                    errors.Add(Error("ACTION", null, "Unknown profile " + session.WizardTarget));
                    return;
                }
                p.Params.Clear();
            }
            foreach (var kv in wizard) p.Params[kv.Key] = kv.Value;
            p.Name = wizard["profile_name"];
            p.Type = wizard["internet_type"];
            session.WizardTarget = "select";
            AddJob("save_profile", "Saving profile " + p.Name);
            Log("saved profile " + p.ID);
        }

        // ASCII only (DEVICE-PROTOCOL.md 1.7): other characters as references.
        static string Xml(string s) {
            var sb = new StringBuilder();
            foreach (char c in s ?? "") {
                if (c == '<') sb.Append("&lt;");
                else if (c == '>') sb.Append("&gt;");
                else if (c == '&') sb.Append("&amp;");
                else if (c == '"') sb.Append("&quot;");
                else if (c > 127) sb.Append("&#" + (int)c + ";");
                else sb.Append(c);
            }
            return sb.ToString();
        }

        static string Error(string type, string id, string message) {
            return String.Format("<{0}{1}>{2}</{0}>", type, id == null ? "" : " ID=\"" + Xml(id) + "\"", Xml(message));
        }

        static string Connection(string kind, ActiveConnection c) {
            if (c == null) return "";
            var sb = new StringBuilder();
            sb.AppendFormat("<{0} REF=\"{1}\"><STATUS>{2}</STATUS><AUTOCONNECT>{3}</AUTOCONNECT>", kind, Xml(c.Ref), c.Status, c.Auto ? "TRUE" : "FALSE");
            if (kind == "INTERNET") sb.Append("<LINK>1</LINK><SIGNAL>80</SIGNAL>");
            if (c.Wispr != null) sb.AppendFormat("<WISPR>{0}</WISPR>", c.Wispr);
            // Every connected internet profile gets the same two fixed DNS servers in this stub;
            // the card reports the servers its connection actually uses.
            if (c.Status == "connected" && kind == "INTERNET") sb.Append("<DNS>192.0.2.53</DNS><DNS>192.0.2.54</DNS>");
            return sb.AppendFormat("</{0}>", kind).ToString();
        }

        string StateXml(Session session, List<string> errors, string extra, bool details) {
            var sb = new StringBuilder();
            sb.AppendFormat("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<STATE VERSION=\"{0}\">\n", Version);
            // Only the uptime, user, time and rekey flag change here; the load, CPU, memory, host
            // name and build figures are fixed text in this stub, where the card reports its own
            // values.
            sb.AppendFormat("<SYSTEM><VERSIONLONG>veltanex 3.2.1-p4 build 777</VERSIONLONG><PRODUCT>veltanex</PRODUCT><VERSION>3.2.1</VERSION><PATCHLEVEL>4</PATCHLEVEL>" +
                            "<BUILD>777</BUILD><UPTIME>{0}</UPTIME><LOAD>0.10 0.20 0.30</LOAD><LOAD1>0.10</LOAD1><LOAD5>0.20</LOAD5><LOAD15>0.30</LOAD15><CPU>3</CPU><MEM>41</MEM>" +
                            "<USER>{1}</USER><HOSTNAME>veltanex-test</HOSTNAME><TIME>{2}</TIME><BUSY>FALSE</BUSY><REKEY>{3}</REKEY><LOCKDOWN>FALSE</LOCKDOWN><AUTH_PIN>TRUE</AUTH_PIN></SYSTEM>\n",
                            (int)(DateTime.UtcNow - started).TotalSeconds, Xml(session.User), Now(), Rekey ? "TRUE" : "FALSE");
            sb.Append("<CONFIG>");
            foreach (var p in profiles) {
                sb.AppendFormat("<{0} ID=\"{1}\"><NAME>{2}</NAME><DESC>{3} profile</DESC><TYPE>{3}</TYPE>", p.Kind, Xml(p.ID), Xml(p.Name), Xml(p.Type));
                if (details && p.Kind == "INTERNET") {
                    foreach (var kv in p.Params) sb.AppendFormat("<PARAM key=\"{0}\">{1}</PARAM>", Xml(kv.Key), Xml(kv.Value));
                }
                sb.AppendFormat("</{0}>", p.Kind);
            }
            sb.Append("</CONFIG>\n<INFO>");
            foreach (var i in infos) {
                if (i.Action == null) sb.AppendFormat("<MSG ID=\"{0}\">{1}</MSG>", i.ID, Xml(i.Text));
                else sb.AppendFormat("<JOB ID=\"{0}\"><ACTION>{1}</ACTION><ACTION_BABEL>{2}</ACTION_BABEL><TIME>{3}</TIME><STATE>{4}</STATE></JOB>", i.ID, i.Action, Xml(i.Text), i.Time, i.State);
            }
            sb.Append("</INFO>\n");
            errors.AddRange(pendingErrors);
            pendingErrors.Clear();
            if (errors.Count > 0) sb.Append("<ERROR>" + String.Join("", errors) + "</ERROR>\n");
            sb.Append("<CONNECTION>" + Connection("INTERNET", internet) + Connection("VPN", vpn) + "</CONNECTION>\n");
            sb.Append(extra);
            return sb.Append("</STATE>\n").ToString();
        }
    }

    static class Program {
        static int Main(string[] args) {
            var card = new Card();
            string listen = "127.0.0.2:80";
            for (int i = 0; i < args.Length; i++) {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i]) {
                case "--listen": listen = value; i++; break;
                case "--version": card.Version = value; i++; break;
                case "--hidden-password": card.HiddenPassword = value; i++; break;
                case "--pin": card.Pin = value; i++; break;
                case "--puk": card.Puk = value; i++; break;
                case "--user": card.Users[value.Split(':')[0]] = value.Substring(value.IndexOf(':') + 1); i++; break;
                case "--rekey": card.Rekey = true; break;
                case "--vroni": card.Vroni = true; break;
                case "--machine-key":
                    RSAParameters key;
                    if (!MachineAuth.ParsePEMFile(value, out key)) {
                        Console.Error.WriteLine("Cannot read key " + value);
                        return 2;
                    }
                    card.MachineKey = key;
                    i++;
                    break;
                default:
                    Console.Error.WriteLine("Unknown option " + args[i]);
                    return 2;
                }
            }
            if (card.Users.Count == 0) card.Users["user1"] = "secret";

            var listener = new HttpListener();
            listener.Prefixes.Add("http://" + listen + "/");
            listener.Start();
            Console.WriteLine("veltanex card stand-in listening on http://" + listen + "/");
            while (true) {
                HttpListenerContext ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => {
                    try {
                        card.Handle(ctx);
                    } catch (Exception e) {
                        Console.Error.WriteLine(e);
                        try {
                            ctx.Response.StatusCode = 500;
                            ctx.Response.Close();
                        } catch { }
                    }
                });
            }
        }
    }
}
