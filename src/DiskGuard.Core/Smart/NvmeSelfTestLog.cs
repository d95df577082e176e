/*
 * Decodes the NVMe Device Self-test log page into the state of the running test and a list of past
 * test results. Parse walks twenty fixed-size entries and skips unused slots. For each remaining
 * entry it splits the status byte into a test kind and a result code, which MapResult turns into a
 * SelfTestResult.
 */
using System.Buffers.Binary;

namespace DiskGuard.Core.Smart;

public enum SelfTestKind : byte { Short = 0x1, Extended = 0x2, VendorSpecific = 0xE, Other = 0xF }

public sealed record SelfTestEntry(
    SelfTestKind Kind, SelfTestResult Result, ulong PowerOnHours, byte SegmentNumber, ulong? FailingLba);

/// <summary>Device Self-test Log page (LID 06h).</summary>
public sealed record NvmeSelfTestLog(
    byte CurrentOperation,
    byte CurrentCompletionPercent,
    IReadOnlyList<SelfTestEntry> Entries) // up to 20
{
    public const int Size = 564;
    private const int EntryCount = 20, EntrySize = 28;

    public static NvmeSelfTestLog Parse(ReadOnlySpan<byte> p)
    {
        if (p.Length < Size) { throw new ArgumentException("NVMe self-test log must be 564 bytes.", nameof(p)); }
        var entries = new List<SelfTestEntry>();
        for (int i = 0; i < EntryCount; i++)
        {
            // Entries follow a 4-byte header: entry 19 starts at 4 + 19 × 28 = 536 and ends at
            // 564, the page size.
            var e = p.Slice(4 + i * EntrySize, EntrySize);
            byte resultCode = e[0];
            int result = resultCode & 0x0F;
            // Skipped entries leave the list shorter than twenty, still in page order.
            if (result == 0xF) { continue; } // unused entry
            var kind = (resultCode >> 4) switch { 0x1 => SelfTestKind.Short, 0x2 => SelfTestKind.Extended, 0xE => SelfTestKind.VendorSpecific, _ => SelfTestKind.Other };
            // Bit 1 of byte 2 marks the failing LBA field as valid; otherwise the LBA is null.
            ulong? lba = (e[2] & 0x02) != 0 ? BinaryPrimitives.ReadUInt64LittleEndian(e.Slice(16, 8)) : null;
            entries.Add(new SelfTestEntry(kind, MapResult(result), BinaryPrimitives.ReadUInt64LittleEndian(e.Slice(4, 8)), e[1], lba));
        }
        // The low nibble of byte 0 is the current operation, and the low seven bits of byte 1 are
        // its percent complete.
        return new NvmeSelfTestLog((byte)(p[0] & 0x0F), (byte)(p[1] & 0x7F), entries);
    }

    /// <summary>
    /// Codes 0xA to 0xE fall to Other, and 0xF never arrives because Parse skips it.
    /// </summary>
    private static SelfTestResult MapResult(int code) => code switch
    {
        0x0 => SelfTestResult.Passed,
        0x1 => SelfTestResult.Aborted,
        0x2 => SelfTestResult.AbortedByReset,
        0x3 => SelfTestResult.AbortedByNamespaceRemoval,
        0x4 => SelfTestResult.AbortedByFormat,
        0x5 => SelfTestResult.FatalError,
        0x6 => SelfTestResult.FailedUnknownSegment,
        0x7 => SelfTestResult.FailedSegment,
        0x8 => SelfTestResult.AbortedUnknown,
        0x9 => SelfTestResult.AbortedSanitize,
        _ => SelfTestResult.Other,
    };
}
