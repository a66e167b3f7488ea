using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace veltanex {
    /// <summary>
    /// Wraps log4net. Until Init configures an appender every call is a no-op, so the CLI (which
    /// never calls Init) and the config loading inside Init can log safely.
    /// The int arguments are Windows event ids (0 = none), passed to the EventLogAppender through
    /// the EventID property.
    /// </summary>
    public static class Logging {
        private static readonly ILog log = LogManager.GetLogger("veltanex");

        public static string Logfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "veltanex", "gui.log");
        public static string LogonLogfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "veltanex", "logonui.log");

        /// <summary>
        /// Service: everything from INFO up goes to the Application event log under the service's name.
        /// </summary>
        public static void Init() {
            var appender = new EventLogAppender {
                ApplicationName = Veltanex.IsVroni("") ? "VroniService" : "VeltanexService",
                LogName = "Application",
                Threshold = Level.Info,
                Layout = new PatternLayout("%message%newline%exception")
            };
            Configure(appender, Level.Debug);
        }

        /// <summary>
        /// GUI: gui writes Logfile, logon writes LogonLogfile; only when GuiLogging is set, at GuiLoggingLevel.
        /// </summary>
        public static void Init(bool gui, bool logon) {
            VeltanexConfig cfg = VeltanexConfig.GetConfig("");
            if (!cfg.GuiLogging || !(gui || logon)) return;
            string file = gui ? Logfile : LogonLogfile;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var appender = new FileAppender {
                File = file,
                AppendToFile = true,
                Layout = new PatternLayout("%date [%thread] %-5level %message%newline%exception")
            };
            Configure(appender, LogManager.GetRepository().LevelMap[cfg.GuiLoggingLevel]);
        }

        private static void Configure(AppenderSkeleton appender, Level level) {
            var hierarchy = (Hierarchy)LogManager.GetRepository();
            appender.ActivateOptions();
            hierarchy.Root.RemoveAllAppenders();
            hierarchy.Root.AddAppender(appender);
            hierarchy.Root.Level = level;
            hierarchy.Configured = true;
        }

        public static void Debug(string msg) {
            log.Debug(msg);
        }

        public static void Debug(string msg, Exception e) {
            log.Debug(msg, e);
        }

        public static void Debug(string msg, int eventId) {
            WithEventId(eventId, () => log.Debug(msg));
        }

        public static void Debug(Exception e) {
            log.Debug(e.Message, e);
        }

        public static void Info(string msg) {
            log.Info(msg);
        }

        public static void Info(string msg, int eventId) {
            WithEventId(eventId, () => log.Info(msg));
        }

        public static void Error(string msg) {
            log.Error(msg);
        }

        public static void Error(string msg, Exception e) {
            log.Error(msg, e);
        }

        public static void Error(string msg, Exception e, int eventId) {
            WithEventId(eventId, () => log.Error(msg, e));
        }

        public static void Error(Exception e) {
            log.Error(e.Message, e);
        }

        private static void WithEventId(int eventId, Action write) {
            if (eventId == 0) {
                write();
                return;
            }
            ThreadContext.Properties["EventID"] = eventId;
            try {
                write();
            } finally {
                ThreadContext.Properties.Remove("EventID");
            }
        }
    }
}
