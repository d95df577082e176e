/*
 * Decodes, checks and re-encodes the 512-byte NVMe health log as an immutable record, and counts
 * the used entries in an error-information log buffer. NvmeHealthLog.Parse and ToBytes use the
 * same fixed little-endian offsets, so writing back a parsed record reproduces every field it
 * holds, and bytes with no field come back as zero. IsPlausible is a separate, cheaper gate that a
 * caller can run on raw bytes before Parse. NvmeErrorLogSummary works on its own over a buffer of
 * 64-byte entries.
 */
using System.Buffers.Binary;

namespace DiskGuard.Core.Smart;

/// <summary>Parsed subset of the NVMe controller health information log.</summary>
public sealed record NvmeHealthLog
{
    public const int Size = 512;
    /// <summary>
    /// Equals 512,000, so multiplying a DataUnitsRead of 2 by it gives 1,024,000.
    /// </summary>
    public const long DataUnitBytes = 1000 * 512;

    public NvmeCriticalWarning CriticalWarning { get; init; }
    public ushort CompositeTemperatureKelvin { get; init; }
    public byte AvailableSpare { get; init; }
    public byte AvailableSpareThreshold { get; init; }
    public byte PercentageUsed { get; init; }
    public byte EnduranceGroupCriticalWarning { get; init; }
    public UInt128 DataUnitsRead { get; init; }
    public UInt128 DataUnitsWritten { get; init; }
    public UInt128 HostReadCommands { get; init; }
    public UInt128 HostWriteCommands { get; init; }
    public UInt128 ControllerBusyTimeMinutes { get; init; }
    public UInt128 PowerCycles { get; init; }
    public UInt128 PowerOnHours { get; init; }
    public UInt128 UnsafeShutdowns { get; init; }
    public UInt128 MediaErrors { get; init; }
    public UInt128 ErrorLogEntries { get; init; }
    public uint WarningTemperatureTimeMinutes { get; init; }
    public uint CriticalTemperatureTimeMinutes { get; init; }
    /// <summary>
    /// Defaults to eight zero readings, so a record built without sensors still writes zeros to the
    /// sensor area in ToBytes.
    /// </summary>
    public IReadOnlyList<ushort> TemperatureSensorsKelvin { get; init; } = new ushort[8];
    public uint ThermalTransitionCount1 { get; init; }
    public uint ThermalTransitionCount2 { get; init; }
    public uint ThermalTotalTime1Seconds { get; init; }
    public uint ThermalTotalTime2Seconds { get; init; }

    /// <summary>Returns whether bytes already read from the log page look like an active controller log.</summary>
    public static bool IsPlausible(ReadOnlySpan<byte> p)
    {
        // Only the first 512 bytes are inspected, and a page that is all zero there is rejected.
        if (p.Length < Size || !p[..Size].ContainsAnyExcept((byte)0))
        {
            return false;
        }

        var composite = BinaryPrimitives.ReadUInt16LittleEndian(p[1..]);
        // Rejects a page if either of the top two bits of byte 0 is set, if AvailableSpare or its
        // threshold is above 100, or if the composite temperature is outside 200 to 400. For
        // example, 300 passes and 0 fails.
        return (p[0] & 0xC0) == 0
            && p[3] <= 100
            && p[4] <= 100
            && composite is >= 200 and <= 400;
    }

