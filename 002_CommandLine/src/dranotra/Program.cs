/*
 * Runs a console front end for the veltanex service. Options parsed from args can override login
 * data, switch to the test environment, enable debug output and give commands to run once before
 * exiting; without commands it enters an interactive loop. Every command string, from either
 * source, goes through ProcessCmd, which splits it into words with a regex and hands them to the
 * command tree that BuildCmds registers on the root Command. Handlers return the text to print; a
 * thrown exception is written to stderr, stops a batch run with exit code 1, and in the loop ends
 * only that one command. The static fields hold the parsed options, the root command and the error
 * and debug flags shared by these methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CommandLine;
using veltanex;
using System.Security.Principal;
using System.IO;
using System.Security.Cryptography;

namespace dranotra
{
	class Program
	{
		/// <summary>
		/// Set on any command failure; only the one-shot command path reads it, to choose exit code
		/// 1 over 0.
		/// </summary>
		private static bool _errorOccured = false;
		/// <summary>
		/// Enabled by the debug option; Debug prints nothing while it is false.
		/// </summary>
		private static bool _debug = false;
		/// <summary>
		/// Null until BuildCmds runs; that null check makes BuildCmds do its registrations at most
		/// once.
		/// </summary>
		private static Command _rootCmd;
		/// <summary>
		/// Kept in a field so the help handler can build usage text from the same Options instance
		/// that parsed the arguments.
		/// </summary>
		private static Options _options;

		static void Main(string[] args)
		{
			Veltanex.OpenUIMutex("CLI");

			VeltanexConfig conf = VeltanexConfig.GetConfig();

			_options = new Options();
			CommandLineParser cmdParser = new CommandLineParser();
			// When parsing fails, none of the options are applied and execution falls through to
			// the interactive loop.
			if (cmdParser.ParseArguments(args, _options))
			{
				if (_options.IsTest)
				{
					// TEST is set before the reload, and conf is fetched again so the login and
					// password overrides below go to the config obtained after the reload instead
					// of the earlier one.
					Environment.SetEnvironmentVariable("TEST", "true");
					VeltanexConfig.ReloadConfig();
					conf = VeltanexConfig.GetConfig();
				}
				if (_options.IsDebug)
				{
					_debug = true;
				}
				// Non-empty options replace the configured login values; empty or missing ones
				// keep the configured value.
				if (!String.IsNullOrEmpty(_options.Loginname))
				{
					conf.Loginname.Value = _options.Loginname;
				}
				if (!String.IsNullOrEmpty(_options.Password))
				{
					conf.Password.Value = _options.Password;
				}
				// With commands given, they run in order and the process exits here, so the
				// interactive loop is never reached; without them execution continues to the loop.
				if (_options.Cmd != null)
				{
					foreach (string c in _options.Cmd)
					{
						try
						{
							string cmd = c.Trim();
							// The command is echoed with a trailing colon and no newline, so its
							// output lands on the same line; for example "status" prints "status:
							// Service status: " followed by the service status.
							Console.Write(cmd + ": ");
							ProcessCmd(cmd);
						}
						catch (Exception e)
						{
							_errorOccured = true;
							WriteError(e);
							// The first failing command ends the batch; later commands are not run
							// and the exit code becomes 1.
							break;
						}
					}
					Environment.Exit(_errorOccured ? 1 : 0);
				}
			}

			// No single command given,
			// enter input loop and wait for commands

			BuildCmds();

			Console.WriteLine("veltanex-CLI\n");
			while (true)
			{
				Console.Write("> ");
				string input;
				try
				{
					input = ConsoleInput.ReadCommand(Command.GetRootCommand());
				}
				catch (InvalidOperationException)
				{
					// Fallback function, if input is redirected ReadCommand is the one producing this
					input = Console.ReadLine();
				}
				// The end of redirected input ends the program like "exit"; empty lines are skipped.
				if (input == null)
				{
					Environment.Exit(0);
				}
				if (input.Equals(""))
				{
					continue;
				}
				try
				{
					ProcessCmd(input);
				}
				catch (Exception e)
				{
					// Unlike the batch path, a failure here only reports the error, and the loop
					// keeps reading.
					_errorOccured = true;
					WriteError(e);
				}
			}
		}

		/// <summary>
		/// Normally only the message goes to stderr; the stack trace is added only in the test
		/// environment.
		/// </summary>
		private static void WriteError(Exception exception)
		{
			Console.Error.WriteLine("Error: " + exception.Message);
			if (Veltanex.IsTestEnv())
			{
				Console.Error.WriteLine("StackTrace: " + exception.StackTrace);
			}
		}

		private static void Debug(string msg)
		{
			if (!_debug)
			{
				return;
			}
			// Debug output goes to stderr, so it does not mix into the command results printed on
			// stdout.
			Console.Error.WriteLine(msg);
		}

		private static void BuildCmds()
		{
			if (_rootCmd != null)
			{
				return;
			}
			_rootCmd = Command.GetRootCommand();

			// help
			_rootCmd.RegisterChild("help", "Prints this help", (string[] a) =>
			{
				// _rootCmd is read when help runs, after BuildCmds has finished registering all
				// children.
				return _options.GetUsage(_rootCmd);
			});

			// exit
			_rootCmd.RegisterChild("exit", "Exits the CLI", (string[] a) =>
			{
				// Environment.Exit does not return; the return only satisfies the delegate's
				// string result type.
				Environment.Exit(0);
				return "";
			});

			// login
			_rootCmd.RegisterChild("login", "Tries to login at the veltanex", (string[] a) =>
			{
				VeltanexConfig conf = VeltanexConfig.GetConfig();
				string loginname = conf.Loginname;
				string password = conf.Password;
				// Only ask for these values, if they are empty
				if (String.IsNullOrEmpty(loginname))
				{
					Console.Write("Loginname: ");
					loginname = Console.ReadLine();
				}
				if (String.IsNullOrEmpty(password))
				{
					Console.Write("Password: ");
					password = ConsoleInput.ReadLineMasked('*');
				}
				return Veltanex.Login(loginname, password);
			});

			// logout
			_rootCmd.RegisterChild("logout", "Logout the current user", (Func<string[], string>)null);

			// connection start
			Command cmdStart = _rootCmd.RegisterChild("start");
			// The usage string names the positional arguments the handler reads from a; here a[0]
			// is the connection ID.
			cmdStart.RegisterChild("internet", "Starts the given Internet connection", "ID",  (string[] a) =>
			{
				return Veltanex.StartConnection("internet", a[0]);
			});
			cmdStart.RegisterChild("vpn", "Starts the given VPN connection", "ID", (string[] a) =>
			{
				return Veltanex.StartConnection("vpn", a[0]);
			});
			Func<string[], string> startDual = (string[] a) => {
				// a[0] is the Internet ID and a[1] the VPN ID, matching the order in the usage
				// string registered below.
				return Veltanex.StartDualConnection(a[0], a[1]);
			};
			cmdStart.RegisterChild("dual", "Starts the given Internet and VPN connection", "Internet-ID VPN-ID", startDual);

			// connection stop
			Command cmdStop = _rootCmd.RegisterChild("stop");
			// The stop handlers ignore a and pass only the connection type.
			cmdStop.RegisterChild("internet", "Stops the Internet connection", (string[] a) =>
			{
				return Veltanex.StopConnection("internet");
			});
			cmdStop.RegisterChild("vpn", "Stops the VPN connection", (string[] a) =>
			{
				return Veltanex.StopConnection("vpn");
			});

			// config
			_rootCmd.RegisterChild("config", "Shows current used config, parsed from configfile", (string[] a) =>
			{
				return VeltanexConfig.GetConfig().GetInstanceDump(false);
			});

			// runningconfig
			_rootCmd.RegisterChild("runningconfig", "Show current running config of the service", (string[] a) =>
			{
				return Veltanex.RunningConfig();
			});

			// status
			_rootCmd.RegisterChild("status", "Show status of the veltanex-service", (string[] a) =>
			{
				return "Service status: " + Veltanex.ServiceStatus();
			});

			// version
			_rootCmd.RegisterChild("version", "Shows the build version of this CLI", (string[] a) =>
			{
				return Version.AsString();
			});

			// dll version
			_rootCmd.RegisterChild("dllversion", "Shows the build version of the veltanex DLL", (string[] a) =>
			{
				return Veltanex.DllVersion();
			});

			// service version
			_rootCmd.RegisterChild("serviceversion", "Shows the build version of the veltanex-service", (string[] a) =>
			{
				return Veltanex.ServiceVersion();
			});

			// eventlog
			_rootCmd.RegisterChild("eventlog", "Shows EventLog of the VeltanexService", (string[] a) =>
			{
				return Veltanex.GetServiceEventLog(100);
			});

			// scan_wlans
			_rootCmd.RegisterChild("scan_wlans", "Instructs the veltanex to scan for WLANs", (string[] a) =>
			{
				ServiceReturned<List<CardScannedWLAN>> result = Veltanex.ScanWLANs();
				if (result.Failed)
				{
					// A failed scan is returned as text rather than thrown, so it prints as normal
					// output and does not set the error flag or change the batch exit code.
					return "WiFi scan failed: " + result.Error;
				}
				var wlans = result.Object;
				if (wlans == null)
				{
					return "List of scanned WLANs was null";
				}
				var sb = new StringBuilder();
				foreach (var wlan in wlans)
				{
					// One line per network, giving signal, SSID and encryption in the order the
					// scan returned them.
					sb.AppendLine("Signal: " + wlan.GetSignal() + " SSID: " + wlan.GetSSID() + " Encryption: " + wlan.GetEncrypt());
				}
				return sb.ToString();
			});

			// scan_bluetooth
			_rootCmd.RegisterChild("scan_bluetooth", "Instructs the veltanex to scan for Bluetooth devices", (string[] a) =>
			{
				ServiceReturned<List<CardScannedBT>> result = Veltanex.ScanBluetooth();
				if (result.Failed)
				{
					return "Bluetooth scan failed: " + result.Error;
				}
				var bts = result.Object;
				if (bts == null)
				{
					return "List of scanned Bluetooth devices was null";
				}
				var sb = new StringBuilder();
				foreach (var bt in bts)
				{
					sb.AppendLine("Name: " + bt.GetName() + " MAC: " + bt.GetMAC());
				}
				return sb.ToString();
			});

			// pair_bluetooth
			_rootCmd.RegisterChild("pair_bluetooth", "Pairs the veltanex with a found Bluetooth device, asking the user to enter the PIN shown in the scan results", "bt_id", (string[] a) =>
			{
				return Veltanex.PairBluetooth(a[0]);
			});

			// rekey
			_rootCmd.RegisterChild("rekey", "Instructs the veltanex to rekey its smartcard", "pin", (string[] a) =>
			{
				return Veltanex.RekeySmartcard(a[0]);
			});

			// change_pin
			_rootCmd.RegisterChild("change_pin", "Changes the PIN of the veltanex's smartcard", "oldpin newpin", (string[] a) =>
			{
				return Veltanex.ChangeSmartcardPin(a[0], a[1]);
			});

			// unlock_pin
			_rootCmd.RegisterChild("unlock_pin", "Unlock the PIN of the veltanex's smartcard", "puk newpin", (string[] a) =>
			{
				return Veltanex.UnlockSmartcardPin(a[0], a[1]);
			});

			// log
			_rootCmd.RegisterChild("log", "Show log of veltanex", (string[] a) =>
			{
				// The state is requested with "log", unlike the state commands below, which ask
				// for "full_state_object".
				CardState state = Veltanex.GetCurrentCardState("log");
				if (state == null)
				{
					return "Unable to get log data";
				}
				// The count is written straight to the console before the entries, which
				// ProcessCmd prints afterwards as the returned text.
				Console.WriteLine("Log-Count: " + state.LogData.Count());
				// Only the second element of each log entry is shown, one per line; for example,
				// two entries give two lines joined by a single newline.
				return String.Join("\n", state.LogData.Select(entry => entry[1]));
			});

			// auth
			_rootCmd.RegisterChild("auth", "Shows the auth-status", (Func<string[], string>)null);

			// connected
			_rootCmd.RegisterChild("connected", "Shows if a veltanex is connected to this host", (Func<string[], string>)null);

			// machineauth
			_rootCmd.RegisterChild("machineauth", "Shows the status of the machine authentication", (Func<string[], string>)null);

			// cardip
			_rootCmd.RegisterChild("cardip", "Shows the IP of the veltanex", (Func<string[], string>)null);

			// hwname
			_rootCmd.RegisterChild("hwname", "Shows the adapter name of the veltanex", (Func<string[], string>)null);

			// serial
			_rootCmd.RegisterChild("serial", "Shows the serial of the veltanex", (Func<string[], string>)null);

			// adapter_properties
			_rootCmd.RegisterChild("adapter_properties", "Shows the hardware adapter properties for the veltanex", (Func<string[], string>)null);

			// hwversion
			_rootCmd.RegisterChild("hwversion", "Shows the veltanex hardware version", (string[] a) =>
			{
				return "Version: " + Veltanex.GetVeltanexVersion();
			});

			// no_command_case -> cmd not found, pass verbatim
			_rootCmd.RegisterChild("*", "", (string[] a) =>
			{
				return Veltanex.PassCommand(a[0], 1f);
			});

			// test env
			_rootCmd.RegisterChild("test", "Switch to test environment", (string[] a) =>
			{
				// These are the same steps as the test option in Main, but without re-applying the
				// login and password overrides from the command line.
				Environment.SetEnvironmentVariable("TEST", "true");
				VeltanexConfig.ReloadConfig();
				return "Switched to test environment";
			});

			// Shared by every state subcommand, and each call fetches a new state. A null state is
			// thrown as an error, so those commands count as failed, unlike log, which returns a
			// message for the same case.
			Func<CardState> getCurrentState = () => {
				CardState state = Veltanex.GetCurrentCardState("full_state_object");
				if (state == null)
				{
					throw new ApplicationException("State was null");
				}
				return state;
			};

			Command cmdState = _rootCmd.RegisterChild("state", "Show all current available informations of the veltanex", (string[] a) =>
			{
				CardState state = getCurrentState();
				// Six overviews in a fixed order, each separated by a newline; the WLAN overview
				// comes last with no trailing newline.
				return state.getNetworkOverview() + "\n"
					+ state.getSystemStateOverview() + "\n"
					+ state.getInfosOverview() + "\n"
					+ state.getConnectionsOverview() + "\n"
					+ state.getErrorOverview() + "\n"
					+ state.getWLANOverview();
			});
			cmdState.RegisterChild("connections", "Show current connection informations of the veltanex", (string[] a) =>
			{
				CardState state = getCurrentState();
				return state.getConnectionsOverview();
			});
			cmdState.RegisterChild("system", "Shows current system state of the veltanex", (string[] a) =>
			{
				CardState state = getCurrentState();
				return state.getSystemStateOverview();
			});
			cmdState.RegisterChild("infos", "Shows info messages of the veltanex", (string[] a) =>
			{
				CardState state = getCurrentState();
				return state.getInfosOverview();
			});
			cmdState.RegisterChild("networks", "Shows current configured networks of the veltanex", (string[] a) =>
			{
				CardState state = getCurrentState();
				return state.getNetworkOverview();
			});
			cmdState.RegisterChild("errors", "Shows error messages of the veltanex", (string[] a) =>
			{
				CardState state = getCurrentState();
				return state.getErrorOverview();
			});
			cmdState.RegisterChild("wlans", "Shows the WiFis the veltanex found", (string[] a) =>
			{
				CardState state = getCurrentState();
				return state.getWLANOverview();
			});
			cmdState.RegisterChild("dump", "Shows a complete dump of the current card state", (string[] a) =>
			{
				CardState state = getCurrentState();
				StringBuilder sb = new StringBuilder();
				state.GetInstanceDump(sb, true, 0);
				return sb.ToString();
			});

			Command cmdKey = _rootCmd.RegisterChild("key");

			// Throws for non-administrators before the container is touched, so every key
			// subcommand fails the same way without those rights.
			Func<RSACryptoServiceProvider> getKeyContainer = () =>
			{
				WindowsIdentity userId = WindowsIdentity.GetCurrent();
				// The key container is only opened for members of the local Administrators group.
				if (new WindowsPrincipal(userId).IsInRole(WindowsBuiltInRole.Administrator))
				{
					// The callers treat a null result as no key being present.
					return MachineAuth.GetKeyFromContainer(MachineAuth.KeyName);
				}
				throw new ApplicationException("You need administrator privileges for this command");
			};

			cmdKey.RegisterChild("show", "Shows information about a machine key, if present", (string[] a) =>
			{
				RSACryptoServiceProvider key = getKeyContainer();
				if (key == null)
				{
					return "No key found";
				}
				return
					String.Format("Name: {0}\n", MachineAuth.KeyName)
				  + String.Format("Key Exchange Algorithm: {0}\n", key.KeyExchangeAlgorithm)
				  + String.Format("Key Size: {0}", key.KeySize);
			});

			cmdKey.RegisterChild("delete", "Deletes the machine key from the key store", (string[] a) =>
			{
				RSACryptoServiceProvider key = getKeyContainer();
				if (key == null)
				{
					return "No key found";
				}
				if (MachineAuth.DeleteKeyFromContainer(MachineAuth.KeyName))
				{
					return "Deletion successful";
				}
				else
				{
					throw new ApplicationException("Deletion failed");
				}
			});

			cmdKey.RegisterChild("set", "Sets a new machine key from a PEM file on disk", "path", (string[] a) =>
			{
				RSACryptoServiceProvider key = getKeyContainer();
				// set never overwrites: an existing key makes it return a message, and replace is
				// the command that deletes first.
				if (key != null)
				{
					return "A key was already set. To overwrite, delete the old one first";
				}
				// The file is checked and parsed before any container is created, so a missing or
				// malformed file leaves the key store unchanged.
				if (!File.Exists(a[0]))
				{
					throw new ApplicationException(String.Format("File does not exist: '{0}'", a[0]));
				}
				RSAParameters param;
				if (!MachineAuth.ParsePEMFile(a[0], out param))
				{
					throw new ApplicationException("Unable to import key (key format invalid)");
				}
				RSACryptoServiceProvider importKey = MachineAuth.CreateKeyInContainer(MachineAuth.KeyName);
				try {
					importKey.ImportParameters(param);
					importKey.PersistKeyInCsp = true;
				} catch {
					MachineAuth.DeleteKeyFromContainer(MachineAuth.KeyName);
					throw;
				}
				return "Import successful";
			});

			cmdKey.RegisterChild("replace", "Sets a new machine key from a PEM file on disk, overwriting any existing key", "path", (string[] a) =>
			{
				// The file is validated and parsed before the old key is deleted, so a bad path or
				// PEM leaves the existing key in place.
				if (!File.Exists(a[0]))
				{
					throw new ApplicationException(String.Format("File does not exist: '{0}'", a[0]));
				}
				RSAParameters param;
				if (!MachineAuth.ParsePEMFile(a[0], out param))
				{
					throw new ApplicationException("Unable to import key (key format invalid)");
				}
				// The administrator check happens here, after the file checks, so a
				// non-administrator with a bad path sees the file error first.
				var key = getKeyContainer();
				if (key != null)
				{
					MachineAuth.DeleteKeyFromContainer(MachineAuth.KeyName);
				}
				RSACryptoServiceProvider importKey = MachineAuth.CreateKeyInContainer(MachineAuth.KeyName);
				try
				{
					importKey.ImportParameters(param);
					importKey.PersistKeyInCsp = true;
				}
				catch
				{
					// By this point the old key is already deleted, so after a failure here no key
					// remains under the name.
					MachineAuth.DeleteKeyFromContainer(MachineAuth.KeyName);
					throw;
				}
				return "Import successful";
			});

			// profile
			Func<string, string[], string> createFunc = (type, argArray) =>
			{
				// Parse key-value pairs
				var args = new Dictionary<string, string>();
				// A user-supplied internet_type pair is overwritten afterwards by the type this
				// function is called with.
				foreach (var arg in argArray)
				{
					// Only "key=value" arguments are used; anything else is ignored. The value is
					// all the text after the first '=', so "a=b=c" stores "b=c".
					if (arg.Contains('='))
					{
						string[] keyValue = arg.Split(new char[] { '=' }, 2);
						args[keyValue[0]] = keyValue[1];
					}
				}
				// Add profile type
				args["internet_type"] = type;

				// Try
				string response = Veltanex.CreateProfile(args);
				// A response starting with "Syntax " is read as a list of needed arguments
				// separated by '&'. Each round prompts for them and resends the whole dictionary,
				// until a response without that prefix comes back. For example, "Syntax ssid&psk"
				// prompts "ssid: " and then "psk: ".
				while (response.StartsWith("Syntax "))
				{
					Console.WriteLine("Needed arguments (press Esc to cancel):");
					string[] arguments = response.Substring("Syntax ".Length).Split(new char[] { '&' });
					foreach (string arg in arguments)
					{
						string name = arg;
						string[] nameDefault = arg.Split(new char[] { '=' });
						// An entry that splits into anything but exactly two parts is prompted and
						// stored under its full text, such as "a=b=c"; with two parts, the right
						// side is only shown as a default.
						if (nameDefault.Length != 2)
						{
							Console.Write("{0}: ", arg);
						}
						else
						{
							name = nameDefault[0];
							string defVal = Veltanex.UnescapeString(nameDefault[1]).Trim();
							Console.Write("{0} ({1}): ", name, defVal);
						}
						string val;
						try
						{
							if (ConsoleInput.ReadLineInterruptable(out val))
							{
								// Returning here ends the whole create command and discards the
								// values entered so far.
								return "Aborted";
							}
						}
						catch (InvalidOperationException)
						{
							// Fallback function, if input is redirected ReadLineInterruptable is the one producing this
							val = Console.ReadLine();
						}
						// Whatever was read is stored, even an empty line; the shown default is
						// not filled in here.
						args[name] = val;
					}
					response = Veltanex.CreateProfile(args);
				}
				return response;
			};
			Command cmdProfile = _rootCmd.RegisterChild("profile");
			Command cmdProfileCreate = cmdProfile.RegisterChild("create");
			cmdProfileCreate.RegisterChild("lan", "Creates a new LAN profile", (string[] a) =>
			{
				return createFunc("lan", a);
			});
			cmdProfileCreate.RegisterChild("usb", "Creates a new USB profile", (string[] a) =>
			{
				return createFunc("usb", a);
			});
			cmdProfileCreate.RegisterChild("wifi", "Creates a new WiFi profile", (string[] a) =>
			{
				return createFunc("wifi", a);
			});
			cmdProfileCreate.RegisterChild("bt", "Creates a new Bluetooth profile", (string[] a) =>
			{
				// The command word is bt, but the type sent to the service is bluetooth.
				return createFunc("bluetooth", a);
			});
			cmdProfileCreate.RegisterChild("pppoe", "Creates a new PPPoE profile", (string[] a) =>
			{
				return createFunc("pppoe", a);
			});
			cmdProfile.RegisterChild("delete", "Deletes a profile", "id", (string[] a) =>
			{
				return Veltanex.DeleteProfile(a[0]);
			});

			// wait
			_rootCmd.RegisterChild("wait", "Waits for the user to press Enter before continuing (useful for scripting)", (string[] a) =>
			{
				Console.WriteLine("Press Enter to continue");
				Console.ReadLine();
				return "";
			});
		}

		private static void ProcessCmd(string cmd)
		{
			// The regex is built on each call, and Replace turns every "''" into a double quote.
			// The alternatives are: a double-quoted part after the start or a space, a
			// double-quoted part elsewhere, a single-quoted part, and a run of non-spaces ending
			// at a space or the end. Quotes are not captured, and text matching none of these,
			// such as separating spaces, is skipped. For example, start dual "a b" c gives start,
			// dual, a b and c.
			Regex cmdSplitRegex = new Regex(("(^| )(\\''(?<part>((?!\\'').)*)\\'')" // Detect quoted parts and add them as a single part
				+ "|(''(?<part>[^'']*)'')"
				+ "|('(?<part>[^']*)')"
				+ "|(?<part>[^ ]+)( |$)").Replace("''", "\"")); // All remaining elements separated by standard white-spaces
			var matches = cmdSplitRegex.Matches(cmd);
			var matchesArr = new Match[matches.Count];
			// CopyTo into a Match array gives a typed sequence for Select, and each match
			// contributes its part group.
			matches.CopyTo(matchesArr, 0);
			var splitCmd = matchesArr.Select(m => m.Groups["part"].Value).ToArray();
			ProcessCmd(splitCmd);
		}

		private static void ProcessCmd(string[] cmd)
		{
			Debug("Cmd: " + String.Join(" ", cmd));
			// args is only computed for the debug line; Invoke receives the full array, including
			// the command word.
			string[] args = cmd.Skip(1).ToArray();
			Debug("Args: " + String.Join(" ", args));

			VeltanexConfig conf = VeltanexConfig.GetConfig();

			// try to process Command using new cmds
			if (_rootCmd == null)
			{
				// Batch commands from Main arrive here before BuildCmds has been called, so the
				// tree is built on first use.
				BuildCmds();
			}
			// The handler's returned string is printed with a newline, which completes the line
			// started by the echo in batch mode.
			Console.WriteLine(_rootCmd.Invoke(cmd));
		}
	}

	static class Version
	{
		/// <summary>
		/// Joins the executing assembly's version and the informational version attribute of the
		/// assembly containing Program, separated by one space.
		/// </summary>
		public static string AsString()
		{
			string generalVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
			string prereleaseVersion = ((System.Reflection.AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(System.Reflection.Assembly.GetAssembly(typeof(Program)), typeof(System.Reflection.AssemblyInformationalVersionAttribute), false)).InformationalVersion;
			return String.Format("{0} {1}", generalVersion, prereleaseVersion);
		}
	}
}
