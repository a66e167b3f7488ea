/*
 * Locates the network interface of an attached card and wraps it with an IP address, a version and
 * WMI adapter data. FindActiveVeltanex reads the USB entries under the registry key Enum\USB. For
 * entries whose VID/PID matches a known version, it turns their friendly names into description
 * patterns. It then picks the first Up interface that matches and has an IPv4 address, and derives
 * the card's IP from that interface's subnet. FindVeltanexByIP instead picks an Up interface on
 * the same subnet as a given address, and GetPseudoAdapter builds one with no interface at all;
 * every adapter is built by the private constructor, which queries WMI for the serial and
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Management;
using Microsoft.Win32;


namespace veltanex {
    /// <summary>
    /// Only the auto-properties are serialized; Adapter, Properties and config are marked
    /// NonSerialized and come back null after deserialization.
    /// </summary>
    [Serializable]
    public class CardAdapter {
        public string IPAddr {
            get;
            private set;
        }
        public string HWName {
            get;
            private set;
        }
        public string Serial {
            get;
            private set;
        }
        public bool IsPseudo {
            get;
            private set;
        }
        public bool IsPermPseudo {
            get;
            private set;
        }
        public VeltanexVersion VeltanexVersion {
            get;
            private set;
        }
        [NonSerialized]
        public NetworkInterface Adapter;
        [NonSerialized]
        public Dictionary<string, object> Properties;
        [NonSerialized]
        private VeltanexConfig config;

        public string HiddenPassword                { get; set; }

        /// <summary>
        /// Properties must exist and HWName must be set before QueryProperties runs, since it
        /// searches WMI by HWName and fills Properties; Serial keeps the default below if no WMI
        /// adapter matches.
        /// </summary>
        private CardAdapter(NetworkInterface ad, string ip, string hw, VeltanexVersion veltanexVersion = VeltanexVersion.UNKNOWN) {
            Adapter = ad;
            IPAddr = ip;
            HWName = hw;
            Serial = "100108999999";
            IsPseudo = false;
            IsPermPseudo = false;
            Properties = new Dictionary<string, object>();
            config = VeltanexConfig.GetConfig();
            this.VeltanexVersion = veltanexVersion;
            QueryProperties();
        }

        /// <summary>
        /// Returns null when no Up interface matches a pattern or no matching one has an IPv4
        /// address.
        /// </summary>
        public static CardAdapter FindActiveVeltanex() {
            var cardNamePatterns = new Dictionary<Regex, VeltanexVersion>();

            Logging.Debug("Checking PID and VID");
            VeltanexVersion version = VeltanexVersion.UNKNOWN;

            RegistryKey localMachine = Registry.LocalMachine;
            RegistryKey usb = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");

            foreach (string subkey in usb.GetSubKeyNames()) {
                version = DetectVersion(subkey);
                // DetectVersion returns NONE for non-matching subkeys, and only versions above
                // zero are treated as card entries. Each instance subkey below a matching device
                // adds its own pattern, all mapped to that device's version.
                if (version > 0) {
                    Logging.Debug("Found veltanex vid and pid");
                    var usbdev = usb.OpenSubKey(subkey);

                    foreach (string namekey in usbdev.GetSubKeyNames()) {
                        var name = usbdev.OpenSubKey(namekey);
                        var friendlyName = (string)name.GetValue("FriendlyName");
                        name.Close();
                        Logging.Debug("FriendlyName: '" + friendlyName + "'");
                        if (!string.IsNullOrEmpty(friendlyName)) {
                            Logging.Debug("Adding FriendlyName: " + friendlyName);
                            // The friendly name is escaped, so it matches as literal text. The
                            // leading ^ makes this a prefix match on the interface description.
                            // Regex keys compare by reference, so the same name added twice does
                            // not throw.
                            cardNamePatterns.Add(new Regex("^" + Regex.Escape(friendlyName), RegexOptions.IgnoreCase), version);
                        } else {
                            Logging.Debug("Adding default friendly names");
                            // The default names are added unescaped because they are already
                            // patterns; the third one ends in (.*)$.
                            foreach (string defaultName in DefaultFriendlyNames) {
                                cardNamePatterns.Add(new Regex("^" + defaultName, RegexOptions.IgnoreCase), version);
                            }
                        }
                    }
                    usbdev.Close();
                }
            }
            usb.Close();

            // Only the dictionary's keys are used here; its version values are not read, and
            // DetectVersion(iface) below looks the version up again.
            NetworkInterface[] interfaces = FindAdapters(cardNamePatterns.Keys.ToList());
            if (interfaces == null || !interfaces.Any()) {
                return null;
            } else if (interfaces.Length > 1) {
                Logging.Debug("Found multiple active veltanexs " + string.Join(", ", interfaces.Select(a => a.Name)));
            }

            foreach (NetworkInterface iface in interfaces) {
                // Only IPv4 unicast addresses count; an interface that has none is skipped rather
                // than ending the search.
                var addrs = iface.GetIPProperties().UnicastAddresses.Where(a => a != null && a.Address.AddressFamily == AddressFamily.InterNetwork).ToArray();
                if (!addrs.Any()) {
                    Logging.Debug("Adapter has no addresses");
                    continue;
                }
                UnicastIPAddressInformation adapterAddr = addrs.First();

                byte[] subnet = adapterAddr.Address.GetAddressBytes().Zip(adapterAddr.IPv4Mask.GetAddressBytes(), (a, b) => ((byte)(a & b))).ToArray();
                Logging.Debug("veltanex Subnet: " + string.Join(".", subnet.Select(b => b.ToString())));
                // The card is taken to be the first host of that network, so the example becomes
                // 192.168.42.1.
                subnet[3]++;

                var found = new CardAdapter(iface, string.Join(".", subnet.Select(b => b.ToString())), iface.Description, DetectVersion(iface));
                Logging.Debug(string.Format("Using adapter \"{0}\" ({1}) with constructed IP {2}", found.HWName, found.VeltanexVersion, found.IPAddr));
                return found;
            }
            return null;
        }

        /// <summary>
        /// IPAddress.Parse throws FormatException for text that is not an IP address, so a DNS name
        /// cannot be passed here.
        /// </summary>
        public static CardAdapter FindVeltanexByIP(string IP) {
            IPAddress parsedIP = IPAddress.Parse(IP);

            NetworkInterface[] interfaces = FindAdapters(parsedIP);
            if (interfaces == null || !interfaces.Any()) {
                return null;
            } else if (interfaces.Length > 1) {
                Logging.Debug("Found multiple veltanexs fitting IP " + IP + ", using first one: " + string.Join(", ", interfaces.Select(a => a.Description)));
            }
            NetworkInterface ad = interfaces.First();
            return new CardAdapter(ad, IP, ad.Description, DetectVersion(ad));
        }

        /// <summary>
        /// Makes an adapter with no NetworkInterface and version UNKNOWN; the constructor still
        /// runs a WMI query for the name "Hardcoded IP", which leaves Serial at its default unless
        /// an adapter of that name exists.
        /// </summary>
        public static CardAdapter GetPseudoAdapter(string IP) {
            return new CardAdapter(null, IP, "Hardcoded IP", VeltanexVersion.UNKNOWN) {
                IsPseudo = true
            };
        }

        /// <summary>
        /// The flag can only be set, never cleared, on an instance.
        /// </summary>
        public void SetAsPermanentPseudo() {
            IsPermPseudo = true;
        }

        /// <summary>
        /// Patterns (after a leading ^) for the interfaces a card entry without a FriendlyName
        /// stands for.
        /// </summary>
        private static readonly string[] DefaultFriendlyNames = { "Remote NDIS Compatible Device", "Remote NDIS based Internet Sharing Device", "Windows Mobile-based Internet Sharing Device(.*)$" };

        /// <summary>
        /// Each pattern matches the start of a USB registry subkey name; the unescaped dot accepts
        /// any single separator character between the VID and PID parts.
        /// </summary>
        private static Regex Gk1RegistryName = new Regex(@"^VID_215d.PID_0002", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static Regex Gk2RegistryName = new Regex(@"^VID_215d.PID_0003", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static Regex Gk3RegistryName = new Regex(@"^VID_215d.PID_0004", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Maps a USB registry subkey name to a version, testing the patterns in order; names
        /// matching none give NONE, and UNKNOWN is only returned if matching throws.
        /// </summary>
        private static VeltanexVersion DetectVersion(string subkey)
        {
             var version = VeltanexVersion.UNKNOWN;
            try
            {


                if (Gk1RegistryName.Match(subkey).Success)
                {
                    version = VeltanexVersion.GK1;
                }
                else if (Gk2RegistryName.Match(subkey).Success)
                {
                    version = VeltanexVersion.GK2;
                }
                else if (Gk3RegistryName.Match(subkey).Success)
                {
                    version = VeltanexVersion.GK3;
                }
                else
                {
                    version = VeltanexVersion.NONE;
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Error detecting gk version", ex);

            }
            Logging.Debug("DetectVersion GK Version: " + version);
            return version;
        }

        /// <summary>
        /// Returns the version of the first card entry whose friendly-name pattern matches the
        /// interface description. Otherwise it returns NONE, or UNKNOWN when there are no USB
        /// entries.
        /// </summary>
        private static VeltanexVersion DetectVersion(NetworkInterface networkInterface)
        {
            var version = VeltanexVersion.UNKNOWN;


            RegistryKey localMachine = Registry.LocalMachine;
            RegistryKey usb = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");

            foreach (string subkey in usb.GetSubKeyNames())
            {
                version = DetectVersion(subkey);
                if (version > 0)
                {
                    Logging.Debug("Found veltanex vid and pid");
                    var usbdev = usb.OpenSubKey(subkey);

                    foreach (string namekey in usbdev.GetSubKeyNames())
                    {
                        var name = usbdev.OpenSubKey(namekey);
                        var friendlyName = (string)name.GetValue("FriendlyName");
                        name.Close();
                        Logging.Debug("FriendlyName: '" + friendlyName + "'");
                        // An empty friendly name falls back to the three default names that
                        // FindActiveVeltanex uses.
                        Regex adapterName = string.IsNullOrEmpty(friendlyName) ? new Regex("^(" + string.Join("|", DefaultFriendlyNames) + ")", RegexOptions.IgnoreCase) : new Regex("^" + Regex.Escape(friendlyName), RegexOptions.IgnoreCase);
                        if (adapterName.Match(networkInterface.Description).Success)
                        {
                            // Both keys are closed before the early return so no registry handle
                            // stays open.
                            usbdev.Close();
                            usb.Close();
                            return version;
                        }
                    }
                    usbdev.Close();

                }


            }
            usb.Close();

            // version holds the result for the last USB subkey only; if that was a card entry, no
            // match was found and NONE is returned, otherwise that subkey's NONE or UNKNOWN passes
            // through.
            return version > 0 ? VeltanexVersion.NONE : version;
        }


        /// <summary>
        /// Tests every Up interface against every pattern; results are ordered by pattern first,
        /// then by the system's interface order, which decides the adapter FindActiveVeltanex
        /// picks.
        /// </summary>
        private static NetworkInterface[] FindAdapters(List<Regex> names) {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            var found = new List<NetworkInterface>();
            if (interfaces == null || !interfaces.Any()) {
                return null;
            }

            foreach (Regex rx in names) {
                foreach (NetworkInterface iface in interfaces) {
                    if (iface.OperationalStatus != OperationalStatus.Up) {
                        continue;
                    }

                    if (rx.Match(iface.Description).Success) {
                        found.Add(iface);
                    }
                }
            }

            // All candidates come from one GetAllNetworkInterfaces array, so an interface matched
            // by several patterns is the same object and Distinct keeps it once.
            return found.Distinct().ToArray();
        }
        /// <summary>
        /// Returns Up, non-loopback interfaces with an IPv4 address in the same subnet as IP under
        /// that address's mask; null only when the system reports no interfaces at all.
        /// </summary>
        private static NetworkInterface[] FindAdapters(IPAddress IP) {
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            if (interfaces == null || !interfaces.Any()) {
                return null;
            }
            return interfaces.Where(iface => {
                if (iface.OperationalStatus != OperationalStatus.Up)
                    return false;
                if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    return false;
                Logging.Debug("FindAdapters: " + iface.Description);
                foreach (var addr in iface.GetIPProperties().UnicastAddresses) {
                    if (addr.Address.AddressFamily == AddressFamily.InterNetwork) {
                        Logging.Debug("IP: " + addr.Address);
                        var ipB = IP.GetAddressBytes();
                        var addrB = addr.Address.GetAddressBytes();
                        var maskB = addr.IPv4Mask.GetAddressBytes();

                        Func<byte, byte, byte> sub = new Func<byte, byte, byte>((a, b) => ((byte)(a & b)));

                        if (ipB.Zip(maskB, sub).SequenceEqual(addrB.Zip(maskB, sub))) {
                            return true;
                        }
                    }
                }
                return false;
            }).ToArray();
        }


        /// <summary>
        /// Fills Properties from the first Win32_NetworkAdapter whose Name equals HWName and takes
        /// the serial from its PNPDeviceID; with no match both stay as the constructor left them.
        /// </summary>
        private void QueryProperties() {
            try {
                // Backslashes and double quotes are escaped so HWName can sit inside the
                // double-quoted WQL string literal.
                string escapedName = HWName.Replace("\\", "\\\\").Replace("\"", "\\\"");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_NetworkAdapter where Name=\"" + escapedName + "\"");

                foreach (ManagementObject queryObj in searcher.Get()) {
                    foreach (PropertyData pd in queryObj.Properties) {
                        Properties[pd.Name] = pd.Value;
                    }
                    // Takes the digits after the last backslash of the device ID, e.g. an ID
                    // ending in \12345 gives 12345; an ID not ending in digits yields an empty
                    // string.
                    Serial = Regex.Match((string)queryObj["PNPDeviceID"], @"\\(?<serial>\d+)$").Groups["serial"].Value;
                    break;
                }
            } catch (Exception e) {
                Logging.Error("Error getting serial for adapter " + HWName, e);
                // Any failure, including a query error or a null PNPDeviceID, replaces the serial
                // with the marker "<Error>".
                Serial = "<Error>";
            }
        }
    }
}
