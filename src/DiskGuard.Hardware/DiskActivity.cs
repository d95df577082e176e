/*
 * Reads a physical drive's cumulative I/O counters, the bytes read and written since the system
 * started, from IOCTL_DISK_PERFORMANCE. The query needs no access rights, so it works without
 * elevation; callers turn two readings into a rate. A drive that cannot be opened or does not
 * answer gives null.
 */
using DiskGuard.Hardware.Interop;

namespace DiskGuard.Hardware;

/// <summary>
/// Live I/O counters of a physical drive.
/// </summary>
public static class DiskActivity
{
    /// <summary>DISK_PERFORMANCE: BytesRead at +0, BytesWritten at +8, 88 bytes in all.</summary>
    private const int PerformanceSize = 88;

    /// <summary>The bytes read and written so far, or null when the counters cannot be read.</summary>
    public static (ulong BytesRead, ulong BytesWritten)? Query(int diskNumber)
    {
        using var handle = DeviceHandle.Open($@"\\.\PhysicalDrive{diskNumber}", out _, out _);
        if (handle == null)
            return null;
        byte[] performance = new byte[PerformanceSize];
        if (Ioctl.Send(handle, Native.IoctlDiskPerformance, [], performance, out _) != 0)
            return null;
        return (BitConverter.ToUInt64(performance, 0), BitConverter.ToUInt64(performance, 8));
    }
}
