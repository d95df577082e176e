/*
 * Decodes NVMe Identify buffers that a caller has already read from a drive into identity details
 * and a namespace capacity, without touching any device. IsPlausible screens a buffer before
 * Parse. Parse throws on short input, reads little-endian fields at fixed offsets and fills a
 * DriveIdentity, using VersionLabel and Ascii for the version and text fields. NamespaceSizeBytes
 * reads the separate Identify Namespace buffer and returns null instead of throwing.
 */
using System.Buffers.Binary;
using DiskGuard.Core.Models;

namespace DiskGuard.Core.Smart;

/// <summary>
/// NVMe Identify Controller (CNS 01h) → DriveIdentity. Byte offsets per the NVMe Identify Controller
/// data structure; this type has no device handles — it parses buffers already obtained.
/// </summary>
public static class NvmeIdentifyParser
{
    /// <summary>
    /// Both Identify structures are 4096 bytes, and every method here rejects shorter input before
    /// indexing, so all the fixed offsets below stay in range.
    /// </summary>
    public const int Size = 4096;

    /// <summary>
    /// Plausibility check: model and serial number must each hold something other than spaces and
    /// zeros, and consist only of printable ASCII.
    /// </summary>
    public static bool IsPlausible(ReadOnlySpan<byte> d)
    {
        if (d.Length < Size) { return false; }
        // A field passes only if it has at least one byte other than space or zero and no byte
        // outside 32..126, so a field padded with zero bytes fails the second test.
        bool printable(ReadOnlySpan<byte> s) => s.ContainsAnyExcept((byte)' ', (byte)0)
            && !s.ContainsAnyExceptInRange((byte)32, (byte)126);
        return printable(d.Slice(24, 40)) && printable(d.Slice(4, 20));
    }

    public static DriveIdentity Parse(ReadOnlySpan<byte> d)
    {
        if (d.Length < Size) { throw new ArgumentException("Identify Controller data must be 4096 bytes.", nameof(d)); }
        var ver = BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(80, 4));   // VER
        ushort oacs = BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(256, 2));
        // Stored zero-based, hence the +1 below: 63 means 64 entries.
        var elpe = d[262];                                                    // Error Log Page Entries (0's based)
        ushort wctemp = BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(266, 2));
        ushort cctemp = BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(268, 2));
        var tnvmcap = BinaryPrimitives.ReadUInt128LittleEndian(d.Slice(280, 16)); // total, bytes
        ushort oncs = BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(520, 2));
        var vwc = d[525];
        // Bit 4 of OACS, shared by the feature list and SupportsSelfTest so the two always agree.
        bool selfTest = (oacs & 0x0010) != 0;
        // Zero temperature thresholds become null, and capacity becomes null when it is zero or
        // too large for a long.
        return new DriveIdentity
        {
            SerialNumber = Ascii(d.Slice(4, 20)),
            Model = Ascii(d.Slice(24, 40)),
            Firmware = Ascii(d.Slice(64, 8)),
            Standard = VersionLabel(ver),
            CapacityBytes = tnvmcap > 0 && tnvmcap <= long.MaxValue ? (long)tnvmcap : null,
            RotationRate = 1, // NVMe = solid state ("1" per ATA Rotation Rate convention)
            WarningTemperatureKelvin = wctemp > 0 ? wctemp : null,
            CriticalTemperatureKelvin = cctemp > 0 ? cctemp : null,
            Features = new List<DriveFeature>
            {
                new DriveFeature(FeatureKind.Smart, true, true), // NVMe SMART is mandatory and always enabled
                new DriveFeature(FeatureKind.Trim, (oncs & 0x0004) != 0, null), // "TRIM" per ATA convention = Dataset Management
                new DriveFeature(FeatureKind.VolatileWriteCache, (vwc & 0x01) != 0, null),
                new DriveFeature(FeatureKind.SelfTest, selfTest, null),
                new DriveFeature(FeatureKind.Security, (oacs & 0x0001) != 0, null),
            },
            SupportsSelfTest = selfTest,
            ErrorLogEntryCapacity = elpe + 1,
        };
    }

    /// <summary>
    /// Identify Namespace (CNS 00h) → NSZE × LBA data size, in bytes. Null when the input is too
    /// short, NSZE is zero, the formatted LBA data size is outside 2^9..2^16, or the result does not
    /// fit in a long.
    /// </summary>
    public static long? NamespaceSizeBytes(ReadOnlySpan<byte> ns)
    {
        if (ns.Length < Size) { return null; }
        ulong nsze = BinaryPrimitives.ReadUInt64LittleEndian(ns.Slice(0, 8));
        int flbas = ns[26] & 0x0F;
        // The low nibble of FLBAS picks one of the 4-byte LBA format entries that start at byte
        // 128, and byte 2 of that entry is the data size as a power of two.
        byte ds = ns[128 + flbas * 4 + 2];
        if (nsze == 0 || ds is < 9 or > 16) { return null; }
        // Shifting in UInt128 cannot overflow: for example, NSZE 1,000,000 with ds 9 (512-byte
        // blocks) gives 512,000,000 bytes.
        var bytes = (UInt128)nsze << ds;
        return bytes > long.MaxValue ? null : (long)bytes;
    }

    /// <summary>VER is (major &lt;&lt; 16) | (minor &lt;&lt; 8) | tertiary.</summary>
    public static string VersionLabel(uint ver)
    {
        if (ver == 0) { return "NVMe"; }
        // For example, 0x00010400 gives "NVMe 1.4" and 0x00010301 gives "NVMe 1.3.1".
        uint major = ver >> 16, minor = (ver >> 8) & 0xFF, tertiary = ver & 0xFF;
        return tertiary == 0 ? $"NVMe {major}.{minor}" : $"NVMe {major}.{minor}.{tertiary}";
    }

    private static string? Ascii(ReadOnlySpan<byte> s)
    {
        // Fields are padded, so spaces and zero bytes are trimmed from both ends, and a blank
        // field becomes null.
        var text = System.Text.Encoding.ASCII.GetString(s).Trim('\0', ' ');
        return text.Length == 0 ? null : text;
    }
}
