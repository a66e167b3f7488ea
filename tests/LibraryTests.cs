using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using veltanex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace veltanex.tests {
    public class LibraryTests {
        public const string FullState = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<STATE VERSION=""1.6"">
<SYSTEM><VERSIONLONG>veltanex 3.2.1-p4 build 777</VERSIONLONG><PRODUCT>veltanex</PRODUCT>
<VERSION>3.2.1</VERSION><PATCHLEVEL>4</PATCHLEVEL><BUILD>777</BUILD><UPTIME>3600</UPTIME>
<LOAD>0.10 0.20 0.30</LOAD><LOAD1>0.10</LOAD1><LOAD5>0.20</LOAD5><LOAD15>0.30</LOAD15>
<CPU>3</CPU><MEM>41</MEM><USER>user1</USER><HOSTNAME>veltanex-test</HOSTNAME>
<TIME>1797250478</TIME><BUSY>FALSE</BUSY><REKEY>TRUE</REKEY><LOCKDOWN>FALSE</LOCKDOWN>
<AUTH_PIN>FALSE</AUTH_PIN></SYSTEM>
<CONFIG>
<INTERNET ID=""i1""><NAME>Office LAN</NAME><DESC>lan profile</DESC><TYPE>lan</TYPE></INTERNET>
<INTERNET ID=""i2""><NAME>Hotel WiFi</NAME><DESC>wifi profile</DESC><TYPE>wifi</TYPE><PARAM key=""interfaces.3.mtu"">1500</PARAM></INTERNET>
<VPN ID=""v1""><NAME>Corp VPN</NAME><DESC>vpn profile</DESC><TYPE>ipsec</TYPE></VPN>
</CONFIG>
<INFO><MSG ID=""7"">Firmware update available</MSG>
<JOB ID=""12""><ACTION>update</ACTION><ACTION_BABEL>Updating</ACTION_BABEL><TIME>1797250478</TIME><STATE>running</STATE></JOB></INFO>
<ERROR><INTERNET ID=""x"">No carrier</INTERNET><VPN></VPN></ERROR>
<CONNECTION>
<INTERNET REF=""i2""><STATUS>connected</STATUS><AUTOCONNECT>FALSE</AUTOCONNECT><LINK>1</LINK><SIGNAL>80</SIGNAL><WISPR>authenticated</WISPR><DNS>10.0.0.1</DNS><DNS>10.0.0.2</DNS></INTERNET>
<VPN REF=""v1""><STATUS>connected</STATUS></VPN>
</CONNECTION>
<SCAN><WIFI ID=""w1""><SSID>cafe</SSID><SIGNAL>75%</SIGNAL></WIFI><BLUETOOTH ID=""b1""><NAME>phone</NAME><PAIRED>0</PAIRED></BLUETOOTH></SCAN>
</STATE>";

        public static CardState Parse(string xml) {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            var state = new CardState("");
            state.FromXml(doc);
            return state;
        }

        static string ConfigPath() {
            return Path.Combine(Veltanex.InstallPath(), "veltanex-test.config");
        }

        [Fact]
        public void TestConfigIsReadAndMalformedFallsBackToDefaults() {
            Environment.SetEnvironmentVariable("TEST", "true");
            string original = File.Exists(ConfigPath()) ? File.ReadAllText(ConfigPath()) : null;
            try {
                File.WriteAllText(ConfigPath(), @"<?xml version=""1.0""?><configuration><appSettings>
<add key=""PollingInterval"" value=""1234""/><add key=""GuiTheme"" value=""dark""/><add key=""GuiLoggingLevel"" value=""NOSUCHLEVEL""/>
<add key=""Rate"" value=""1.5""/>
</appSettings></configuration>");
                VeltanexConfig.ReloadConfig();
                VeltanexConfig cfg = VeltanexConfig.GetConfig();
                Assert.Equal(1234, (int)cfg.PollingInterval);
                Assert.True(cfg.PollingInterval.WasSetExplicitly());
                Assert.Equal("dark", (string)cfg.GuiTheme);
                Assert.Equal("INFO", (string)cfg.GuiLoggingLevel);
                // an absent key keeps a null default; numbers read the same on every culture
                Assert.Null((string)new ConfigProperty<string>("NoSuchKey", null));
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                try {
                    Assert.Equal(1.5m, (decimal)new ConfigProperty<decimal>("Rate", 0m));
                } finally {
                    Thread.CurrentThread.CurrentCulture = culture;
                }

                File.WriteAllText(ConfigPath(), "<configuration><appSettings><add key=");
                VeltanexConfig.ReloadConfig();
                cfg = VeltanexConfig.GetConfig();
                Assert.Equal(2000, (int)cfg.PollingInterval);
                Assert.False(cfg.PollingInterval.WasSetExplicitly());

                File.Delete(ConfigPath());
                VeltanexConfig.ReloadConfig();
                Assert.Equal("elvolia", (string)VeltanexConfig.GetConfig().GuiTheme);
            } finally {
                File.Delete(ConfigPath());
                if (original != null) File.WriteAllText(ConfigPath(), original);
                VeltanexConfig.ReloadConfig();
            }
        }

        [Fact]
        public void FullStateParsesAndSurvivesSerialization() {
            CardState state = Parse(FullState);
            Assert.Equal("veltanex-test", state.SystemState.Hostname);
            Assert.True(state.SystemState.Rekey);
            Assert.False(state.SystemState.Busy);
            Assert.Equal(new[] { "i1", "i2" }, state.Networks.ConvertAll(n => n.ID));
            Assert.Equal("v1", state.VPNs[0].ID);
            Assert.Equal("1500", state.Networks[1].GetParameters()["interfaces.3.mtu"]);
            Assert.Null(state.Networks[0].GetParameters());
            Assert.Equal("Firmware update available", state.Infos[0].Message);
            Assert.Equal(Veltanex.JobState.Running, state.Jobs[0].State);
            Assert.Single(state.Errors);
            Assert.Equal("10.0.0.1, 10.0.0.2", state.ActiveInternet.GetProperty("DNS"));
            Assert.Equal(75, state.WLANs[0].Signal);
            Assert.Equal("phone", state.Blueteeth[0].GetName());
            Assert.True(state.APIVersion.SupportsDualConnect());

            CardState copy = CardState.deserializeFromBase64(CardState.serializeToBase64(state));
            Assert.Equal(state.xmlSource, copy.xmlSource);
            Assert.Equal("i2", copy.ActiveInternet.Ref);
            Assert.True(copy.ActiveVpn.IsConnected());
            Assert.Equal(state.getNetworkOverview(), copy.getNetworkOverview());

            // what the service sends comes back; a type it never sends does not
            var args = Veltanex.DeserializeFromBase64<Dictionary<string, string>>(Veltanex.SerializeToBase64(new Dictionary<string, string> { { "a", "b" } }));
            Assert.Equal("b", args["a"]);
            Assert.Single(Veltanex.DeserializeFromBase64<ServiceReturned<List<CardScannedWLAN>>>(new ServiceReturned<List<CardScannedWLAN>>(state.WLANs).Serialize()).Object);
            Assert.Null(Veltanex.DeserializeFromBase64<object>(Veltanex.SerializeToBase64(new SortedSet<string> { "a" })));
        }

        [Fact]
        public void CardDetectionTakesFriendlyNamesAsText() {
            // a card entry for this machine's interface that is up, with the name Windows gives it
            NetworkInterface iface = NetworkInterface.GetAllNetworkInterfaces().First(i => i.OperationalStatus == OperationalStatus.Up &&
                i.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork));
            string ip = iface.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();
            const string usb = @"SYSTEM\CurrentControlSet\Enum\USB";
            Action<string> entry = name => {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(usb + @"\VID_215D&PID_0003\100108000001")) key.SetValue("FriendlyName", name);
            };
            try {
                entry(iface.Description);
                CardAdapter found = CardAdapter.FindActiveVeltanex();
                Assert.Equal(iface.Description, found.HWName);
                Assert.Equal(VeltanexVersion.GK2, found.VeltanexVersion);
                Assert.Equal(VeltanexVersion.GK2, CardAdapter.FindVeltanexByIP(ip).VeltanexVersion);

                // a name with a bracket is no pattern
                entry(iface.Description + " (");
                Assert.Null(CardAdapter.FindActiveVeltanex());
                Assert.NotNull(CardAdapter.FindVeltanexByIP(ip));
            } finally {
                Registry.LocalMachine.DeleteSubKeyTree(usb, false);
            }
        }

        [Fact]
        public void StateWithoutSystemThrowsButBrokenOptionalSectionIsKeptUpToTheFault() {
            Assert.ThrowsAny<Exception>(() => Parse("<STATE VERSION=\"1.6\"><CONFIG/></STATE>"));
            string broken = FullState.Replace("<MSG ID=\"7\">", "<MSG>").Replace("<INFO>", "<INFO><MSG ID=\"1\">first</MSG>");
            CardState state = Parse(broken);
            Assert.Single(state.Infos);
            Assert.Empty(state.Jobs);
            Assert.Equal("i2", state.ActiveInternet.Ref);
        }

        [Theory]
        [InlineData("1.0", false, false, false, false)]
        [InlineData("1.1", true, false, false, false)]
        [InlineData("1.3", true, true, false, false)]
        [InlineData("1.5", true, true, true, false)]
        [InlineData("1.6", true, true, true, true)]
        [InlineData("2.0", false, false, false, false)]
        [InlineData("1.2.3", false, false, false, false)]
        [InlineData("abc", false, false, false, false)]
        public void CardVersionGates(string version, bool profileOps, bool newDns, bool autoConnect, bool dual) {
            var v = new CardVersion(version);
            Assert.Equal(profileOps, v.SupportsProfileOps());
            Assert.Equal(profileOps, v.SupportsRekeying());
            Assert.Equal(newDns, v.NewDns());
            Assert.Equal(autoConnect, v.SupportsAutoConnect());
            Assert.Equal(dual, v.SupportsDualConnect());
        }

        static CardActiveConnection Connection(string inner) {
            var doc = new XmlDocument();
            doc.LoadXml("<INTERNET REF=\"i1\">" + inner + "</INTERNET>");
            return new CardActiveConnection(doc.DocumentElement);
        }

        [Fact]
        public void ActiveConnectionStatus() {
            Assert.True(Connection("<STATUS>Connected</STATUS>").IsConnected());
            Assert.True(Connection("<STATUS>OPEN_1</STATUS>").IsConnected());
            Assert.True(Connection("<STATUS>connecting</STATUS>").IsConnecting());
            Assert.True(Connection("<STATUS>disconnecting</STATUS>").IsDisconnecting());
            Assert.True(Connection("").IsDisconnected());
            Assert.False(Connection("<STATUS>disconnected</STATUS>").IsDisconnected());
            Assert.True(Connection("<AUTOCONNECT>TRUE</AUTOCONNECT>").IsAutoConnecting());
        }

        [Fact]
        public void HasLinkRules() {
            CardState lan = Parse(FullState.Replace("REF=\"i2\"", "REF=\"i1\""));
            Assert.True(Connection("<STATUS>connected</STATUS><LINK>2</LINK>").HasLink(lan));
            Assert.False(Connection("<STATUS>connected</STATUS><LINK>0</LINK>").HasLink(lan));
            Assert.False(Connection("<STATUS>connected</STATUS>").HasLink(lan));
            Assert.True(Connection("<STATUS>connecting</STATUS>").HasLink(lan));
            Assert.True(Connection("<STATUS>connected</STATUS>").HasLink(null));

            CardState usb = Parse(FullState.Replace("<TYPE>lan</TYPE>", "<TYPE>usb</TYPE>").Replace("REF=\"i2\"", "REF=\"i1\""));
            Assert.True(Connection("<STATUS>connected</STATUS>").HasLink(usb));
            Assert.False(Connection("<STATUS>connected</STATUS><LINK>x</LINK>").HasLink(usb));

            CardState unknownRef = Parse(FullState.Replace("REF=\"i2\"", "REF=\"nope\""));
            Assert.True(Connection("<STATUS>connected</STATUS>").HasLink(unknownRef));
        }

        static string Data(string name) {
            return Path.Combine(Path.GetDirectoryName(new Uri(typeof(LibraryTests).Assembly.CodeBase).LocalPath), "data", name);
        }

        [Fact]
        public void PemFilesParse() {
            RSAParameters p1, p8, bad;
            Assert.True(MachineAuth.ParsePEMFile(Data("machinekey.pem"), out p1));
            Assert.True(MachineAuth.ParsePEMFile(Data("machinekey-pkcs8.pem"), out p8));
            Assert.Equal(p1.Modulus, p8.Modulus);
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(p1);

            string junk = Path.GetTempFileName();
            File.WriteAllText(junk, "-----BEGIN RSA PRIVATE KEY-----\nAAAA\n-----END RSA PRIVATE KEY-----\n");
            Assert.False(MachineAuth.ParsePEMFile(junk, out bad));
            File.WriteAllText(junk, "hello");
            Assert.False(MachineAuth.ParsePEMFile(junk, out bad));
            File.Delete(junk);
        }

        [Fact]
        public void MachineKeyStoreAndAuthResponse() {
            string name = "veltanex-test-" + Guid.NewGuid().ToString("N");
            RSAParameters param;
            Assert.True(MachineAuth.ParsePEMFile(Data("machinekey.pem"), out param));
            Assert.Null(MachineAuth.GetKeyFromContainer(name));
            Assert.False(MachineAuth.DeleteKeyFromContainer(name));

            RSACryptoServiceProvider created = MachineAuth.CreateKeyInContainer(name);
            created.ImportParameters(param);
            created.PersistKeyInCsp = true;
            try {
                RSACryptoServiceProvider key = MachineAuth.GetKeyFromContainer(name);
                Assert.NotNull(key);
                Assert.Equal(param.Modulus, key.ExportParameters(false).Modulus);

                string response = MachineAuth.GetAuthResponse(key, "chall+enge/=", "SESSION1");
                Assert.DoesNotContain("+", response);
                var pub = new RSACryptoServiceProvider();
                pub.ImportParameters(new RSAParameters { Modulus = param.Modulus, Exponent = param.Exponent });
                byte[] signature = Convert.FromBase64String(Uri.UnescapeDataString(response));
                Assert.True(pub.VerifyData(Encoding.UTF8.GetBytes("chall+enge/=SESSION1"), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                Assert.False(pub.VerifyData(Encoding.UTF8.GetBytes("chall+enge/=SESSION2"), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            } finally {
                Assert.True(MachineAuth.DeleteKeyFromContainer(name));
            }
            Assert.Null(MachineAuth.GetKeyFromContainer(name));
        }
    }
}
