using System;
using System.Reflection;

namespace daltavel
{
	internal static class Version
	{
		/// <summary>
		/// Returns Version of executing Assembly.
		/// </summary>
		public static string AsShortString()
		{
			return Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}

		/// <summary>
		/// Returns Version of executing Assembly followed by its informational version.
		/// </summary>
		public static string AsString()
		{
			string coreAsmVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

			// Throws if the program assembly has no informational version attribute.
			string informationalVersion = ((AssemblyInformationalVersionAttribute)
			Assembly.GetAssembly(typeof(daltavel.Program))
					.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)[0])
					.InformationalVersion;

			return String.Format("{0} {1}", coreAsmVersion, informationalVersion);
		}
	}
}
