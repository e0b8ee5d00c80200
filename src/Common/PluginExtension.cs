/*
 * Turns a SecureString back into ordinary text: the value is copied to unmanaged memory, read into
 * a managed string, and the unmanaged copy is then wiped and released.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Torritix.Services.PHome.Common
{
    /// <summary>
    /// Extension methods the jobs share.
    /// </summary>
    public static class PluginExtension
    {
        public static string ConvertSecureStringToString(this SecureString value)
        {
            // Null and empty both give an empty string without touching unmanaged memory.
            if (value == null || value.Length == 0)
            {
                return string.Empty;
            }
            IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(pointer);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            }
        }
    }
}
