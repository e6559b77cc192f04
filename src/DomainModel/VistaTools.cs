/*
 * Tells whether Windows has User Account Control and reads the current identity's token elevation
 * type through the Win32 GetTokenInformation call, using an unmanaged buffer that is freed on
 * every path.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Jaltavia.EditVoicepack.DomainModel
{
    /// <summary>
    /// User Account Control exists on Windows Vista and later only; elsewhere there is nothing to
    /// elevate.
    /// </summary>
    internal static class VistaTools
    {
        private const int TokenElevationTypeClass = 18;

        public static bool IsReallyVista()
        {
            // Vista is NT version 6.0, so this is true for Vista and any later NT release and
            // false on every other platform.
            return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;
        }

        public static TokenElevationType GetElevationType()
        {
            // The token handle belongs to the identity, so it is used only inside this using
            // block.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                // The elevation type comes back as a single int, so one int's worth of memory is
                // enough.
                IntPtr buffer = Marshal.AllocHGlobal(sizeof(int));
                try
                {
                    int returnedSize;
                    if (!GetTokenInformation(identity.Token, TokenElevationTypeClass, buffer, sizeof(int), out returnedSize))
                    {
                        // SetLastError = true on the import is what gives GetLastWin32Error the
                        // failing call's code here.
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    return (TokenElevationType)Marshal.ReadInt32(buffer);
                }
                finally
                {
                    // This runs whether the call succeeded or threw, so the buffer never leaks.
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, IntPtr tokenInformation, int tokenInformationLength, out int returnLength);
    }
}
