/*
 * Runs the command-line client as a real process against the service held by ServiceFixture and
 * checks what it prints and how it exits. Cli starts the client with the fixture's environment,
 * writes the given standard input, closes it and gathers both output streams. Terminal runs the
 * client inside a pseudo-terminal, so prompts, hidden password entry, Tab completion, history and
 * Esc behave as they do at a keyboard. All tests talk to the same running service, so login,
 * connections, profiles and the machine key persist from one client process to the next. Tests
 * therefore log in first, clean up in finally blocks, and poll with Harness.WaitUntil wherever the
 * service changes state on its own. CommandTreeRules skips the process and calls the program's
 * command tree directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using dranotra;
using veltanex;
using Xunit;

namespace veltanex.tests {
    /// <summary>
    /// Tests in the "service" collection share one ServiceFixture and never run in parallel with
    /// each other, which matters because they all change the same service.
    /// </summary>
    [Collection("service")]
    public class CliTests {
        readonly ServiceFixture f;

        public CliTests(ServiceFixture fixture) {
            f = fixture;
        }

        /// <summary>
        /// Result of one client run; Err stays null after Terminal, whose pseudo-terminal sends
        /// both streams into Out.
        /// </summary>
        class Run {
            public int ExitCode;
            public string Out, Err;
        }

        /// <summary>
        /// Both output reads start before any input is written, so a client that fills a pipe while
        /// the test is still writing cannot deadlock it; with the default empty input, stdin
        /// reaches its end at once.
        /// </summary>
        Run Cli(string args, string input = "") {
            Process p = Harness.Start("veltanex-cli.exe", args, f.Env(), null, true);
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            p.StandardInput.Write(input);
            // Closing stdin gives the client end of input, which is how a redirected interactive
            // session ends (exit code 0 in InteractiveModeWithRedirectedInput).
            p.StandardInput.Close();
            // A client that hangs fails the test after 60 seconds instead of blocking the run.
            Assert.True(p.WaitForExit(60000));
            return new Run { ExitCode = p.ExitCode, Out = stdout.Result, Err = stderr.Result };
        }

        /// <summary>
        /// A terminal session: steps are pairs of a text and the keys sent once the output after
        /// the previous text shows it.
        /// </summary>
        Run Terminal(string args, params string[] steps) {
            // script -qfec runs the quoted command in a pseudo-terminal, quietly, flushing output
            // as it comes and returning the command's exit code, and discards the typescript to
            // /dev/null; stty fixes a 150x50 window before mono starts the client.
            var psi = new ProcessStartInfo("script", "-qfec \"stty cols 150 rows 50; mono " + Path.Combine(Harness.Bin, "veltanex-cli.exe") + " " + args + "\" /dev/null") {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            foreach (var kv in f.Env()) psi.EnvironmentVariables[kv.Key] = kv.Value;
            // The fixture's variables are copied first, so these two settings win if the fixture
            // also sets them.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["TERM"] = "xterm";
            Process p = Process.Start(psi);
            var output = new StringBuilder();
            // Output is read one char at a time because prompts such as "Password: " end without a
            // newline, and a line-based read would wait on them; the lock guards the builder
            // against the test thread reading it concurrently.
            var reader = new Thread(() => {
                int c;
                while ((c = p.StandardOutput.Read()) >= 0) {
                    lock (output) output.Append((char)c);
                }
            });
            reader.Start();
            // seen is the index just past the last matched text, so a repeated prompt such as "> "
            // must be a new occurrence: after a match at 40..42, seen is 42 and the next "> " step
            // waits for a later prompt.
            int seen = 0;
            for (int i = 0; i < steps.Length; i += 2) {
                string text = steps[i];
                Assert.True(Harness.WaitUntil(() => {
                    lock (output) {
                        int at = output.ToString().IndexOf(text, seen, StringComparison.Ordinal);
                        if (at >= 0) seen = at + text.Length;
                        return at >= 0;
                    }
                }), "no \"" + text + "\" in " + output);
                // Keys go out only after their text has appeared; an empty key string, as after
                // "Service status:", only moves seen forward, and Flush pushes the keys to the
                // terminal now.
                p.StandardInput.Write(steps[i + 1]);
                p.StandardInput.Flush();
            }
            Assert.True(p.WaitForExit(30000));
            // Joining the reader after exit makes sure every last char is in output before it is
            // returned.
            reader.Join();
            return new Run { ExitCode = p.ExitCode, Out = output.ToString() };
        }

        [Fact]
        public void ArgumentModeRunsServiceCommands() {
            // Each command in the -c list prints its own name, a colon and its answer on a line;
            // login takes the name and password given with -l and -p.
            Run r = Cli("-t -l user1 -p secret -c \"login;auth;connected;machineauth;cardip;hwname;serial;adapter_properties;hwversion;" +
                        "version;dllversion;serviceversion;status;config;runningconfig;list_cmds;help\"");
            Assert.Equal(0, r.ExitCode);
            Assert.Contains("login: Logged in as user1", r.Out);
            Assert.Contains("auth: True", r.Out);
            Assert.Contains("connected: True", r.Out);
            Assert.Contains("machineauth: FAILED", r.Out);
            Assert.Contains("cardip: 127.0.0.2", r.Out);
            Assert.Contains("hwname: Hardcoded IP", r.Out);
            Assert.Contains("hwversion: Version: UNKNOWN", r.Out);
            // (?m)^ anchors to a line start, so this line has to be the version command's own and
            // cannot be the end of a "dllversion:" or "serviceversion:" line.
            Assert.Matches("(?m)^version: 1\\.0\\.0\\.0 ", r.Out);
            Assert.Contains("dllversion: 1.0.0.0 ", r.Out);
            Assert.Contains("serviceversion: 1.0.0.0 ", r.Out);
            Assert.Contains("status: Service status: ", r.Out);
            Assert.Contains("PollingInterval = 1000", r.Out);
            Assert.Contains("ack_notification", r.Out);
            // Help lists each command's usage indented by two spaces.
            Assert.Contains("  start dual Internet-ID VPN-ID", r.Out);
            Assert.Contains("  profile create bt", r.Out);
        }

        [Fact]
        public void StateScansAndEventlog() {
            // After logout the final state command has nothing to show, so it fails.
            Run r = Cli("-t -l user1 -p secret -c \"login;state;state networks;state system;state infos;state connections;state errors;state wlans;state dump;" +
                        "scan_wlans;scan_bluetooth;pair_bluetooth b1;eventlog;logout;state\"");
            // That last failure gives exit code 1 and writes "Error: State was null" to stderr,
            // while every earlier answer is still on stdout.
            Assert.Equal(1, r.ExitCode);
            Assert.Contains("state networks: INTERNET (i1): Office LAN", r.Out);
            Assert.Contains("Hostname: veltanex-test", r.Out);
            Assert.Contains("== Active Internet Connection:", r.Out);
            Assert.Contains("Signal: 75% SSID: cafe Encryption: wpa", r.Out);
            Assert.Contains("Name: phone MAC: AA:BB:CC:DD:EE:01", r.Out);
            Assert.Contains("pair_bluetooth b1: Successful", r.Out);
            Assert.Contains("[Source]\tVeltanexService", r.Out);
            Assert.Contains("logout: True", r.Out);
            Assert.Contains("Error: State was null", r.Err);
        }

        [Fact]
        public void ConnectionsStartAndStop() {
            // The login done here holds in the service for all later client runs, which therefore
            // pass no credentials.
            Assert.Equal(0, Cli("-t -l user1 -p secret -c \"login;start internet i1\"").ExitCode);
            // The connection comes up asynchronously, so each poll starts a new client until the
            // state shows it connected.
            Assert.True(Harness.WaitUntil(() => Cli("-t -c \"state connections\"").Out.Contains("STATUS: connected")));
            // wait prints "Press Enter to continue" and reads a line; the "\n" input answers it so
            // the stop commands run.
            Run r = Cli("-t -c \"start vpn v1;wait;stop vpn;stop internet\"", "\n");
            Assert.Contains("start vpn v1: Connecting", r.Out);
            Assert.Contains("Press Enter to continue", r.Out);
            Assert.Contains("stop internet: Disconnecting", r.Out);
            Assert.True(Harness.WaitUntil(() => !Cli("-t -c \"state connections\"").Out.Contains("STATUS:")));
            Assert.Contains("start dual i1 v1: Connecting", Cli("-t -c \"start dual i1 v1\"").Out);
            // Splitting on "STATUS: connected" yields three pieces only when the text occurs
            // exactly twice, meaning both the internet and the VPN link of the dual start are up.
            Assert.True(Harness.WaitUntil(() => Cli("-t -c \"state connections\"").Out.Split(new[] { "STATUS: connected" }, StringSplitOptions.None).Length == 3));
            // Only the internet link is stopped, yet the next wait expects no STATUS at all: the
            // VPN goes down with it.
            Cli("-t -c \"stop internet\"");
            Assert.True(Harness.WaitUntil(() => !Cli("-t -c \"state connections\"").Out.Contains("STATUS:")));
        }

        [Fact]
        public void FirstFailureStopsArgumentMode() {
            // "start internet" lacks its ID, so its usage error ends argument mode with exit code
            // 1 and version never runs.
            Run r = Cli("-t -c \"status;start internet;version\"");
            Assert.Equal(1, r.ExitCode);
            Assert.Contains("Error: Usage: start internet ID", r.Err);
            Assert.DoesNotContain("version:", r.Out);
        }

        [Fact]
        public void SmartcardCommands() {
            // PIN trace: rekey with 1234, change 1234 to 5678, unlock resets it to 1234, so the
            // last change_pin gives the wrong old PIN and reports "Failed Wrong PIN" in its
            // answer.
            Run r = Cli("-t -l user1 -p secret -c \"login;rekey 1234;change_pin 1234 5678;unlock_pin 12345678 1234;change_pin 1 2\"");
            Assert.Contains("rekey 1234: Successful", r.Out);
            Assert.Contains("change_pin 1234 5678: Successful", r.Out);
            Assert.Contains("unlock_pin 12345678 1234: Successful", r.Out);
            Assert.Contains("change_pin 1 2: Failed Wrong PIN", r.Out);
        }

        [Fact]
        public void ProfileCreateWithArgumentsAndPromptsAndDelete() {
            Cli("-t -l user1 -p secret -c login");
            // profile_name=Lab=1 keeps everything after the first "=", as the network later listed
            // as "Lab=1" shows; the other pairs fill the profile's fields by dotted name.
            Run r = Cli("-t -c \"profile create lan profile_name=Lab=1 profile_isauto=0 permanent=true addresses.lan.addr=192.0.2.7 addresses.lan.addr.prefixlen=24 interfaces.1.mtu=1500 interfaces.1.dhcp=0 general.defaultgw=192.0.2.1 dnssrv.parent.1=192.0.2.53\"");
            Assert.Contains("Successful i", r.Out);
            // The new profile's ID follows "Successful " (11 chars) in the answer and is used to
            // delete the profile again.
            string id = r.Out.Substring(r.Out.IndexOf("Successful ") + 11).Trim();
            Assert.True(Harness.WaitUntil(() => Cli("-t -c \"state networks\"").Out.Contains(": Lab=1")));
            Assert.Contains("Successful", Cli("-t -c \"profile delete " + id + "\"").Out);

            // missing fields are asked for, one line each
            r = Cli("-t -c \"profile create pppoe profile_name=Dsl\"", "1\ntrue\nuser\npw\n1492\n");
            Assert.Contains("Needed arguments (press Esc to cancel):", r.Out);
            Assert.Contains("interfaces.5.mtu (296-4096):", r.Out);
            Assert.Contains("Successful i", r.Out);

            // bt_phone=b1 names the device that StateScansAndEventlog pairs with pair_bluetooth.
            r = Cli("-t -c \"profile create bt profile_name=Phone permanent=true interfaces.4.mtu=1500 interfaces.4.subtype.modem.apn=web interfaces.4.subtype.modem.bt_contype=dun " +
                    "interfaces.4.subtype.modem.bt_phone=b1 interfaces.4.subtype.modem.dialstr=*99# interfaces.4.subtype.modem.passwd=x interfaces.4.subtype.modem.phone_nr=1 interfaces.4.subtype.modem.username=u\"");
            Assert.Contains("Successful i", r.Out);
            Assert.Contains("Phone", Cli("-t -c \"state networks\"").Out);
        }

        [Fact]
        public void KeyCommandsManageTheMachineKey() {
            string pem = Path.Combine(Harness.Root, "tests", "data", "machinekey.pem");
            string bad = Path.GetTempFileName();
            File.WriteAllText(bad, "not a key");
            try {
                // Deleting first makes the test start with no key, whatever an earlier run left;
                // its result is not checked.
                Run r = Cli("-t -c \"key delete\"");
                // Trace: show finds nothing, set imports, show gives the size, a second set is
                // refused with "already set", replace succeeds; single quotes keep each path one
                // argument.
                r = Cli("-t -c \"key show;key set '" + pem + "';key show;key set '" + pem + "';key replace '" + pem + "'\"");
                Assert.Contains("key show: No key found", r.Out);
                Assert.Contains("Import successful", r.Out);
                Assert.Contains("Key Size: 1024", r.Out);
                Assert.Contains("A key was already set", r.Out);
                // The refused second set still gives exit code 0, so it does not count as a failed
                // command.
                Assert.Equal(0, r.ExitCode);
                Assert.NotNull(MachineAuth.GetKeyFromContainer(MachineAuth.KeyName));
                // A file that is no key makes replace fail with a format error, and the next line
                // checks the key set before is still in the container.
                r = Cli("-t -c \"key replace '" + bad + "'\"");
                Assert.Contains("Error: Unable to import key (key format invalid)", r.Err);
                Assert.NotNull(MachineAuth.GetKeyFromContainer(MachineAuth.KeyName));
                Assert.Contains("key delete: Deletion successful", Cli("-t -c \"key delete\"").Out);
            } finally {
                // The key is removed from the container directly, so no later test starts with a
                // machine key whatever failed above.
                MachineAuth.DeleteKeyFromContainer(MachineAuth.KeyName);
                File.Delete(bad);
            }
        }

        [Fact]
        public void InteractiveModeWithRedirectedInput() {
            // Without -c the client reads commands from stdin; an unknown command and a usage
            // error are printed, the session goes on, and it still ends with exit code 0.
            Run r = Cli("-t", "status\n\nserviceversion\nno_such_command\nstart\n");
            Assert.Equal(0, r.ExitCode);
            Assert.Contains("> Service status:", r.Out);
            Assert.Contains("> 1.0.0.0 ", r.Out);
            Assert.Contains("Unknown command!", r.Out);
            Assert.Contains("Error: Usage:", r.Err);
            // exit ends the session at once, so the status after it never runs.
            Assert.Equal(0, Cli("-t", "exit\nstatus\n").ExitCode);
            Assert.Contains("Usage: veltanex-cli [-d|--debug ]", Cli("-h").Out);
        }

        [Fact]
        public void TerminalLoginCompletionHistoryAndEsc() {
            // Logging out first makes the login command ask for a name and a password.
            Cli("-t -c logout");
            // Steps: log in at the prompts, run a command from "sta" with Tab presses, recall it
            // from history with an escape sequence so status runs again, then cancel the field
            // prompts of profile create wifi with a lone Esc before exit.
            Run r = Terminal("-t", "> ", "login\r", "Loginname: ", "user1\r", "Password: ", "secret\r", "> ", "sta\t\t\t\r",
                             "Service status:", "", "> ", "\u001bOA\r", "Service status:", "", "> ", "profile create wifi\r",
                             "Needed arguments (press Esc to cancel):", "\u001b", "> ", "exit\r");
            Assert.Contains("Loginname: ", r.Out);
            // The password echoes as one asterisk per char, six for "secret", and the next line
            // checks the plain text never shows.
            Assert.Contains("Password: ******", r.Out);
            Assert.DoesNotContain("secret", r.Out);
            Assert.Contains("Logged in as user1", r.Out);
            // Split gives one more piece than there are matches, so the minus one makes this count
            // the two status runs.
            Assert.Equal(2, r.Out.Split(new[] { "Service status:" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("Aborted", r.Out);
        }

        [Fact]
        public void CommandTreeRules() {
            // the program's own tree
            typeof(Command).Assembly.GetType("dranotra.Program").GetMethod("BuildCmds", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            Command root = Command.GetRootCommand();

            // A command called without its argument throws an ApplicationException whose message
            // is its usage line.
            var e = Assert.Throws<ApplicationException>(() => root.Invoke(new[] { "start", "internet" }));
            Assert.Equal("Usage: start internet ID", e.Message);
            // a group alone shows the usage of its commands
            e = Assert.Throws<ApplicationException>(() => root.Invoke(new[] { "start" }));
            Assert.StartsWith("Usage:", e.Message);
            Assert.Contains("start internet ID", e.Message);
            Assert.Contains("start dual Internet-ID VPN-ID", e.Message);
            // a command without a handler and an unknown word go to the service
            Assert.Equal("True", root.Invoke(new[] { "connected" }));
            Assert.Equal("Unknown command!", root.Invoke(new[] { "no_such_command", "x" }));

            var sb = new StringBuilder();
            root.OutputHelp(sb, "");
            Assert.Contains("start internet ID", sb.ToString());
            // Help shows usage lines only, with no "*".
            Assert.DoesNotContain("*", sb.ToString());

            // Completion offers full phrases: under "start" the prefix "i" yields exactly "start
            // internet".
            Assert.Equal(new[] { "start internet" }, root.GetCompletionOffers(new[] { "start", "i" }));
            Assert.Contains("start vpn", root.GetCompletionOffers(new[] { "start" }));
            // A known group with no matching word gives an empty list, but an unknown first word
            // gives null.
            Assert.Empty(root.GetCompletionOffers(new[] { "start", "zz" }));
            Assert.Null(root.GetCompletionOffers(new[] { "nope", "x" }));
        }
    }
}
