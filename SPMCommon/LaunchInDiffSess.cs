using System;
using System.Runtime.InteropServices;

namespace Sony.Utilities.VPM.SPMCommon
{
    /// <summary>
    /// Starts a program in the session of the user at the console, with that user's token.
    /// </summary>
    public static class LaunchInDiffSess
    {
        private const uint INFINITE = 0xFFFFFFFF;

        [StructLayout(LayoutKind.Sequential)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll")]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Runs path with args in workingDir as the active console user; with sync it returns only
        /// after the program has ended. False when there is no such user or the start fails.
        /// </summary>
        public static bool CreateProcessAsActiveUserImpersonated(string path, string args, string workingDir, bool sync)
        {
            IntPtr hToken;
            if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out hToken))
            {
                return false;
            }
            STARTUPINFO si = new STARTUPINFO();
            si.cb = Marshal.SizeOf(si);
            si.lpDesktop = "winsta0\\default";
            PROCESS_INFORMATION pi;
            bool bResult = CreateProcessAsUser(hToken, null, "\"" + path + "\" " + args, IntPtr.Zero, IntPtr.Zero,
                false, 0, IntPtr.Zero, workingDir, ref si, out pi);
            if (bResult)
            {
                if (sync)
                {
                    WaitForSingleObject(pi.hProcess, INFINITE);
                }
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
            }
            CloseHandle(hToken);
            return bResult;
        }
    }
}
