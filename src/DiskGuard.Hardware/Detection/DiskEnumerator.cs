/*
 * Walks the present disk device interfaces through SetupAPI, turns each interface path into a disk
 * number and a device instance ID, and returns the results sorted by disk number. Each interface
 * needs two detail calls. The first learns the buffer size. The second fills a pinned byte buffer
 * whose first field is set by hand before the path is read back out of it. The device information
 * set is released in a finally block whatever happens in the loop. GetInstanceId is also used by
 * the PCIe reader while it walks parent devices.
 */
using System.Runtime.InteropServices;
using DiskGuard.Core.Models;
using DiskGuard.Hardware.Interop;
using Microsoft.Extensions.Logging;

namespace DiskGuard.Hardware.Detection;

/// <summary>
/// Enumerates physical disks through the disk device interface class.
/// </summary>
public static partial class DiskEnumerator
{
    public static unsafe IReadOnlyList<DiskInterface> Enumerate(ILogger logger)
    {
        var result = new List<DiskInterface>();
        Guid guid = Native.DiskInterfaceGuid;

        IntPtr deviceInfo = Native.SetupDiGetClassDevs(
            in guid, IntPtr.Zero, IntPtr.Zero, Native.Digcf.Present | Native.Digcf.DeviceInterface);

        if (deviceInfo == Native.InvalidHandle)
        {
            logger.LogError("SetupDiGetClassDevs failed: {Error}", Marshal.GetLastPInvokeError());
            return result;
        }

        try
        {
            // The loop has no bound and ends only when SetupDiEnumDeviceInterfaces fails, so any
            // error other than running out of items also ends enumeration early, keeping what was
            // found so far.
            for (int index = 0; ; index++)
            {
                var interfaceData = new Native.SpDeviceInterfaceData
                {
                    CbSize = Marshal.SizeOf<Native.SpDeviceInterfaceData>()
                };

                if (!Native.SetupDiEnumDeviceInterfaces(deviceInfo, IntPtr.Zero, in guid, index, ref interfaceData))
                {
                    int error = Marshal.GetLastPInvokeError();
                    if (error == Native.ErrorNoMoreItems)
                        break;
                    logger.LogWarning("SetupDiEnumDeviceInterfaces stopped with error {Error}", error);
                    break;
                }

                var devInfoData = new Native.SpDevInfoData
                {
                    CbSize = Marshal.SizeOf<Native.SpDevInfoData>()
                };

                // First call only learns the required buffer size.
                Native.SetupDiGetDeviceInterfaceDetail(
                    deviceInfo, ref interfaceData, null, 0, out int requiredSize, ref devInfoData);

                // A size of zero means the first call gave no usable size, so the interface is
                // skipped instead of allocating an empty buffer.
                if (requiredSize <= 0)
                    continue;

                byte[] detailBuffer = new byte[requiredSize];
                unsafe
                {
                    fixed (byte* pDetail = detailBuffer)
                    {
                        // cbSize is the size of the fixed part of the structure, not the whole buffer.
                        *(int*)pDetail = 8;

                        if (!Native.SetupDiGetDeviceInterfaceDetail(
                                deviceInfo, ref interfaceData, pDetail, requiredSize,
                                out _, ref devInfoData))
                        {
                            logger.LogWarning(
                                "SetupDiGetDeviceInterfaceDetail failed: {Error}",
                                Marshal.GetLastPInvokeError());
                            continue;
                        }

                        // The path starts right after the 4-byte cbSize field and is read as a
                        // null-terminated UTF-16 string inside the pinned buffer.
                        string path = new((char*)(pDetail + 4));
                        int? diskNumber = GetDiskNumber(path, logger);
                        // Interfaces whose disk number cannot be found are left out of the result
                        // entirely.
                        if (diskNumber is null)
                            continue;

                        result.Add(new DiskInterface(
                            diskNumber.Value, path, devInfoData.DevInst,
                            GetInstanceId(devInfoData.DevInst)));
                    }
                }
            }
        }
        finally
        {
            Native.SetupDiDestroyDeviceInfoList(deviceInfo);
        }

        // Sorting makes the order stable: interfaces found as disks 2, 0, 1 come back as 0, 1, 2.
        return result.OrderBy(d => d.DiskNumber).ToList();
    }

    public static string? GetInstanceId(uint devInst)
    {
        unsafe
        {
            // Any non-zero config manager result gives null rather than a partial ID, and so does
            // a buffer too small for the ID.
            char* buffer = stackalloc char[512];
            return Native.CM_Get_Device_ID(devInst, buffer, 512, 0) == 0 ? new string(buffer) : null;
        }
    }
}
