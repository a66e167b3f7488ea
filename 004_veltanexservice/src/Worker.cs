/*
 * Handles one HTTP request to the local service. It rejects requests that carry a browser's
 * cross-page markers, parses the query string and pulls out the control arguments cmd, lang,
 * isinitial and cp, then looks the command up in two tables of lambdas. Prelogin commands run at
 * any time. Postlogin commands run only when service.Connection(iscp) returns a session, else the
 * reply is "Not logged in!". The lambdas share the parsed args, lang and flags by closure, so they
 * run only after parsing. Requests to /state.cst get the session's current state XML in place of
 * the command result, and every path writes a UTF-8 body and closes the response.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Linq;
using veltanex;
using Microsoft.Win32;

namespace veltanex_service {
	class Worker {
		/// <summary>
		/// These are the query keys whose values are written as *** in the debug log of arguments.
		/// </summary>
		private static readonly string[] secretArgs = { "passwd", "password", "pin", "oldpin", "newpin" };

		private HttpListenerContext context;
		private VeltanexService service;

		/// <summary>
		/// Holds the listener context of one request and the shared service whose connections,
		/// adapters and config the commands read and change.
		/// </summary>
		public Worker(HttpListenerContext c, VeltanexService s) {
			context = c;
			service = s;
		}

		/// <summary>
		/// Runs the whole request: parse, dispatch, reply, close. Every return path sends a body
		/// and closes context.Response.
		/// </summary>
		public void ProcessRequest() {
			// GetLeftPart(UriPartial.Path) keeps scheme, host and path but drops the query, so
			// argument values stay out of this line.
			Logging.Debug(context.Request.HttpMethod + " " + context.Request.Url.GetLeftPart(UriPartial.Path), 0);
			var cmd = String.Empty;
			// This is the default language, replaced when the query carries lang.
			var lang = Veltanex.Culture();
			var ret = new StringBuilder();
			var returnXML = false;
			var iscp = false;
			var isinitial = false;
			Dictionary<String, String> args;

			try {
				// A browser marks a request of another page by its referrer, its origin or its fetch
				// site, even when the page suppresses the referrer; the clients send none of them.
				if (context.Request.UrlReferrer != null || context.Request.Headers["Origin"] != null || (context.Request.Headers["Sec-Fetch-Site"] ?? "none") != "none") {
					Logging.Debug(String.Format("Request of another page (referrer '{0}', origin '{1}', fetch site '{2}'). rejecting request", context.Request.UrlReferrer, context.Request.Headers["Origin"], context.Request.Headers["Sec-Fetch-Site"]), 0);
					sendResponse("go away");
					context.Response.Close();
					return;
				}

				// Only the exact path /state.cst switches to XML replies. For example,
				// /state.cst?cmd=state_system returns CurrentState.xmlSource rather than the
				// overview.
				returnXML = context.Request.Url.AbsolutePath == "/state.cst";
				args = Veltanex.ParseQueryString(context.Request.Url.Query);
				// Each pair is logged as key=value, with *** for secretArgs keys, e.g. "cmd=login,
				// login=a, passwd=***".
				Logging.Debug("Query Args: " + String.Join(", ", args.Select(kvp => kvp.Key + "=" + (secretArgs.Contains(kvp.Key) ? "***" : kvp.Value))), 0);
				// Control keys are removed from args so commands that pass args on whole, such as
				// create_profile and check_profile_args, see only their own parameters.
				if (args.ContainsKey("cmd")) {
					cmd = args["cmd"];
					args.Remove("cmd");
				}
				if (args.ContainsKey("lang")) {
					lang = args["lang"];
					args.Remove("lang");
				}
				if (args.ContainsKey("isinitial")) {
					// Boolean.TryParse ignores case, so "True" works; any other text leaves the
					// flag false.
					Boolean.TryParse(args["isinitial"], out isinitial);
					args.Remove("isinitial");
				}
				if (args.ContainsKey("cp")) {
					// iscp picks which of the service's connections every command below uses.
					Boolean.TryParse(args["cp"], out iscp);
					args.Remove("cp");
				}
			} catch (Exception e) {
				// Any exception while reading the request ends it here, before a command runs.
				Logging.Error("Malformed Request", e, 0);
				sendResponse("Malformed Request");
				context.Response.Close();
				return;
			}

			// corny, but preprocessed requests so we can describe the service in its own response
			var preloginCommands = new Dictionary<string, Func<object>>()  {
				{ "ping", () => "Pong" },
				{ "auth",  () => {
					// On an initial auth, an existing session is probed with refreshState. A null
					// result drops it from service.Connections under its lock, so the code below
					// logs in anew.
					if (isinitial && service.Connection(iscp) != null) {
						var stateupdate = service.Connection(iscp).refreshState();
						if (stateupdate == null) {
							Logging.Info("Initial Auth Update failed, removing session");
							lock (service.Connections) {
								// The entry is found by comparing values, so it can then be
								// removed by its key.
								var c = service.Connections.FirstOrDefault(c2 => c2.Value == service.Connection(iscp));
								service.Connections.Remove(c.Key);
							}
						}
					}
					// With no session, a login is tried without user input: a fixed account when
					// Veltanex.IsVroni() holds, else the registry's cached login name with the
					// adapter's HiddenPassword.
					if (service.Connection(iscp) == null) {
						// dummy login on vroni
						if (Veltanex.IsVroni()) {
							var loginResponse = service.Connect("vroni", "none", lang, iscp);
							Logging.Debug("Dummy Login-Response: " + loginResponse, 0);
						} else {
							string CachedLogin = null;
							// CreateSubKey opens the key, creating it if missing.
							var clientKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\elvolia mbh\\veltanex-client");
							if (clientKey != null) {
								CachedLogin = clientKey.GetValue("CachedLoginname") as string;
							}
							// All three must be present. Otherwise no login is tried and auth
							// reports false.
							if (!String.IsNullOrEmpty(CachedLogin) && service.VeltanexAdapter != null && !String.IsNullOrEmpty(service.VeltanexAdapter.HiddenPassword)) {
								Logging.Info("Using Cached Loginname: " + CachedLogin);
								var loginResponse = service.Connect(CachedLogin, service.VeltanexAdapter.HiddenPassword, lang, iscp);
								Logging.Debug("Dummy Login-Response: " + loginResponse);
								// The cached name is deleted only when no session resulted and the
								// reply does not mention a pin pad, so a login waiting on PIN
								// entry keeps it.
								if (service.Connection(iscp) == null && !loginResponse.ToLower().Contains("pin pad")) {
									// login failed
									Logging.Info("Login failed. Removing Cached Loginname: " + CachedLogin);
									clientKey.DeleteValue("CachedLoginname");
								}
							}
							if (clientKey != null) clientKey.Close();
						}
					}
					// On /state.cst with a session this returns the state XML. Otherwise it
					// returns a bool, which the StringBuilder appends as True or False.
					if (returnXML && service.Connection(iscp) != null) {
						Logging.Debug("Auth: returning XML");
						return service.Connection(iscp).CurrentState.xmlSource;
					} else {
						return service.Connection(iscp) != null;
					}
				} },
				{ "reachable", () => service.Reachable },
				{ "connected", () => service.HardwareFound },
				{ "version", () => Version.AsString() },
				{ "adapter", () => Veltanex.SerializeToBase64(service.VeltanexAdapter) },
				{ "hwname", () => service.VeltanexAdapter != null ? service.VeltanexAdapter.HWName : service.OldCardAdapter != null ? service.OldCardAdapter.HWName : "No adapter" },
				{ "cardip", () => service.VeltanexAdapter != null ? service.VeltanexAdapter.IPAddr : service.OldCardAdapter != null ? "Last Used Ip: " + service.OldCardAdapter.IPAddr : "No adapter" },
				{ "serial", () => service.VeltanexAdapter != null ? service.VeltanexAdapter.Serial : service.OldCardAdapter != null ? service.OldCardAdapter.Serial : "No adapter" },
				{ "adapter_properties", () => service.VeltanexAdapter != null ? String.Join("\n", service.VeltanexAdapter.Properties.Select(prop => prop.Key + ": " + prop.Value)) : "No adapter" },
				{ "config", () => service.Config.GetInstanceDump(false) },
				{ "login", () => {
					// Login with iscp set always connects anew. Otherwise it connects only when no
					// session exists.
					if (!service.Reachable)
						return "No Veltanex Reachable";
					if (args.ContainsKey("login") && args.ContainsKey("passwd")) {
						return (iscp || service.Connection(iscp) == null) ? service.Connect(args["login"], args["passwd"], lang, iscp) : "Already logged in!";
					} else
						return "Need login credentials";
				} }
			};
			// The table is declared before it is assigned so the list_cmds lambda can refer to it;
			// list_cmds merges both tables, keeps one entry per key and sorts the names. The ""
			// key makes a request without cmd return an empty body once logged in.
			Dictionary<string, Func<object>> postloginCommands = null;
			postloginCommands = new Dictionary<string, Func<object>>() {
				{ "", () => "" },
				{ "logout", () => service.Disconnect(iscp) },
				{ "state_system", () => service.Connection(iscp).CurrentState.getSystemStateOverview() },
				{ "state_networks", () => service.Connection(iscp).CurrentState.getNetworkOverview() },
				{ "full_state_object", () => {
					// With isinitial, a fresh state is fetched, and under Veltanex.IsVroni() a
					// null refresh gets one reconnect and retry. An empty string means no state;
					// otherwise the state is sent as base64.
					if (isinitial) {
						var update = service.Connection(iscp).refreshState();
						if (update == null && Veltanex.IsVroni()) {
							Logging.Debug("Trying to reconnect");
							service.Connect("vroni", "none", lang, iscp);
							update = service.Connection(iscp).refreshState();
						}
						if (update == null) {
							return "";
						} else {
							Logging.Debug("full_state_object XML:\n" + update.xmlSource);					
							return CardState.serializeToBase64(update);
						}
					} else {
						// Without isinitial, the session's cached state is serialized instead.
						Logging.Debug("full_state_object XML:\n" + service.Connection(iscp).CurrentState.xmlSource);					
						return service.Connection(iscp).serializedState();
					}
				} },
				{ "start_internet", () => {
					// Each start and stop command answers ConnectionStopRunning and touches no
					// connection while service.StopAllRunning is set.
					if (service.StopAllRunning)
						return "ConnectionStopRunning";
					else 
						return args.ContainsKey("internet_ref") ? service.Connection(iscp).startConnection(args["internet_ref"], "internet") : "NeedInternetRef";
				} },
				{ "stop_internet", () => {
					if (service.StopAllRunning)
						return "ConnectionStopRunning";
					else
						return service.Connection(iscp).stopConnection("internet"); 
				} },
				{ "start_vpn", () => {
					if (service.StopAllRunning)
						return "ConnectionStopRunning";
					else
						return args.ContainsKey("vpn_ref") ? service.Connection(iscp).startConnection(args["vpn_ref"], "vpn") : "NeedVPNRef";
				} },
				{ "stop_vpn", () => {
					if (service.StopAllRunning)
						return "ConnectionStopRunning";
					else
						return service.Connection(iscp).stopConnection("vpn");
				} },
				{ "start_dual", () => {
					// The checks run in order, so a request missing both refs gets
					// NeedInternetRef.
					if (service.StopAllRunning)
						return "ConnectionStopRunning";
					else if (!args.ContainsKey("internet_ref"))
						return "NeedInternetRef";
					else if (!args.ContainsKey("vpn_ref"))
						return "NeedVPNRef";
					else
						return service.Connection(iscp).startDualConnection(args["internet_ref"], args["vpn_ref"]);
				} },
				{ "wispr_login", () => !(args.ContainsKey("username") && args.ContainsKey("password")) ? "NeedCredentials" : service.Connection(iscp).wisprLogin(args["username"], args["password"]) },
				{ "wispr_cancel_login", () => service.Connection(iscp).wisprCancelLogin() },
				{ "list_cmds", () => String.Join("\n", preloginCommands.Concat(postloginCommands).GroupBy(d => d.Key).ToDictionary(d => d.Key, d => d.First().Value).Keys.OrderBy(x => x )) },
				{ "machineauth", () => service.Connection(iscp).MachineAuthStatus },
				{ "ack_notification", () => {
					// Both ack commands return NeedID when the query has no id.
					if (!args.ContainsKey("id"))
						return "NeedID";
					return service.Connection(iscp).acknowledgeNotification(args["id"]);
				} },
				{ "ack_job", () => {
					if (!args.ContainsKey("id"))
						return "NeedID";
					return service.Connection(iscp).acknowledgeJob(args["id"]);
				} },
				{ "log", () => {
					// A null log is appended as nothing, giving an empty body.
					var r = service.Connection(iscp).Log();
					if (r != null) 
						return CardState.serializeToBase64(r);
					else
						return null;
				} },
				{ "reboot", () => { service.Connection(iscp).Reboot(); return ""; } },
				{ "scan_wlans", () => service.Connection(iscp).scanWLANs().Serialize() },
				{ "scan_bt", () => service.Connection(iscp).scanBluetooth().Serialize() },
				{ "pair_bt", () => args.ContainsKey("id") ? service.Connection(iscp).pairBluetooth(args["id"]) : "NeedID" },
				{ "create_profile", () => service.Connection(iscp).createInetProfile(args, lang) },
				{ "edit_profile", () => {
					// id is removed so that editProfile receives only the profile fields.
					if (!args.ContainsKey("id"))
						return "NeedID";
					var profileid = args["id"];
					args.Remove("id");
					return service.Connection(iscp).editProfile(profileid, args, lang);
				} },
				{ "delete_profile", () => args.ContainsKey("id") ? service.Connection(iscp).deleteProfile(args["id"]) : "NeedID" },
				{ "get_profile_params", () => {
					if (!args.ContainsKey("id"))
						return "NeedID";
					// Failed is returned when no params come back for the id.
					var p = service.Connection(iscp).getProfileParams(args["id"]);
					if (p == null)
						return "Failed";
					return Veltanex.SerializeToBase64(p);
				} },
				{ "check_profile_args", () => service.Connection(iscp).checkSyntax(args, lang) },
				{ "rekey", () => args.ContainsKey("pin") ? service.Connection(iscp).rekeySmartcard(lang, args["pin"]) : "NeedPIN" },
				{ "change_pin", () => !args.ContainsKey("oldpin") ? "NeedOldPIN" : (!args.ContainsKey("newpin") ? "NeedNewPIN" : service.Connection(iscp).changeSmartcardPin(lang, args["oldpin"], args["newpin"], false)) },
				{ "unlock_pin", () => !args.ContainsKey("oldpin") ? "NeedOldPIN" : (!args.ContainsKey("newpin") ? "NeedNewPIN" : service.Connection(iscp).changeSmartcardPin(lang, args["oldpin"], args["newpin"],true)) }
			};
			
			try {
				// The prelogin table is checked first, so a key present in both tables would run
				// its prelogin form.
				if (preloginCommands.ContainsKey(cmd)) {
					// we return XML if initial login was successfull
					if (returnXML && cmd == "login") {
						Logging.Debug("Returning XML as requested");
						// For a login on /state.cst, the text reply is checked for "Logged in as".
						// On a match the session's state XML replaces it, and any error reading
						// that XML falls back to the text.
						var login = preloginCommands[cmd]() + "";
						try {
							if (login.Contains("Logged in as"))
								ret.Append(service.Connection(iscp).CurrentState.xmlSource);
							else
								ret.Append(login);
						} catch (Exception e) {
							Logging.Error("Unable to return XML", e);
							ret.Append(login);
						}
					} else {
						ret.Append(preloginCommands[cmd]());
					}
				} else if (postloginCommands.ContainsKey(cmd)) {
					// Without a session for this iscp, no postlogin command runs.
					if (service.Connection(iscp) == null)
						ret.Append("Not logged in!");
					else {
						// On /state.cst the command still runs for its effect, but the reply is
						// the current state XML. logout is excluded and returns its own result.
						if (returnXML && cmd != "logout") {
							Logging.Debug("Returning XML as requested");
							// Concatenating with "" turns the result into a string and maps null
							// to empty.
							var process = postloginCommands[cmd]() + "";
							try {
								ret.Append(service.Connection(iscp).CurrentState.xmlSource);
							} catch (Exception e) {
								Logging.Error("Unable to return XML", e);
								ret.Append(process);
							}
						} else {
							ret.Append(postloginCommands[cmd]());
						}
					}
				} else {
					ret.Append("Unknown command!");
				}
			} catch (Exception e) {
				// Any command exception becomes a generic reply; the details go only to the log.
				Logging.Error("Exception occured in cmd processing: ", e);
				ret.Append("Exception occured!");
			}
			// The full reply is logged, which for commands returning base64 state can be long.
			Logging.Debug("Return value for command '"+cmd+"': '"+ret+"'");
			sendResponse(ret.ToString());
			context.Response.Close();
		}

		/// <summary>
		/// Encodes the text as UTF-8 and sets Content-Length to the byte count, e.g. "Pong" is 4
		/// bytes and "ü" is 2. It then writes and closes the output stream. Errors are logged
		/// rather than thrown, so the caller's Response.Close still runs.
		/// </summary>
		void sendResponse(String ret) {
			try {
				byte[] buffer = System.Text.Encoding.UTF8.GetBytes(ret);
				context.Response.ContentLength64 = buffer.Length;
				context.Response.OutputStream.Write(buffer, 0, buffer.Length);
				context.Response.OutputStream.Close();
			} catch (Exception e) {
				Logging.Error("Exception occured while sending response", e);
			}
		}
	}
}
