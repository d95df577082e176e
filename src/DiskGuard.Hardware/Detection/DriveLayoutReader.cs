/*
 * Decodes the byte buffer returned by the drive-layout control code into a partition style and a
 * list of partitions, reading fields at fixed offsets instead of through marshalled structs. The
 * buffer is sized for at most 128 entries, and the reported count is clamped to that so reads
 * never run past it. GPT entries yield a type GUID and a name, MBR entries a hex type byte, and
 * raw disks neither.
 */
using DiskGuard.Core.Models;
using DiskGuard.Hardware.Interop;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Detection;

/// <summary>
/// Reads the disk's partition table (<c>IOCTL_DISK_GET_DRIVE_LAYOUT_EX</c>).
/// </summary>
internal static class DriveLayoutReader
{
    // DRIVE_LAYOUT_INFORMATION_EX: PartitionStyle, PartitionCount, then a 40-byte
    // union (MBR or GPT layout information), then entries.
    private const int HeaderSize = 2 * sizeof(int) + 40;
    private const int EntrySize = 144; // PARTITION_INFORMATION_EX, sized by its GPT union member
    private const int MaxEntries = 128;

    /// <returns>
    /// <see langword="null"/> when IOCTL_DISK_GET_DRIVE_LAYOUT_EX fails.
    /// </returns>
    public static (PartitionStyle Style, List<PartitionInfo> Partitions)? Read(SafeFileHandle handle)
    {
        // Room for the 48-byte header plus 128 entries of 144 bytes: 48 + 18432 = 18480 bytes.
        byte[] buffer = new byte[HeaderSize + MaxEntries * EntrySize];
        if (Ioctl.Send(handle, Native.IoctlDiskGetDriveLayoutEx, [], buffer, out _) != 0)
            return null;

        int style = BitConverter.ToInt32(buffer, 0);
        // Any style value other than 0 or 1 is treated as raw, which leaves Type and Name null for
        // every entry.
        var partitionStyle = style switch
        {
            0 => PartitionStyle.Mbr,
            1 => PartitionStyle.Gpt,
            _ => PartitionStyle.Raw
        };

        int count = Math.Min(BitConverter.ToInt32(buffer, 4), MaxEntries);
        var partitions = new List<PartitionInfo>();

        for (int i = 0; i < count; i++)
        {
            // PartitionStyle selects the union interpretation of the partition GUIDs:
            //   0 = MBR (1-byte type), 1 = GPT (16-byte PartitionType).
            int entry = HeaderSize + i * EntrySize;
            // Each entry has its starting offset at +8, its length at +16, its partition number at
            // +24 and the style union at +32. For example, entry 2 starts at 48 + 2 * 144 = 336.
            long startingOffset = BitConverter.ToInt64(buffer, entry + 8);
            long length = BitConverter.ToInt64(buffer, entry + 16);
            int number = BitConverter.ToInt32(buffer, entry + 24);

            // Slots with zero length are dropped, so the list can be shorter than the reported
            // count.
            if (length <= 0)
                continue;

            string? typeText = null;
            string? name = null;

            if (partitionStyle == PartitionStyle.Gpt)
            {
                typeText = new Guid(buffer.AsSpan(entry + 32, 16)).ToString();
                // The name is 36 UTF-16 chars (72 bytes) at +72, after the 16-byte type GUID, the
                // 16-byte partition ID and 8 bytes of attributes, and its null padding is trimmed.
                name = System.Text.Encoding.Unicode.GetString(buffer, entry + 72, 72).TrimEnd('\0');
            }
            else if (partitionStyle == PartitionStyle.Mbr)
            {
                typeText = $"0x{buffer[entry + 32]:X2}";
            }

            partitions.Add(new PartitionInfo(number, startingOffset, length)
            {
                Type = typeText,
                Name = string.IsNullOrWhiteSpace(name) ? null : name
            });
        }

        return (partitionStyle, partitions);
    }
}
