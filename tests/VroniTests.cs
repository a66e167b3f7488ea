/*
 * Starts the card stub and the service from a fresh temporary copy of the test binaries, with a
 * config rewritten to point the service at the stub and to open a local query endpoint. It then
 * checks login, the auth state page and the log, both through that endpoint and through the CLI,
 * and finally a reboot that ends the session. The finally block stops both processes and removes
 * the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using veltanex;
using Xunit;

namespace veltanex.tests {
    [Collection("service")]
    public class VroniTests {
        [Fact]
        public void DummyLoginSyslogAndReboot() {
            string dir = Path.Combine(Path.GetTempPath(), "vroni-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (var file in Directory.GetFiles(Harness.Bin)) {
                // The default test config is left out of the copy, so the only config in the
                // directory is the vroni one written below.
                if (!file.EndsWith("veltanex-test.config")) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            string config = File.ReadAllText(Path.Combine(Harness.Root, "stubs", "card", "vroni-test.config"))
                .Replace("127.0.0.2", "127.0.0.3").Replace("</appSettings>", "<add key=\"ListenOn\" value=\"127.0.0.1:33334\"/></appSettings>");
            File.WriteAllText(Path.Combine(dir, "vroni-test.config"), config);
            Process card = Harness.Start("veltanex-card.exe", "--listen 127.0.0.3:80 --vroni --version 1.2", null, dir);
            Process service = Harness.Start("veltanex-service.exe", "", new System.Collections.Generic.Dictionary<string, string> { { "TEST", "true" } }, dir);
            Func<string, string> ask = cmd => Harness.Get("http://127.0.0.1:33334/?cmd=" + cmd);
            try {
                Assert.True(Harness.WaitUntil(() => ask("reachable") == "True"));
                Assert.Equal("True", ask("auth"));
                Assert.Contains("USER>vroni<", Harness.Get("http://127.0.0.1:33334/state.cst?cmd=auth"));
                // The log comes back as a base64 serialized CardState, and each log line's text is
                // at index 1.
                CardState log = CardState.deserializeFromBase64(ask("log"));
                Assert.Contains(log.LogData, l => l[1].EndsWith("login vroni"));
                Process cli = Harness.Start("veltanex-cli.exe", "-t -c log", null, dir, true);
                cli.StandardInput.Close();
                // The output is read to its end before WaitForExit, so a full output pipe cannot
                // leave the CLI blocked.
                string output = cli.StandardOutput.ReadToEnd();
                cli.WaitForExit();
                Assert.Contains("Log-Count: ", output);
                Assert.Contains("login vroni", output);
                // A reboot answers with an empty body.
                Assert.Equal("", ask("reboot"));
                // the card forgot the session: the next poll gets its login page and drops it
                Assert.True(Harness.WaitUntil(() => ask("state_system") == "Not logged in!"));
            } finally {
                Harness.Stop(service);
                Harness.Stop(card);
                // The directory is deleted only after both processes that run from it have been
                // stopped.
                Directory.Delete(dir, true);
            }
        }
    }
}
