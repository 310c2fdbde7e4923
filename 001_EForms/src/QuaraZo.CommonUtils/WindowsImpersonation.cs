using System;
using System.Runtime.InteropServices;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// The Windows calls behind impersonating a Windows account (external databases read with a domain account).
    /// </summary>
    public static class WindowsImpersonation
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LogonUserW")]
        private static extern bool NativeLogonUser(string userName, string domain, string password, int logonType, int logonProvider, ref IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "CloseHandle")]
        private static extern bool NativeCloseHandle(IntPtr handle);

        /// <summary>Signs the Windows account in; <paramref name="token"/> is its token (close it with <see cref="CloseHandle"/>).</summary>
        public static bool LogonUser(string userName, string domain, string password, ref IntPtr token)
        {
            return NativeLogonUser(userName, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref token);
        }

        /// <summary>Closes a token that <see cref="LogonUser"/> gave; a zero handle (no account was signed in) is left alone.</summary>
        public static bool CloseHandle(IntPtr handle)
        {
            return handle != IntPtr.Zero && NativeCloseHandle(handle);
        }
    }
}
