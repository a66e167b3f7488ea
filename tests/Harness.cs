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

        public static Process Start(string exe, string args, IDictionary<string, string> env = null, string dir = null, bool redirectInput = false) {
            var psi = new ProcessStartInfo("mono", "--debug \"" + Path.Combine(dir ?? Bin, exe) + "\" " + args) {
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

        public ServiceFixture() : this("--machine-key \"" + Path.Combine(Harness.Root, "tests", "data", "machinekey.pem") + "\"") {
        }

        protected ServiceFixture(string cardArgs) {
            Environment.SetEnvironmentVariable("TEST", "true");
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogDir);
            Card = Harness.Start("veltanex-card.exe", cardArgs);
            Harness.WaitUntil(() => Harness.Get("http://127.0.0.2/index.cst").Contains("passwd"));
            StartService();
        }

        public Dictionary<string, string> Env() {
            return new Dictionary<string, string> { { "TEST", "true" }, { "MONO_EVENTLOG_TYPE", "local:" + EventLogDir } };
        }

        public void StartService() {
            Service = Harness.Start("veltanex-service.exe", "", Env());
            Harness.WaitUntil(() => Ask("reachable") == "True");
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
    /// by itself with a cached name and the GUI asks for name and password; and a rekey request.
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
