using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using veltanex;
using Xunit;

namespace veltanex.tests {
    [Collection("service")]
    public class ServiceTests {
        readonly ServiceFixture f;

        public ServiceTests(ServiceFixture fixture) {
            f = fixture;
        }

        void Login() {
            Assert.StartsWith("Logged in as user1", Veltanex.Login("user1", "secret"));
        }

        CardState State() {
            return Veltanex.GetCurrentCardState();
        }

        bool WaitStatus(Func<CardState, CardActiveConnection> which, string status) {
            return Harness.WaitUntil(() => which(State()).GetStatus() == status);
        }

        [Fact]
        public void PreLoginCommandsDescribeServiceAndCard() {
            Assert.True(Veltanex.ServiceResponding());
            Assert.True(Veltanex.Reachable());
            Assert.True(Veltanex.Connected());
            Assert.StartsWith("1.0.0.0 ", Veltanex.ServiceVersion());
            Assert.Equal("127.0.0.2", Veltanex.GetVeltanexIp());
            Assert.Equal("Hardcoded IP", Veltanex.GetVeltanexHwName());
            Assert.NotEqual("No adapter", Veltanex.GetVeltanexSerial());
            CardAdapter adapter = Veltanex.GetAdapter();
            Assert.Equal("127.0.0.2", adapter.IPAddr);
            Assert.Equal("HIDDEN&PW", adapter.HiddenPassword);
            Assert.Equal(VeltanexVersion.UNKNOWN, Veltanex.GetVeltanexVersion());
            Assert.NotEqual("No adapter", Veltanex.GetAdapterProperties());
            Assert.Contains("VeltanexIP = 127.0.0.2", Veltanex.RunningConfig());
            Assert.Equal("Unknown command!", f.Ask("no_such_command"));

            // a request that a browser sends for another page, even without its referrer
            foreach (var header in new[] { "Sec-Fetch-Site: cross-site", "Origin: http://example.invalid" }) {
                var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:33333/?cmd=ping");
                request.Proxy = null;
                request.Headers.Add(header);
                using (var response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream())) {
                    Assert.Equal("go away", reader.ReadToEnd());
                }
            }
        }

        [Fact]
        public void LoginLogoutAndCachedAutoLogin() {
            Assert.Contains("Login failed", Veltanex.Login("user1", "wrong"));
            Login();
            Assert.True(Veltanex.AuthStatus(true));
            Assert.Equal("FAILED", Veltanex.MachineAuthStatus());
            string cmds = Veltanex.PassCommand("list_cmds");
            foreach (var cmd in new[] { "ping", "login", "logout", "start_dual", "unlock_pin", "scan_bt" }) Assert.Contains(cmd, cmds.Split('\n'));
            Assert.StartsWith("<?xml", Harness.Get("http://127.0.0.1:33333/state.cst?cmd=auth"));
            Assert.Contains("Product: veltanex", f.Ask("state_system"));
            Assert.Contains("INTERNET (i1): Office LAN", f.Ask("state_networks"));
            Assert.Equal("True", Veltanex.Logout());
            Assert.Equal("Not logged in!", f.Ask("state_system"));
            // auth without a session logs in again with the cached name and the hidden password
            Assert.True(Veltanex.AuthStatus());
            Assert.Equal("user1", State().SystemState.User);

            // two logins at once: both succeed and one session stays
            var logins = Enumerable.Range(0, 2).Select(i => System.Threading.Tasks.Task.Run(() => Veltanex.Login("user1", "secret"))).ToArray();
            Assert.All(logins, login => Assert.StartsWith("Logged in as user1", login.Result));
            Assert.Contains("Product: veltanex", f.Ask("state_system"));
        }

