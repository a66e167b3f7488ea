using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Mono.Unix.Native;

namespace veltanex.tests {
    /// <summary>
    /// Runs Windows Forms on one UI thread of the test process. Each GUI test runs with an
    /// ordinary user's effective id (as root the GUI takes its logon-screen mode); the process
    /// keeps its capabilities meanwhile, so files stay readable and it can switch back.
    /// </summary>
    public static class Gui {
        const uint User = 65534;
        const int PR_SET_SECUREBITS = 28, SECBIT_NO_SETUID_FIXUP = 4;
        static readonly Form host;

        [DllImport("libdl.so.2")]
        static extern IntPtr dlopen(string file, int mode);

        [DllImport("libc")]
        static extern int prctl(int option, UIntPtr arg2, UIntPtr arg3, UIntPtr arg4, UIntPtr arg5);

        static Gui() {
            // Mono looks for the GUI's native stand-in next to the program it started, which here
            // is the test host: loaded by its full path, it is found by its name.
            dlopen(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Gui).Assembly.CodeBase).LocalPath), "libveltanex-win32.so"), 2 | 0x100);
            prctl(PR_SET_SECUREBITS, (UIntPtr)SECBIT_NO_SETUID_FIXUP, UIntPtr.Zero, UIntPtr.Zero, UIntPtr.Zero);
            string home = Path.Combine(Path.GetTempPath(), "veltanex-gui-home-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            // The command stand-ins (ipconfig, cmd.exe) on the PATH, as the README's start
            // command puts them.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Harness.Root, "stubs", "commands") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("TMPDIR", home);
            // A window manager, as on a desktop: without one a window cannot be minimized.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("twm") { UseShellExecute = false, RedirectStandardError = true });
            Thread.Sleep(500);
            var ready = new ManualResetEvent(false);
            Form created = null;
            var thread = new Thread(() => {
                created = new Form();
                var handle = created.Handle;
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.WaitOne();
            host = created;
        }

        public static string Home { get { return Environment.GetEnvironmentVariable("HOME"); } }

        public static void AsUser() { Syscall.seteuid(User); }
        public static void AsRoot() { Syscall.seteuid(0); }

        public static void Do(Action action) { host.Invoke(action); }
        public static T Get<T>(Func<T> func) { return (T)host.Invoke(func); }
        /// <summary>
        /// For actions that open a modal dialog: they return only when it closes.
        /// </summary>
        public static void Post(Action action) { host.BeginInvoke(action); }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 20000) {
            return Harness.WaitUntil(() => Get(condition), timeoutMs);
        }

        public static T Open<T>(Func<T, bool> match = null) where T : Form {
            T form = null;
            WaitFor(() => (form = Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible && (match == null || match(f)))) != null);
            return form;
        }

        /// <summary>
        /// Answers the open message box with that caption.
        /// </summary>
        public static void Answer(string caption, DialogResult result) {
            Form box = Open<Form>(f => f.Text == caption);
            Do(() => box.DialogResult = result);
        }

        public static object Field(object o, string name) {
            for (Type t = o.GetType(); t != null; t = t.BaseType) {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return f.GetValue(o);
            }
            return null;
        }

        public static T Field<T>(object o, string name) { return (T)Field(o, name); }

        public static void SetField(object o, string name, object value) {
            o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(o, value);
        }

        public static object Call(object o, string method, params object[] args) {
            return o.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(o, args);
        }
    }
}
