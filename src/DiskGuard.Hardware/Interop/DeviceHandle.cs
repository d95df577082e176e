/*
 * Opens a disk or volume device. Reading SMART data, passing commands through and reading sectors
 * need read and write access, which Windows grants only to an elevated process; without it the
 * device is opened again with no access, which still answers the descriptor queries.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Interop;

internal static class DeviceHandle
{
    /// <summary>
    /// Returns an open handle, or null when the device cannot be opened at all. Admin tells whether
    /// the handle has read and write access; error keeps the Win32 error of the first failed
    /// attempt, so it says why access was refused even when the second attempt succeeds.
    /// </summary>
    public static SafeFileHandle? Open(string path, out bool admin, out int error)
    {
        error = 0;
        foreach (uint access in new[] { Native.GenericRead | Native.GenericWrite, 0u })
        {
            SafeFileHandle handle = Native.CreateFile(
                path, access, Native.FileShare.ReadWrite, 0, Native.OpenMode.Existing, 0, 0);
            if (!handle.IsInvalid)
            {
                admin = access != 0;
                return handle;
            }

            if (error == 0)
                error = Marshal.GetLastPInvokeError();
            handle.Dispose();
        }

        admin = false;
        return null;
    }
}