        [Fact]
        public void PollerGoesOnAfterAFailingHandlerAndAfterStop() {
            var poller = new VeltanexServicePoller();
            int updates = 0;
            bool fail = true;
            poller.StateUpdated += (service, card) => {
                Interlocked.Increment(ref updates);
                if (fail) {
                    fail = false;
                    throw new InvalidOperationException("a failing handler");
                }
            };
            // the handler fails in the poll that a login runs
            poller.StartAuth("user1", "wrong");
            Assert.True(Harness.WaitUntil(() => !fail));
            poller.Start();
            Assert.True(Harness.WaitUntil(() => updates > 1));
            poller.Stop();
            poller.Start();
            int seen = updates;
            try {
                Assert.True(Harness.WaitUntil(() => updates > seen + 1));
            } finally {
                poller.Stop();
            }
        }

        [Fact]
        public void MachineAuthenticationWithKeyInStore() {
            RSAParameters param;
            Assert.True(MachineAuth.ParsePEMFile(Path.Combine(Harness.Root, "tests", "data", "machinekey.pem"), out param));
            var key = MachineAuth.CreateKeyInContainer(MachineAuth.KeyName);
            key.ImportParameters(param);
            key.PersistKeyInCsp = true;
            try {
                Assert.Equal("Logged in as user1, machine authentication status: OK", Veltanex.Login("user1", "secret"));
                Assert.Equal("OK", Veltanex.MachineAuthStatus());
            } finally {
                MachineAuth.DeleteKeyFromContainer(MachineAuth.KeyName);
            }
            Assert.EndsWith("No private key found in store", Veltanex.Login("user1", "secret"));
        }

        [Fact]
        public void InternetAndVpnConnectDisconnectWithEventLog() {
            Login();
            Assert.Equal("VpnNeedsInternet", Veltanex.StartConnection("vpn", "v1"));
            Assert.Equal("UnknownInternetConnection", Veltanex.StartConnection("internet", "nope"));
            Assert.Equal("Connecting", Veltanex.StartConnection("internet", "i1"));
            Assert.True(WaitStatus(s => s.ActiveInternet, "connected"));
            Assert.Equal("InternetAlreadyConnected", Veltanex.StartConnection("internet", "i1"));
            Assert.Equal("UnknownVpnConnection", Veltanex.StartConnection("vpn", "nope"));
            Assert.Equal("Connecting", Veltanex.StartConnection("vpn", "v1"));
            Assert.True(WaitStatus(s => s.ActiveVpn, "connected"));
            Assert.Equal("Disconnecting", Veltanex.StopConnection("internet"));
            Assert.True(WaitStatus(s => s.ActiveInternet, ""));
            Assert.True(State().ActiveVpn.IsDisconnected());

            Assert.True(Harness.WaitUntil(() => {
                var ids = Veltanex.GetServiceEventLogAsList(500, 500).Select(e => e.InstanceId).ToList();
                return new long[] { 1000, 1001, 1002, 1003 }.All(ids.Contains);
            }));
            Assert.Contains("Internet connection 'i1' is connected for user1", Veltanex.GetServiceEventLog(500));
        }

        [Fact]
        public void DualStartConnectsBoth() {
            Login();
            Assert.Equal("UnknownVpnConnection", Veltanex.StartDualConnection("i1", "nope"));
            Assert.Equal("Connecting", Veltanex.StartDualConnection("i1", "v1"));
            Assert.True(WaitStatus(s => s.ActiveVpn, "connected"));
            Assert.True(State().ActiveInternet.IsConnected());
            Veltanex.StopConnection("internet");
            Assert.True(WaitStatus(s => s.ActiveInternet, ""));
        }

        [Fact]
        public void WisprLoginFailsThenSucceedsAndCancelStops() {
            Login();
            Assert.Equal("NeedCredentials", f.Ask("wispr_login&username=a"));
            Veltanex.StartConnection("internet", "i2");
            Assert.True(Harness.WaitUntil(() => State().ActiveInternet.GetWISPrStatus() == "askuser"));
            Assert.Equal("sending", Veltanex.WisprLogin("guest", "wrong"));
            Assert.True(Harness.WaitUntil(() => State().Errors.Any(e => e.Type == "WISPR") || State().ActiveInternet.GetWISPrStatus() == "askuser"));
            Assert.Equal("sending", Veltanex.WisprLogin("guest", "hotspot"));
            Assert.True(WaitStatus(s => s.ActiveInternet, "connected"));
            Assert.Equal("authenticated", State().ActiveInternet.GetWISPrStatus());
            Veltanex.StopConnection("internet");
            Assert.True(WaitStatus(s => s.ActiveInternet, ""));

            Veltanex.StartConnection("internet", "i2");
            Assert.True(Harness.WaitUntil(() => State().ActiveInternet.GetWISPrStatus() == "askuser"));
            Assert.Equal("cancel", Veltanex.CancelWisprLogin());
            Assert.True(WaitStatus(s => s.ActiveInternet, ""));
        }

