/*
 * Keeps one shared set of typed settings read through ConfigurationManager from a config file
 * beside the executable. ReloadConfig chooses the file name and points APP_CONFIG_FILE at it. It
 * then clears the framework's cached configuration by reflection and only afterwards builds a new
 * instance, so that instance's field initializers run against the chosen file. GetConfig creates
 * that instance on first use, while GetDirectConfig builds a separate instance for an explicit
 * file path. Missing, empty or malformed files are logged and leave every setting at its default.
 */
using System;
using System.Linq;
using System.Configuration;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Net;
using log4net;


namespace veltanex {

    public class VeltanexConfig : DumpableObject {

        /// <summary>
        /// Holds the instance GetConfig returns; ReloadConfig replaces it with a new object each
        /// time it runs.
        /// </summary>
        private static VeltanexConfig _singleton = null;

        /// <summary>
        /// These two defaults depend on Veltanex.IsVroni(""), evaluated when each instance is
        /// built.
        /// </summary>
        public ConfigProperty<string> VeltanexIP              = new ConfigProperty<string>("VeltanexIp",                Veltanex.IsVroni("")? "my.vroni" : string.Empty);
        public ConfigProperty<string> BridgingIP              = new ConfigProperty<string>("BridgingIp",                Veltanex.IsVroni("")? "100.64.97.1" : string.Empty);
        public ConfigProperty<string> ListenOn                = new ConfigProperty<string>("ListenOn",                  "127.0.0.1:33333", (s) => IPAddress.Parse(Regex.Match(s, "^(?<address>.*):([0-9]{1,5})$").Groups["address"].Value) != null);
        public ConfigProperty<string> Loginname               = new ConfigProperty<string>("Loginname",                 string.Empty);
        public ConfigProperty<string> Password                = new ConfigProperty<string>("Password",                  string.Empty);
        public ConfigProperty<string> GuiTheme                = new ConfigProperty<string>("GuiTheme",                  "elvolia");
        public ConfigProperty<string> GuiOnVpnStart           = new ConfigProperty<string>("GuiOnVpnStart",             "");
        public ConfigProperty<string> GuiOnVpnStop            = new ConfigProperty<string>("GuiOnVpnStop",              "");
        public ConfigProperty<int>    ScriptTimeout            = new ConfigProperty<int>("ScriptTimeout",    0);
        public ConfigProperty<int>    PollingInterval         = new ConfigProperty<int>("PollingInterval",     2000);
        public ConfigProperty<int>    ServiceMaxRequests       = new ConfigProperty<int>("ServiceMaxRequests",           100);
        /// <summary>
        /// The check rejects only the empty string.
        /// </summary>
        public ConfigProperty<string> MachineKeyName          = new ConfigProperty<string>("MachineKeyName",            "ElvoliaDranoTraentV2_03", (s) => s != "");
        public ConfigProperty<int>      VeltanexTimeout         = new ConfigProperty<int>("VeltanexTimeout",     60000);
        public ConfigProperty<bool>   GuiStartHidden          = new ConfigProperty<bool>("GuiStartHidden",              false);
        public ConfigProperty<bool>   GuiAllowExit            = new ConfigProperty<bool>("GuiAllowExit",                true);
        public ConfigProperty<bool>   GuiAskForLogin          = new ConfigProperty<bool>("GuiAskForLogin",              true);
        public ConfigProperty<bool>   GuiAskForWispr          = new ConfigProperty<bool>("GuiAskForWispr",              true);
        public ConfigProperty<bool>   GuiLogging              = new ConfigProperty<bool>("GuiLogging",                  false);
        /// <summary>
        /// The check looks the name up in log4net's level map for the default repository, so it
        /// must be a level name known there, such as INFO.
        /// </summary>
        public ConfigProperty<string> GuiLoggingLevel         = new ConfigProperty<string>("GuiLoggingLevel",           "INFO", (s) => LogManager.GetRepository().LevelMap[s] != null);
        public ConfigProperty<string> GuiLanguage             = new ConfigProperty<string>("GuiLanguage",               "");
        public ConfigProperty<bool>   AllowMultipleActiveSessions = new ConfigProperty<bool>("AllowMultipleActiveSessions", false);
        public ConfigProperty<bool>   StopConnectionsOnLogout = new ConfigProperty<bool>("StopConnectionsOnLogout",   true);
        public ConfigProperty<bool>   EnforceRekeying         = new ConfigProperty<bool>("EnforceRekeying",             true);
        public ConfigProperty<int>   GuiVpnTimeout           = new ConfigProperty<int>("GuiVpnTimeout",                0);
        public ConfigProperty<int>    GuiVpnTimeoutDialogTime = new ConfigProperty<int>("GuiVpnTimeoutDialogTime",      30);
        public ConfigProperty<bool>   GuiAllowLogout          = new ConfigProperty<bool>("GuiAllowLogout",              false);
        public ConfigProperty<string> LauncherPosition        = new ConfigProperty<string>("LauncherPosition",          "center");
        public ConfigProperty<bool>   GuiAutoHide             = new ConfigProperty<bool>("GuiAutoHide",                 false);
        public ConfigProperty<bool>   CpAutoHide              = new ConfigProperty<bool>("CpAutoHide",                  true);

