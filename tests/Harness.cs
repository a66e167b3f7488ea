using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace veltanex.tests {
    /// <summary>
    /// Starts the programs from the shared output folder the way the README does, and asks the
    /// service over HTTP.
    /// </summary>
    public static class Harness {
        public static readonly string Root = FindRoot();
        public static readonly string Bin = Path.Combine(Root, "bin");

        static string FindRoot() {
            string dir = Path.GetDirectoryName(new Uri(typeof(Harness).Assembly.CodeBase).LocalPath);
            while (!File.Exists(Path.Combine(dir, "veltanex.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// Runs the program with mono; asUser runs it as an ordinary user (nobody).
        /// </summary>
        public static Process Start(string exe, string args, IDictionary<string, string> env = null, string dir = null, bool redirectInput = false, bool asUser = false) {
            var psi = new ProcessStartInfo(asUser ? "setpriv" : "mono", (asUser ? "--reuid=65534 --regid=65534 --clear-groups mono " : "") +
                                           "--debug \"" + Path.Combine(dir ?? Bin, exe) + "\" " + args) {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = redirectInput,
                WorkingDirectory = dir ?? Bin
            };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (env != null) {
                foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            }
            if (asUser) {
                // a home of the user's own, with a copy of root's X authority file
                string home = Path.Combine(Path.GetTempPath(), "veltanex-user-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(home);
                foreach (string name in new[] { "HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "TMPDIR" }) psi.EnvironmentVariables[name] = home;
                string xauth = Environment.GetEnvironmentVariable("XAUTHORITY");
                if (xauth != null) {
                    psi.EnvironmentVariables["XAUTHORITY"] = Path.Combine(home, "Xauthority");
                    File.Copy(xauth, psi.EnvironmentVariables["XAUTHORITY"]);
                    Mono.Unix.Native.Syscall.chown(psi.EnvironmentVariables["XAUTHORITY"], 65534, 65534);
                }
                Mono.Unix.Native.Syscall.chown(home, 65534, 65534);
            }
            var p = Process.Start(psi);
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            if (!redirectInput) {
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
            }
            return p;
        }

        public static void Stop(Process p) {
            if (p == null || p.HasExited) return;
            Signal(p, "TERM");
            if (!p.WaitForExit(10000)) p.Kill();
        }

        public static void Signal(Process p, string signal) {
            Process.Start("kill", "-" + signal + " " + p.Id).WaitForExit();
        }

        public static string Get(string url, int timeout = 30000) {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Proxy = null;
            request.Timeout = timeout;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream())) {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Waits until the program answers; fails at once, with the reason, when it ended instead.
        /// </summary>
        public static void WaitStarted(Process p, string name, Func<bool> answers) {
            bool answered = WaitUntil(() => p.HasExited || answers());
            if (p.HasExited) throw new InvalidOperationException(name + " did not start: it ended with exit code " + p.ExitCode);
            if (!answered) throw new TimeoutException(name + " did not start: it does not answer");
        }

        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 20000) {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs) {
                try {
                    if (condition()) return true;
                } catch (WebException) { }
                Thread.Sleep(200);
            }
            return false;
        }
    }

    /// <summary>
    /// The card stand-in on 127.0.0.2:80 and the service on 127.0.0.1:33333, both from bin/,
    /// with the test config and an event log of their own.
    /// </summary>
    public class ServiceFixture : IDisposable {
        public readonly string EventLogDir = Path.Combine(Path.GetTempPath(), "veltanex-eventlog-" + Guid.NewGuid().ToString("N"));
        public Process Card, Service;
        readonly string cardArgs;

        public ServiceFixture() : this("--machine-key \"" + Path.Combine(Harness.Root, "tests", "data", "machinekey.pem") + "\"") {
        }

        protected ServiceFixture(string cardArgs) {
            this.cardArgs = cardArgs;
            Environment.SetEnvironmentVariable("TEST", "true");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogDir);
            StartCard();
            StartService();
        }

        /// <summary>
        /// Starts the card stand-in anew, with other arguments or else the fixture's own.
        /// </summary>
        public void StartCard(string args = null) {
            Harness.Stop(Card);
            Card = Harness.Start("veltanex-card.exe", args ?? cardArgs);
            Harness.WaitStarted(Card, "The card stand-in", () => Harness.Get("http://127.0.0.2/index.cst").Contains("passwd"));
        }

        public Dictionary<string, string> Env() {
            return new Dictionary<string, string> { { "TEST", "true" }, { "MONO_EVENTLOG_TYPE", "local:" + EventLogDir } };
        }

        public void StartService() {
            Harness.Stop(Service);
            Service = Harness.Start("veltanex-service.exe", "", Env());
            Harness.WaitStarted(Service, "The service", () => Ask("reachable") == "True");
        }

        /// <summary>
        /// While held, the card keeps connections and jobs in their current step.
        /// </summary>
        public void Hold(bool on) {
            Harness.Get("http://127.0.0.2/hold?on=" + (on ? "1" : "0"));
        }

        public string Ask(string cmd) {
            return Harness.Get("http://127.0.0.1:33333/?cmd=" + cmd);
        }

        public void Dispose() {
            Harness.Stop(Service);
            Harness.Stop(Card);
        }
    }

    /// <summary>
    /// For the GUI: a card whose login page has no hidden password, so the service never logs in
    /// by itself with a cached name and the GUI asks for name and password.
    /// </summary>
    public class GuiServiceFixture : ServiceFixture {
        public GuiServiceFixture() : base("--hidden-password \"\"") {
        }
    }

    [Xunit.CollectionDefinition("gui")]
    public class GuiCollection : Xunit.ICollectionFixture<GuiServiceFixture> { }

    [Xunit.CollectionDefinition("service")]
    public class ServiceCollection : Xunit.ICollectionFixture<ServiceFixture> { }
}