        static Dictionary<string, string> Lan(string name, string address) {
            return new Dictionary<string, string> {
                { "internet_type", "lan" }, { "profile_name", name }, { "profile_isauto", "0" }, { "permanent", "true" },
                { "addresses.lan.addr", address }, { "addresses.lan.addr.prefixlen", "24" }, { "interfaces.1.mtu", "1500" },
                { "interfaces.1.dhcp", "0" }, { "general.defaultgw", "192.0.2.1" }, { "dnssrv.parent.1", "192.0.2.53" }
            };
        }

        [Fact]
        public void ProfileCreateEditParamsDelete() {
            Login();
            Assert.Equal("Pass", Veltanex.CheckProfileArgs(new Dictionary<string, string> { { "addresses.lan.addr", "192.0.2.7" } }));
            Assert.Equal("Syntax interfaces.1.mtu=Value%20must%20be%20between%20296%20and%204096",
                Veltanex.CheckProfileArgs(new Dictionary<string, string> { { "interfaces.1.mtu", "9000" } }));
            Assert.Contains("interfaces.3.subtype.physical.wifi_encrypt=none%7Cwep%7Cwpa",
                Veltanex.CreateProfile(new Dictionary<string, string> { { "internet_type", "wifi" }, { "profile_name", "x" } }));
            Assert.Equal("Failed UnknownType", Veltanex.CreateProfile(new Dictionary<string, string> { { "internet_type", "bt" } }));
            // a syntax error on a key is reported for every required key it is a prefix of
            Assert.Equal("Syntax addresses.lan.addr=Invalid%20IP%20address&addresses.lan.addr.prefixlen=Invalid%20IP%20address",
                Veltanex.CreateProfile(Lan("Bad", "999.1.1.1")));

            string created = Veltanex.CreateProfile(Lan("Lab", "192.0.2.7"));
            Assert.StartsWith("Successful i", created);
            string id = created.Substring("Successful ".Length);
            Dictionary<string, string> param = Veltanex.GetProfileParams(id);
            Assert.Equal("192.0.2.7", param["addresses.lan.addr"]);
            Assert.Equal("192.0.2.53", param["dnssrv.0.parent.1"]);

            Assert.Equal("Successful", Veltanex.EditProfile(id, Lan("Lab 2", "192.0.2.8")));
            Assert.Equal("192.0.2.8", Veltanex.GetProfileParams(id)["addresses.lan.addr"]);
            Assert.Contains("Lab 2", f.Ask("state_networks"));

            Assert.Equal("Successful", Veltanex.DeleteProfile(id));
            Assert.DoesNotContain("Lab 2", f.Ask("state_networks"));
            Assert.Null(Veltanex.GetProfileParams(id));
            Assert.Equal("Unknown profile " + id, Veltanex.DeleteProfile(id));
        }

        [Fact]
        public void ScansAndPairing() {
            Login();
            var wlans = Veltanex.ScanWLANs();
            Assert.False(wlans.Failed);
            Assert.Contains(wlans.Object, w => w.SSID == "cafe" && w.Signal == 75);
            var bts = Veltanex.ScanBluetooth();
            Assert.Contains(bts.Object, b => b.GetName() == "phone");
            Assert.Equal("Successful", Veltanex.PairBluetooth("b2"));
            Assert.Equal("Failed", Veltanex.PairBluetooth("b99"));
            Assert.Equal("NeedID", f.Ask("pair_bt"));
        }

