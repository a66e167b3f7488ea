/*
 * Holds five status flags and renders them as name=value pairs in field declaration order through
 * reflection.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Net.NetworkInformation;
using X509Chain = System.Security.Cryptography.X509Certificates.X509Chain;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace veltanex {
    public struct ServiceState {
        public bool service;
        public bool connected;
        public bool reachable;
        public bool auth;
        public bool machineAuth;

        public override string ToString() {
            // A lambda inside a struct cannot use this, so the fields are read from a local copy.
            ServiceState that = this; // See https://stackoverflow.com/q/4364954
            return string.Join(", ", this.GetType().GetFields().Select(fi => string.Format("{0}={1}", fi.Name, fi.GetValue(that))));
        }
    }
}
