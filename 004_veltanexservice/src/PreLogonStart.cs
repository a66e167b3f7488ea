using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using veltanex;

namespace veltanex_service
{
    /// <summary>
    /// Starts a program on a given window station and desktop (the logon screen's
    /// "WinSta0\Winlogon"), and ends running copies of a program given by its full path.
    /// </summary>
    class PreLogonStart
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateProcess(string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment,
            string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        public void Start(string desktop, string exe)
        {
            Logging.Info(String.Format("Starting {0} on {1}", exe, desktop));
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                // No window stations outside Windows: the program starts on the current display.
                Process.Start(exe);
                return;
            }
            var si = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)), lpDesktop = desktop };
            PROCESS_INFORMATION pi;
            if (!CreateProcess(exe, null, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, Path.GetDirectoryName(exe), ref si, out pi))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
        }

        /// <summary>
        /// Ends every process of the account this service runs as whose executable is exe; other
        /// programs of the same file name and other users' copies stay.
        /// </summary>
        public void TerminateSystemProcess(string exe)
        {
            Process self = Process.GetCurrentProcess();
            string runtime = self.MainModule.FileName;
            // Every process is checked: under Mono the process name of a program is not its own.
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (!SamePath(ExecutableOf(p, runtime), exe) || !SameAccount(p, self))
                    {
                        continue;
                    }
                    Logging.Info(String.Format("Terminating {0} (pid {1})", exe, p.Id));
                    p.Kill();
                    p.WaitForExit(5000);
                }
                catch (Exception e)
                {
                    Logging.Debug("Unable to terminate process " + p.Id, e);
                }
            }
        }

        private static string ExecutableOf(Process p, string runtime)
        {
            string file = p.MainModule.FileName;
            string cmdline = "/proc/" + p.Id + "/cmdline";
            if (Type.GetType("Mono.Runtime") != null && File.Exists(cmdline) && SamePath(file, runtime))
            {
                // A program run by Mono has the runtime as its image; the program is its first
                // argument that is not an option, relative to the process's working directory.
                string assembly = File.ReadAllText(cmdline).Split('\0').Skip(1).FirstOrDefault(a => !a.StartsWith("-"));
                if (assembly != null)
                {
                    file = Path.Combine(WorkingDirectoryOf(p), assembly);
                }
            }
            return file;
        }

        // Kept apart so that Mono.Posix is loaded only under Mono.
        private static string WorkingDirectoryOf(Process p)
        {
            return Mono.Unix.UnixPath.ReadLink("/proc/" + p.Id + "/cwd");
        }

        // Under Mono the account is the owner of /proc/<pid>; on Windows desktop users have
        // sessions of their own, apart from the service's.
        private static bool SameAccount(Process p, Process self)
        {
            if (Type.GetType("Mono.Runtime") != null && Directory.Exists("/proc/" + p.Id))
            {
                return OwnerOf(p) == OwnerOf(self);
            }
            return p.SessionId == self.SessionId;
        }

        private static long OwnerOf(Process p)
        {
            return new Mono.Unix.UnixDirectoryInfo("/proc/" + p.Id).OwnerUserId;
        }

        private static bool SamePath(string a, string b)
        {
            Func<string, string> norm = s => Path.GetFullPath(s.Replace('\\', Path.DirectorySeparatorChar));
            return String.Equals(norm(a), norm(b), StringComparison.OrdinalIgnoreCase);
        }
    }
}
