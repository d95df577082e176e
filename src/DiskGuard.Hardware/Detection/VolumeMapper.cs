/*
 * Builds a map from physical disk number to the volumes that have extents on that disk. It walks
 * every volume with the FindFirstVolume/FindNextVolume pair and opens each one to read its disk
 * extents. It then adds the label, file system, space figures, mount points and an encryption
 * state taken from a table read once before the walk. A volume spanning several disks is added to
 * each disk's list once, as the same VolumeInfo. Volumes that fail with I/O or access errors are skipped
 * one at a time, so one bad volume does not end the walk.
 */
using System.Runtime.InteropServices;
using DiskGuard.Core.Models;
using DiskGuard.Hardware.Interop;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Detection;

/// <summary>
/// Maps volumes to physical drives.
/// </summary>
public static class VolumeMapper
{
    /// <summary>
    /// Builds a map from physical drive number to the volumes held on it.
    /// </summary>
    public static Dictionary<int, List<VolumeInfo>> Map(ILogger logger)
    {
        var map = new Dictionary<int, List<VolumeInfo>>();

        // WMI is slow and version-fragile, so it is consulted once for the whole
        // index rather than per volume.
        IReadOnlyDictionary<string, BitLockerState> bitLocker = BitLockerReader.Read(logger);

        unsafe
        {
            char* volumeName = stackalloc char[Native.MaxPath];
            nint find = Native.FindFirstVolume(volumeName, Native.MaxPath);
            // If not even the first volume can be found, the empty map is returned.
            if (find == Native.InvalidHandle)
            {
                logger.LogWarning("FindFirstVolume failed: {Error}", Marshal.GetLastPInvokeError());
                return map;
            }

            try
            {
                do
                {
                    string volume = new(volumeName);
                    try
                    {
                        List<int> disks = GetDiskNumbers(volume);
                        // Inside a do-while, continue jumps to the FindNextVolume condition, so
                        // skipping a volume still advances the walk.
                        if (disks.Count == 0)
                            continue; // network or RAM volume

                        VolumeInfo info = WithDetails(new VolumeInfo(volume, GetMountPoints(volume)), bitLocker);

                        foreach (int disk in disks.Distinct())
                        {
                            // Lists are created on first use, so only disks that hold at least one
                            // volume get a key.
                            if (!map.TryGetValue(disk, out List<VolumeInfo>? list))
                                map[disk] = list = [];
                            list.Add(info);
                        }
                    }
                    catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
                    {
                        logger.LogDebug(ex, "Skipping volume {Volume}", volume);
                    }
                }
                while (Native.FindNextVolume(find, volumeName, Native.MaxPath));
            }
            finally
            {
                Native.FindVolumeClose(find);
            }
        }

        return map;
    }

    private static unsafe VolumeInfo WithDetails(VolumeInfo v, IReadOnlyDictionary<string, BitLockerState> bitLocker)
    {
        // An unformatted or missing volume makes these fail with a hard error
        // dialog; suppress it (SEM_FAILCRITICALERRORS | SEM_NOOPENFILEERRORBOX).
        uint previous = Native.SetErrorMode(0x8001);
        try
        {
            string? label = null, fileSystem = null;
            char* name = stackalloc char[261];
            char* fs = stackalloc char[261];
            // Both buffers are read only when the call succeeds. Otherwise label and file system
            // stay null.
            if (Native.GetVolumeInformation(v.VolumeGuidPath, name, 261, out _, out _, out _, fs, 261))
            {
                label = new string(name);
                fileSystem = new string(fs);
            }

            long? total = null, free = null;
            // The unsigned byte counts are cast to long. If the call fails, for example on a
            // volume with no file system, both stay null.
            if (Native.GetDiskFreeSpaceEx(v.VolumeGuidPath, out _, out ulong totalBytes, out ulong freeBytes))
            {
                total = (long)totalBytes;
                free = (long)freeBytes;
            }

            // Encryption state is looked up by the same volume GUID path string, and a volume
            // missing from the table gets Unknown.
            return v with
            {
                Label = string.IsNullOrWhiteSpace(label) ? null : label,
                FileSystem = string.IsNullOrWhiteSpace(fileSystem) ? null : fileSystem,
                TotalBytes = total,
                FreeBytes = free,
                BitLocker = bitLocker.GetValueOrDefault(v.VolumeGuidPath, BitLockerState.Unknown)
            };
        }
        finally
        {
            // The previous error mode is restored even if a call throws, so the change stays
            // limited to these two queries.
            Native.SetErrorMode(previous);
        }
    }

    private static List<int> GetDiskNumbers(string volumeGuidPath)
    {
        // The trailing backslash is not accepted by CreateFile for a volume.
        using SafeFileHandle handle = Native.CreateFile(
            volumeGuidPath.TrimEnd('\\'),
            0, Native.FileShare.ReadWrite, 0,
            Native.OpenMode.Existing, 0, 0);

        // A volume that cannot be opened gets an empty list and is left out of the map, the same
        // as one with no disk extents.
        if (handle.IsInvalid)
            return [];

        // The buffer holds an 8-byte header with the extent count and 32 extents of 24 bytes each.
        // Each extent has its disk number at +0, followed by its starting offset and length: 8 +
        // 768 = 776 bytes.
        byte[] buffer = new byte[8 + (32 * 24)];
        if (Ioctl.Send(handle, Native.IoctlVolumeGetVolumeDiskExtents, [], buffer, out _) != 0)
            return [];

        int count = BitConverter.ToInt32(buffer, 0);
        var result = new List<int>();
        // The loop stops at the reported count or at the end of the buffer, whichever comes first,
        // so a count above 32 cannot read past it.
        for (int i = 0; i < count && 8 + (i * 24) + 4 <= buffer.Length; i++)
            result.Add(BitConverter.ToInt32(buffer, 8 + (i * 24)));

        return result;
    }

    private static unsafe List<string> GetMountPoints(string volumeGuidPath)
    {
        // The result is a list of null-terminated paths ending in an extra null.
        char[] buffer = new char[1024];
        fixed (char* pBuffer = buffer)
        {
            // The 1024-char buffer bounds the result. If the call fails, the volume gets no mount
            // points instead of an error.
            bool ok = Native.GetVolumePathNamesForVolumeName(volumeGuidPath, pBuffer, buffer.Length, out int length);
            if (!ok)
                return [];

            // The paths are separated by nulls and empty pieces are dropped. For example, C:\ then
            // a null, then D:\Data\ then two nulls, gives two paths, and an unmounted volume gives
            // none.
            return new string(pBuffer, 0, Math.Max(0, length))
              .Split('\0', StringSplitOptions.RemoveEmptyEntries)
              .ToList();
        }
    }
}
