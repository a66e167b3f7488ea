/*
 * Builds a version string from the executing assembly's numeric version, a space, then the
 * informational version of the assembly holding VeltanexService.
 */
using System;
using System.Reflection;

namespace veltanex_service {
    static class Version {
        public static string AsString() {
            var asmver = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // If that assembly has no informational version attribute, the array is empty and
            // index 0 throws.
            var displayVersion = ((AssemblyInformationalVersionAttribute[])Assembly.GetAssembly(typeof(VeltanexService)).GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false))[0].InformationalVersion;
            return String.Format("{0} {1}", asmver, displayVersion);
        }
    }
}
