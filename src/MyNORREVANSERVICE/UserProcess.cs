using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace MyNORREVANSERVICE
{
    /// <summary>
    /// Starts a program on the active console session's desktop with the service's own (LocalSystem) token,
    /// so that no UAC prompt is shown.
    /// </summary>
    class UserProcess : IDisposable
    {
        private const uint TOKEN_ALL_ACCESS = 0xF01FF;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const int TokenSessionId = 12;
        private const uint NORMAL_PRIORITY_CLASS = 0x20;
        private const uint CREATE_NEW_CONSOLE = 0x10;

        private IntPtr processToken;
        private IntPtr primaryToken;
        private PROCESS_INFORMATION processInformation;

        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, ref uint tokenInformation, uint tokenInformationLength);

        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Starts commandLine in the active console session; a relative command is taken against the service's folder,
        /// which is also the program's current directory.
        /// </summary>
        public bool StartProcessAndBypassUAC(string applicationName, string commandLine, out PROCESS_INFORMATION procInfo)
        {
            procInfo = new PROCESS_INFORMATION();
            uint sessionId = WTSGetActiveConsoleSessionId();
            var serviceFolder = AppDomain.CurrentDomain.BaseDirectory;
            if (!Path.IsPathRooted(commandLine))
            {
                commandLine = "\"" + Path.Combine(serviceFolder, commandLine) + "\"";
            }

            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ALL_ACCESS, out processToken)
                || !DuplicateTokenEx(processToken, TOKEN_ALL_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken)
                || !SetTokenInformation(primaryToken, TokenSessionId, ref sessionId, sizeof(uint)))
            {
                return false;
            }

            var startupInfo = new STARTUPINFO { lpDesktop = @"winsta0\default" };
            startupInfo.cb = Marshal.SizeOf(startupInfo);
            bool started = CreateProcessAsUser(primaryToken, applicationName, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                NORMAL_PRIORITY_CLASS | CREATE_NEW_CONSOLE, IntPtr.Zero, serviceFolder, ref startupInfo, out procInfo);
            processInformation = procInfo;
            return started;
        }

        public void Dispose()
        {
            foreach (var handle in new[] { processInformation.hThread, processInformation.hProcess, primaryToken, processToken })
            {
                if (handle != IntPtr.Zero)
                {
                    CloseHandle(handle);
                }
            }
        }
    }
}
