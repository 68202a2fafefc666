using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Dalvino.Valvidex.Local.Root.Helpers
{
    public static class ProcessExtensions
    {
        private const uint CreateNoWindow = 0x08000000;

        /// <summary>
        /// Ends the process of that id if it runs; a process that is gone or cannot be ended is left.
        /// </summary>
        public static void TryKillByPid(this int pid)
        {
            try
            {
                Process.GetProcessById(pid).Kill();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Whether the process of that id runs the program at that path and, on Linux, listens on that loopback
        /// port (a listening socket's line in /proc/net/tcp names the inode that one of its /proc/PID/fd links to).
        /// </summary>
        public static bool RunsAndListens(this int pid, string path, int port)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                if (process.MainModule?.FileName != path)
                {
                    return false;
                }
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    return true;
                }
                var sockets = File.ReadLines("/proc/net/tcp").Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    .Where(fields => fields[1] == $"0100007F:{port:X4}" && fields[3] == "0A")
                    .Select(fields => $"socket:[{fields[9]}]").ToList();
                return Directory.GetFiles($"/proc/{pid}/fd").Any(fd => sockets.Contains(new FileInfo(fd).LinkTarget));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the program for the user at the console. On Windows, Root runs as a service, so the program
        /// is started in the active console session under that user's token.
        /// </summary>
        public static void StartProcessAsCurrentUser(string path)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Process.Start(path);
                return;
            }

            if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out var userToken))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                var startupInfo = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = @"winsta0\default" };
                if (!CreateProcessAsUser(userToken, path, null, IntPtr.Zero, IntPtr.Zero, false, CreateNoWindow,
                        IntPtr.Zero, Path.GetDirectoryName(path), ref startupInfo, out var processInfo))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                CloseHandle(processInfo.hThread);
                CloseHandle(processInfo.hProcess);
            }
            finally
            {
                CloseHandle(userToken);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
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
        private struct ProcessInformation
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
            IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInfo);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