        [Fact]
        public void SmartcardRekeyAndPins() {
            Login();
            Assert.Equal("NeedPIN", f.Ask("rekey"));
            Assert.Equal("Failed Wrong PIN", Veltanex.RekeySmartcard("0000"));
            Assert.Equal("Successful", Veltanex.RekeySmartcard("1234"));
            Assert.Equal("Failed Wrong PIN", Veltanex.ChangeSmartcardPin("9999", "5678"));
            Assert.Equal("Successful", Veltanex.ChangeSmartcardPin("1234", "5678"));
            Assert.Equal("Failed Wrong PUK", Veltanex.UnlockSmartcardPin("1", "1234"));
            Assert.Equal("Successful", Veltanex.UnlockSmartcardPin("12345678", "1234"));
            Assert.Equal("NeedNewPIN", f.Ask("change_pin&oldpin=1"));
        }

        [Fact]
        public void AcknowledgementsRemoveMessagesAndJobs() {
            Login();
            Assert.Equal("Successful", Veltanex.RekeySmartcard("1234"));
            CardState state = null;
            Assert.True(Harness.WaitUntil(() => (state = Veltanex.GetCurrentCardState()).Jobs.Any(j => j.State == Veltanex.JobState.Success)));
            string job = state.Jobs.First().ID;
            Assert.True(Veltanex.AckJob(job));
            if (state.Infos.Any()) Assert.True(Veltanex.AckNotification(state.Infos.First().ID));
            state = Veltanex.GetCurrentCardState("full_state_object&isinitial=true");
            Assert.DoesNotContain(state.Jobs, j => j.ID == job);
            Assert.Empty(state.Infos);
            Assert.Equal("NeedID", f.Ask("ack_job"));
        }

        [Fact]
        public void OldCardVersionDisablesProfileOpsAndScans() {
            f.StartCard("--version 1.0");
            try {
                Assert.True(Harness.WaitUntil(() => Veltanex.Login("user1", "secret").StartsWith("Logged in")));
                Assert.Equal("Failed NotSupported", Veltanex.CreateProfile(Lan("x", "192.0.2.9")));
                Assert.Equal("WiFi scanning not supported", Veltanex.ScanWLANs().Error);
                Assert.Equal("Failed NotSupported", Veltanex.RekeySmartcard("1234"));
                Assert.Equal("", f.Ask("log"));
            } finally {
                f.StartCard();
            }
        }

        [Fact]
        public void StopAtAnyMomentEndsOnlyTheLogonScreenGui() {
            // the logon-screen copy (a GUI of the service's account, here root), a desktop user's
            // GUI and another program that has the GUI's file open
            var gui = Harness.Start("veltanex-gui.exe", "/test", f.Env());
            var userGui = Harness.Start("veltanex-gui.exe", "/test", f.Env(), asUser: true);
            var tail = Process.Start("tail", "-f \"" + Path.Combine(Harness.Bin, "veltanex-gui.exe") + "\"");
            try {
                Harness.Stop(f.Service);
                Assert.Equal(0, f.Service.ExitCode);
                Assert.True(gui.WaitForExit(10000));
                Assert.Contains("Stopped service", Veltanex.GetServiceEventLog(500));
                Assert.Equal("Service Not Responding", Veltanex.ServiceVersion());

                // a stop signal while the service is still starting
                f.Service = Harness.Start("veltanex-service.exe", "", f.Env());
                Harness.WaitStarted(f.Service, "The service", () => f.Ask("ping") == "Pong");
                Harness.Signal(f.Service, "TERM");
                Assert.True(f.Service.WaitForExit(10000));
                Assert.Equal(0, f.Service.ExitCode);
                Assert.False(userGui.HasExited);
                Assert.False(tail.HasExited);
            } finally {
                foreach (Process p in new[] { gui, userGui, tail }) {
                    if (!p.HasExited) p.Kill();
                }
                f.StartService();
            }
            Assert.Equal("Pong", f.Ask("ping"));
        }
    }
}