        /// <summary>
        /// Private so instances come only from GetConfig, ReloadConfig and GetDirectConfig.
        /// </summary>
        private VeltanexConfig() {
        }

        /// <summary>
        /// path only has an effect on the first call; later calls return the existing instance even
        /// if a different path is given.
        /// </summary>
        public static VeltanexConfig GetConfig(string path = "") {
            if (_singleton == null) {
                ReloadConfig(path);
            }
            return _singleton;
        }

        /// <summary>
        /// Reads this instance's VeltanexIP. A reload triggered here replaces the shared instance,
        /// not this one.
        /// </summary>
        public bool VeltanexIpIsDns(string path = "") {
            if (_singleton == null) {
                ReloadConfig(path);
            }

            if (string.IsNullOrEmpty(VeltanexIP))
                return false;

            IPAddress _;
            bool retVal = !IPAddress.TryParse(VeltanexIP, out _);
            Logging.Debug("VeltanexIpIsDns: " + VeltanexIP + " => " + retVal);
            return retVal;
        }

        /// <summary>
        /// path is a directory; when empty it becomes the folder of the executing assembly, and a
        /// failure there is ignored.
        /// </summary>
        public static void ReloadConfig(string path = "") {
            if (string.IsNullOrEmpty(path)) {
                try {
                    var executable = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
                    path = Path.GetDirectoryName(executable);
                } catch { }
            }

            // The file name depends on IsVroni for the directory and on IsTestEnv, giving one of
            // four names appended to path.
            if (Veltanex.IsVroni(path) && Veltanex.IsTestEnv()) {
                path += @"\vroni-test.config";
            } else if (Veltanex.IsVroni(path)) {
                path += @"\vroni.config";
            } else if (Veltanex.IsTestEnv()) {
                path += @"\veltanex-test.config";
            } else {
                path += @"\veltanex.config";
            }
            Logging.Debug("Using Config: " + path);
            // Setting APP_CONFIG_FILE alone does not affect an already initialized
            // ConfigurationManager, which is why the reset follows immediately.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", path);
            ResetConfigMechanism(path);
            if (!File.Exists(path)) {
                Logging.Error("Configuration file not found at " + path + ", using default values for everything");
            } else {
                try {
                    // Reading AppSettings forces the file to be parsed, which is where a malformed
                    // file raises ConfigurationErrorsException.
                    if (ConfigurationManager.AppSettings.Count == 0) {
                        Logging.Error("Configuration file " + path + " contains no AppSettings, using default values for everything");
                    }
                } catch (ConfigurationErrorsException) {
                    // On a malformed file the domain is pointed at an empty path and reset again,
                    // so later reads see no settings instead of failing.
                    AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", "");
                    ResetConfigMechanism("");
                    Logging.Error("Configuration file " + path + " invalid, using default values for everything");
                }
            }
            
            // Created even when the file is missing or invalid, so GetConfig does not return null
            // after a completed reload.
            _singleton = new VeltanexConfig();
        }

        /// <summary>
        /// c is the full file path, not a directory, so no file name is appended; the shared
        /// instance is left as is, but APP_CONFIG_FILE and the ConfigurationManager cache now point
        /// at c for every later read.
        /// </summary>
        public static VeltanexConfig GetDirectConfig(string c) {
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", c);
            ResetConfigMechanism(c);

            return new VeltanexConfig();
        }

        /// <summary>
        /// Clears private static state of ConfigurationManager and ClientConfigPaths through
        /// reflection so the next access reloads APP_CONFIG_FILE (on Mono, path).
        /// </summary>
        static void ResetConfigMechanism(string path) {
            if (Type.GetType("Mono.Runtime") != null) {
                // Mono ignores APP_CONFIG_FILE and has none of the fields below: it reads path from
                // the AppDomainSetup's ConfigurationFile and caches the parsed file in configSystem.cfg.
                var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
                setup.ConfigurationFile = path;
                object configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                configSystem.GetType().GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(configSystem, null);
                return;
            }
            // Resetting the init state to 0 and clearing the stored error and config system make
            // ConfigurationManager initialize again on its next access, reading APP_CONFIG_FILE
            // anew.
            typeof(System.Configuration.ConfigurationManager)
                .GetField("s_initState", System.Reflection.BindingFlags.NonPublic |
                                         System.Reflection.BindingFlags.Static)
                .SetValue(null, 0);

            typeof(System.Configuration.ConfigurationManager)
                .GetField("s_initError", System.Reflection.BindingFlags.NonPublic |
                                         System.Reflection.BindingFlags.Static)
                .SetValue(null, null);

            typeof(System.Configuration.ConfigurationManager)
                .GetField("s_configSystem", System.Reflection.BindingFlags.NonPublic |
                                            System.Reflection.BindingFlags.Static)
                .SetValue(null, null);

            // ClientConfigPaths caches the resolved config file paths in s_current; clearing it
            // makes them be computed again from the new APP_CONFIG_FILE. First throws if the type
            // is not present.
            typeof(System.Configuration.ConfigurationManager).Assembly.GetTypes()
                .Where(x => x.FullName == "System.Configuration.ClientConfigPaths")
                .First()
                .GetField("s_current", System.Reflection.BindingFlags.NonPublic |
                                       System.Reflection.BindingFlags.Static)
                .SetValue(null, null);
        }
    }
}
