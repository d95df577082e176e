/*
 * Holds the identity and capability fields of a storage device, together with helpers that turn
 * raw storage-query values into them. MapBus folds the numeric bus type into the smaller BusKind
 * set, merging related codes and sending unlisted ones to Other. ReadString pulls an ASCII string
 * out of a descriptor buffer at a stored offset. Read asks the device for its descriptors and length.
 */
using System.Runtime.InteropServices;
using System.Text;
using DiskGuard.Core.Models;
using DiskGuard.Hardware.Interop;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Detection;

/// <summary>
/// Identity and capability data read from <c>IOCTL_STORAGE_QUERY_PROPERTY</c>.
/// </summary>
public sealed record StorageDeviceInfo
{
    public string? Vendor { get; init; }
    public string? Product { get; init; }
    public string? Revision { get; init; }
    public string? SerialNumber { get; init; }

    /// <summary>The raw <c>STORAGE_BUS_TYPE</c> value, mapped to <see cref="DiskGuard.Core.Models.BusKind"/>.</summary>
    public int RawBusType { get; init; }
    /// <summary>
    /// Derived from RawBusType by MapBus: 0x11 maps to Nvme, while an unlisted code such as 0x09
    /// maps to Other.
    /// </summary>
    public BusKind Bus { get; init; }

    /// <summary>Whether the media is removable.</summary>
    public bool Removable { get; init; }

    public long Length { get; init; }

    /// <summary>Distinguishes a rotating platter from flash.</summary>
    public bool? IncursSeekPenalty { get; init; }

    public bool? TrimEnabled { get; init; }
    public bool? WriteCacheEnabled { get; init; }

    /// <summary>The adapter's own bus type, when storage exposes adapter descriptors.</summary>
    public int? AdapterBusType { get; init; }
}

/// <summary>
/// Maps and reads the <c>STORAGE_*_DESCRIPTOR</c> structures.
/// </summary>
internal static class StorageDescriptors
{
    /// <summary>
    /// Maps a <c>STORAGE_BUS_TYPE</c> to a <see cref="DiskGuard.Core.Models.BusKind"/>.
    /// </summary>
    public static BusKind MapBus(int busType) => busType switch
    {
        0x01 => BusKind.Scsi,
        0x02 or 0x03 => BusKind.Ata,
        0x07 => BusKind.Usb,
        0x08 => BusKind.Raid,
        0x0A => BusKind.Sas,
        0x0B => BusKind.Sata,
        0x0C or 0x0D => BusKind.SdCard,
        0x0E or 0x0F => BusKind.Virtual,
        0x10 => BusKind.StorageSpaces,
        0x11 => BusKind.Nvme,
        0x00 => BusKind.Unknown,
        _ => BusKind.Other
    };

    // STORAGE_PROPERTY_ID values of the standard queries.
    private const int DeviceProperty = 0, AdapterProperty = 1, WriteCacheProperty = 4,
        SeekPenaltyProperty = 7, TrimProperty = 8;

    /// <summary>
    /// Reads the device, adapter, write-cache, seek-penalty and TRIM descriptors and the disk length
    /// (<c>IOCTL_DISK_GET_DRIVE_GEOMETRY_EX</c>). These queries need no access rights. A descriptor
    /// the device does not answer leaves its fields null; without the device descriptor only the
    /// length is filled and the bus stays Unknown.
    /// </summary>
    public static StorageDeviceInfo Read(SafeFileHandle handle)
    {
        byte[] geometry = new byte[32];
        long length = Ioctl.Send(handle, Native.IoctlDiskGetDriveGeometryEx, [], geometry, out _) == 0
            ? BitConverter.ToInt64(geometry, 24)
            : 0;

        // STORAGE_DEVICE_DESCRIPTOR: RemovableMedia at +10, the vendor, product, revision and serial
        // string offsets at +12 to +24, BusType at +28.
        byte[]? device = Query(handle, DeviceProperty, 1024);
        if (device is null)
            return new StorageDeviceInfo { Length = length };

        byte[]? adapter = Query(handle, AdapterProperty, 32);
        byte[]? cache = Query(handle, WriteCacheProperty, 28);
        byte[]? seek = Query(handle, SeekPenaltyProperty, 12);
        byte[]? trim = Query(handle, TrimProperty, 12);
        int bus = BitConverter.ToInt32(device, 28);

        return new StorageDeviceInfo
        {
            Vendor = ReadString(device, BitConverter.ToInt32(device, 12)),
            Product = ReadString(device, BitConverter.ToInt32(device, 16)),
            Revision = ReadString(device, BitConverter.ToInt32(device, 20)),
            SerialNumber = ReadString(device, BitConverter.ToInt32(device, 24)),
            RawBusType = bus,
            Bus = MapBus(bus),
            Removable = device[10] != 0,
            Length = length,
            IncursSeekPenalty = seek is null ? null : seek[8] != 0,
            TrimEnabled = trim is null ? null : trim[8] != 0,
            // WriteCacheEnabled: 0 unknown, 1 disabled, 2 enabled.
            WriteCacheEnabled = cache is null ? null : BitConverter.ToInt32(cache, 12) switch { 1 => false, 2 => true, _ => null },
            // STORAGE_ADAPTER_DESCRIPTOR.BusType is a byte at +24.
            AdapterBusType = adapter?[24],
        };
    }

    /// <summary>
    /// Sends a standard STORAGE_PROPERTY_QUERY (property id, PropertyStandardQuery) and returns the
    /// descriptor, or null when the device does not answer it.
    /// </summary>
    private static byte[]? Query(SafeFileHandle handle, int propertyId, int size)
    {
        byte[] query = new byte[12];
        BitConverter.TryWriteBytes(query.AsSpan(0, 4), propertyId);
        byte[] buffer = new byte[size];
        return Ioctl.Send(handle, Native.IoctlStorageQueryProperty, query, buffer, out int returned) == 0 && returned >= 12
            ? buffer
            : null;
    }

    /// <summary>
    /// A descriptor offset of zero means the string is absent, so zero, negative offsets and
    /// offsets past the buffer all give null.
    /// </summary>
    private static string? ReadString(byte[] buffer, int offset)
    {
        if (offset <= 0 || offset >= buffer.Length)
            return null;

        // The string ends at the first zero byte. If there is none, it runs to the end of the
        // buffer.
        int end = Array.IndexOf(buffer, (byte)0, offset);
        if (end < 0)
            end = buffer.Length;

        // Padding spaces are trimmed, and a string made only of spaces becomes null.
        string value = Encoding.ASCII.GetString(buffer, offset, end - offset).Trim();
        return value.Length == 0 ? null : value;
    }
}