    public static NvmeHealthLog Parse(ReadOnlySpan<byte> p)
    {
        if (p.Length < Size)
        {
            throw new ArgumentException("NVMe SMART/Health log must be 512 bytes.", nameof(p));
        }

        // Eight consecutive 16-bit readings fill bytes 200 to 215. Any bytes past 512 in a longer
        // buffer are ignored.
        var sensors = new ushort[8];
        for (var i = 0; i < sensors.Length; i++)
        {
            sensors[i] = BinaryPrimitives.ReadUInt16LittleEndian(p[(200 + i * 2)..]);
        }

        // CriticalWarning keeps all eight bits of byte 0 through the enum cast, whatever flags the
        // enum names. Bytes 7 to 31 and 232 to 511 are not read.
        return new NvmeHealthLog
        {
            CriticalWarning = (NvmeCriticalWarning)p[0],
            CompositeTemperatureKelvin = BinaryPrimitives.ReadUInt16LittleEndian(p[1..]),
            AvailableSpare = p[3],
            AvailableSpareThreshold = p[4],
            PercentageUsed = p[5],
            EnduranceGroupCriticalWarning = p[6],
            DataUnitsRead = U128(p, 32),
            DataUnitsWritten = U128(p, 48),
            HostReadCommands = U128(p, 64),
            HostWriteCommands = U128(p, 80),
            ControllerBusyTimeMinutes = U128(p, 96),
            PowerCycles = U128(p, 112),
            PowerOnHours = U128(p, 128),
            UnsafeShutdowns = U128(p, 144),
            MediaErrors = U128(p, 160),
            ErrorLogEntries = U128(p, 176),
            WarningTemperatureTimeMinutes = BinaryPrimitives.ReadUInt32LittleEndian(p[192..]),
            CriticalTemperatureTimeMinutes = BinaryPrimitives.ReadUInt32LittleEndian(p[196..]),
            TemperatureSensorsKelvin = sensors,
            ThermalTransitionCount1 = BinaryPrimitives.ReadUInt32LittleEndian(p[216..]),
            ThermalTransitionCount2 = BinaryPrimitives.ReadUInt32LittleEndian(p[220..]),
            ThermalTotalTime1Seconds = BinaryPrimitives.ReadUInt32LittleEndian(p[224..]),
            ThermalTotalTime2Seconds = BinaryPrimitives.ReadUInt32LittleEndian(p[228..]),
        };
    }

    public byte[] ToBytes()
    {
        var p = new byte[Size];
        p[0] = (byte)CriticalWarning;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(1), CompositeTemperatureKelvin);
        p[3] = AvailableSpare;
        p[4] = AvailableSpareThreshold;
        p[5] = PercentageUsed;
        p[6] = EnduranceGroupCriticalWarning;
        WriteU128(p, 32, DataUnitsRead);
        WriteU128(p, 48, DataUnitsWritten);
        WriteU128(p, 64, HostReadCommands);
        WriteU128(p, 80, HostWriteCommands);
        WriteU128(p, 96, ControllerBusyTimeMinutes);
        WriteU128(p, 112, PowerCycles);
        WriteU128(p, 128, PowerOnHours);
        WriteU128(p, 144, UnsafeShutdowns);
        WriteU128(p, 160, MediaErrors);
        WriteU128(p, 176, ErrorLogEntries);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(192), WarningTemperatureTimeMinutes);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(196), CriticalTemperatureTimeMinutes);
        // Only the first eight sensor values are written, and a shorter list leaves the rest of
        // bytes 200 to 215 zero.
        for (var i = 0; i < 8 && i < TemperatureSensorsKelvin.Count; i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(200 + i * 2), TemperatureSensorsKelvin[i]);
        }
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(216), ThermalTransitionCount1);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(220), ThermalTransitionCount2);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(224), ThermalTotalTime1Seconds);
        BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(228), ThermalTotalTime2Seconds);
        return p;
    }

    /// <summary>
    /// Reads 16 bytes starting at offset. The 512-byte length check in Parse guarantees those bytes
    /// exist for every offset up to 176.
    /// </summary>
    private static UInt128 U128(ReadOnlySpan<byte> p, int offset) =>
        BinaryPrimitives.ReadUInt128LittleEndian(p[offset..]);

    private static void WriteU128(byte[] p, int offset, UInt128 value) =>
        BinaryPrimitives.WriteUInt128LittleEndian(p.AsSpan(offset), value);
}

/// <summary>Summary of the NVMe error-information log page.</summary>
public sealed record NvmeErrorLogSummary(int EntriesRead, int NonEmptyEntries, ulong HighestErrorCount)
{
    public const int EntrySize = 64;

    public static NvmeErrorLogSummary Parse(ReadOnlySpan<byte> p)
    {
        // Integer division drops a trailing partial entry, so 200 bytes give 3 entries and an
        // empty span gives all zeros.
        var entries = p.Length / EntrySize;
        var nonEmpty = 0;
        var highest = 0UL;
        for (var i = 0; i < entries; i++)
        {
            // The first eight bytes of each entry are read as its count. A count of zero marks the
            // entry as unused, and the largest nonzero count is kept.
            var count = BinaryPrimitives.ReadUInt64LittleEndian(p.Slice(i * EntrySize, 8));
            if (count != 0)
            {
                nonEmpty++;
                highest = Math.Max(highest, count);
            }
        }

        return new NvmeErrorLogSummary(entries, nonEmpty, highest);
    }
}
