/*
 * The other half of DiskEnumerator: turns a disk interface path into its physical disk number by
 * opening the interface with no access rights and asking for its device number.
 */
using System.Runtime.InteropServices;
using DiskGuard.Hardware.Interop;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Detection;

public static partial class DiskEnumerator
{
    /// <summary>
    /// Reads STORAGE_DEVICE_NUMBER (<c>IOCTL_STORAGE_GET_DEVICE_NUMBER</c>); null when the interface
    /// cannot be opened or does not answer.
    /// </summary>
    public static int? GetDiskNumber(string interfacePath, ILogger logger)
    {
        using SafeFileHandle handle = Native.CreateFile(
            interfacePath, 0, Native.FileShare.ReadWrite, 0, Native.OpenMode.Existing, 0, 0);
        if (handle.IsInvalid)
        {
            logger.LogWarning("Cannot open {Path}: {Error}", interfacePath, Marshal.GetLastPInvokeError());
            return null;
        }

        // DeviceType, DeviceNumber, PartitionNumber.
        byte[] buffer = new byte[12];
        int error = Ioctl.Send(handle, Native.IoctlStorageGetDeviceNumber, [], buffer, out _);
        if (error != 0)
        {
            logger.LogWarning("IOCTL_STORAGE_GET_DEVICE_NUMBER failed for {Path}: {Error}", interfacePath, error);
            return null;
        }

        return BitConverter.ToInt32(buffer, 4);
    }
}
