/*
 * Asks Windows to log off, shut down or restart the machine according to a flag. DoExitWin opens
 * the current process token, looks up the local identifier of the shutdown privilege, enables that
 * privilege on the token, and only then calls ExitWindowsEx. The three native calls must run in
 * that order, and the method's result is ExitWindowsEx's alone.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WelreLix
{
    /// <summary>
    /// Restarts or shuts down Windows through ExitWindowsEx.
    /// </summary>
    public static class WindowsRestart
    {
        private const int TOKEN_QUERY = 0x0008;

        private const int TOKEN_ADJUST_PRIVILEGES = 0x0020;

        private const int SE_PRIVILEGE_ENABLED = 0x0002;

        private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        /// <summary>
        /// Pack = 1 keeps Luid at offset 4, right after Count, as the native TOKEN_PRIVILEGES with
        /// one entry expects; default packing would align the long to offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Token_Privilege
        {
            public int Count;
            public long Luid;
            public int Attributes;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, int desiredAccess, ref IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, ref long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAll, ref Token_Privilege newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool ExitWindowsEx(int flags, int reason);

        /// <summary>
        /// flag: 0 log off, 1 shut down, 2 reboot. The shutdown privilege is enabled on the process
        /// token first, since ExitWindowsEx refuses to restart without it.
        /// </summary>
        public static bool DoExitWin(int flag)
        {
            IntPtr token = IntPtr.Zero;
            // Count = 1 declares one privilege entry, and its attribute marks the privilege to be
            // enabled rather than removed or disabled.
            var privilege = new Token_Privilege { Count = 1, Attributes = SE_PRIVILEGE_ENABLED };

            OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref token);
            // A null system name looks the privilege up on the local machine, and the LUID is
            // written straight into the struct.
            LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref privilege.Luid);
            AdjustTokenPrivileges(token, false, ref privilege, 0, IntPtr.Zero, IntPtr.Zero);

            return ExitWindowsEx(flag, 0);
        }
    }
}
