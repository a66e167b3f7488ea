// Stand-in for Topshelf, the Windows service host library, which no package registry here
// serves. It holds only what 004_veltanexservice/src/Program.cs calls. Instead of installing or
// running a Windows service it runs the configured service in the foreground: construct it,
// WhenStarted, wait for SIGINT or SIGTERM, WhenStopped. Install-time settings (account, start
// mode, recovery, names other than the service name) have no effect here, and no session-change
// events occur.
using System;
using System.Linq;
using Mono.Unix;
using Mono.Unix.Native;
using Topshelf.Logging;

namespace Topshelf {
    public enum SessionChangeReasonCode {
        ConsoleConnect = 1,
        ConsoleDisconnect = 2,
        RemoteConnect = 3,
        RemoteDisconnect = 4,
        SessionLogon = 5,
        SessionLogoff = 6,
        SessionLock = 7,
        SessionUnlock = 8,
        SessionRemoteControl = 9
    }

    public class SessionChangedArguments {
        public SessionChangeReasonCode ReasonCode { get; private set; }
        public int SessionId { get; private set; }
    }

    public static class HostFactory {
        public static void Run(Action<HostConfigurator> configure) {
            var host = new HostConfigurator();
            configure(host);
            try {
                host.Runner(host.ServiceName);
            } catch (Exception e) {
                HostLogger.Error("The service failed", e);
            }
        }
    }

    public class HostConfigurator {
        internal Action<string> Runner = name => { throw new InvalidOperationException("No service configured"); };
        internal string ServiceName = "";

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class {
            var service = new ServiceConfigurator<T>();
            configure(service);
            Runner = service.Run;
        }

        // Install-time settings of a Windows service: nothing here installs one.
        public void RunAsLocalSystem() { }
        public void StartAutomatically() { }
        public void EnableSessionChanged() { }
        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) { configure(new ServiceRecoveryConfigurator()); }
        public void SetDescription(string description) { }
        public void SetDisplayName(string displayName) { }
        public void SetServiceName(string serviceName) { ServiceName = serviceName; }
        public void UseLog4Net() { HostLogger.UseLog4Net(); }
    }

    public class ServiceRecoveryConfigurator {
        public void RestartService(int delayInMinutes) { }
    }

    public class ServiceConfigurator<T> where T : class {
        private Func<string, T> factory;
        private Action<T> started = s => { };
        private Action<T> stopped = s => { };

        public void ConstructUsing(Func<string, T> factory) { this.factory = factory; }
        public void WhenStarted(Action<T> action) { started = action; }
        public void WhenStopped(Action<T> action) { stopped = action; }
        // No session-change events occur here, so the handler is never called.
        public void WhenSessionChanged(Action<T, SessionChangedArguments> action) { }

        internal void Run(string name) {
            T service = factory(name);
            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            started(service);
            HostLogger.Info("Service " + name + " running, stop with Ctrl+C or SIGTERM");
            // A signal that came while the service started is counted (IsSet) but never wakes
            // WaitAny, so the signals' own state is what ends the wait.
            while (!signals.Any(s => s.IsSet)) {
                UnixSignal.WaitAny(signals, 1000);
            }
            HostLogger.Info("Stopping service " + name);
            stopped(service);
        }
    }
}

namespace Topshelf.Logging {
    /// <summary>
    /// The host's own messages: to log4net once UseLog4Net was called, else to standard error.
    /// </summary>
    public static class HostLogger {
        private static log4net.ILog log;

        public static void UseLog4Net() { log = log4net.LogManager.GetLogger("Topshelf"); }

        public static void Info(string message) {
            if (log != null) log.Info(message);
            else Console.Error.WriteLine(message);
        }

        public static void Error(string message, Exception e) {
            if (log != null) log.Error(message, e);
            else Console.Error.WriteLine(message + ": " + e);
        }
    }
}
