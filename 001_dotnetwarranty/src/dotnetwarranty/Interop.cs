/*
 * Declares the Win32 calls that open a process's access token and duplicate it, together with the
 * marshalled struct and the enum values those calls take.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace dotnetwarrantydll.Interop
{
    //advapi32 token functions used by WarrantyClass.GetPrimaryToken
    internal static class AdvAPI
    {
        [DllImport("advapi32", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr ProcessHandle, TokenAccessLevels DesiredAccess, out IntPtr TokenHandle);

        /// <summary>
        /// SetLastError keeps the Win32 error code after a false return, so the caller can read it
        /// with Marshal.GetLastWin32Error; the duplicate comes back in phNewToken.
        /// </summary>
        [DllImport("advapi32", SetLastError = true)]
        public static extern bool DuplicateTokenEx(IntPtr hExistingToken, TokenAccessLevels dwDesiredAccess, ref Global.SECURITY_ATTRIBUTES lpTokenAttributes,
            Global.SECURITY_IMPERSONATION_LEVEL ImpersonationLevel, Global.TOKEN_TYPE TokenType, out IntPtr phNewToken);
    }

    internal static class Global
    {
        /// <summary>
        /// Sequential layout keeps the field order of the Win32 SECURITY_ATTRIBUTES, whose nLength
        /// must hold the structure's size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        /// <summary>
        /// Only the members passed by the callers are declared, with the numeric values of the
        /// Win32 constants.
        /// </summary>
        public enum SECURITY_IMPERSONATION_LEVEL
        {
            SecurityImpersonation = 2
        }

        public enum TOKEN_TYPE
        {
            TokenPrimary = 1
        }
    }
}
