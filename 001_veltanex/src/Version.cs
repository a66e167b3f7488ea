/*
 * Builds the version text as the assembly's numeric version, a space, then its informational
 * version; that attribute must exist, or indexing [0] throws.
 */
using System;
using System.Reflection;

namespace veltanex {
    internal static class Version {
        public static string AsString() {
            var asmver = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var displayVersion = ((AssemblyInformationalVersionAttribute[])Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false))[0].InformationalVersion;
            return String.Format("{0} {1}", asmver, displayVersion);
        }
    }
}
