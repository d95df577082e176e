/*
 * Decodes the ATA side of drive self-tests from buffers a caller has already read: the execution
 * status byte of the SMART data page (the running test and its remaining tenths) and the SMART
 * self-test log page (log address 06h) with its 21 circular descriptors. Parse returns the entries
 * newest first, as NvmeSelfTestLog does, and maps the status nibble to a SelfTestResult.
 */
using System.Buffers.Binary;

namespace DiskGuard.Core.Smart;

/// <summary>ATA SMART self-test execution status and self-test log (SMART READ LOG 06h).</summary>
public static class AtaSelfTestLog
{
    /// <summary>Offset of the self-test execution status byte in the SMART data page.</summary>
    public const int ExecutionStatusOffset = 363;
    private const int EntryCount = 21, EntrySize = 24, IndexOffset = 508;

    /// <summary>
    /// Reads the execution status byte of a SMART data page. The high nibble 0Fh means a test is
    /// running and the low nibble then holds the remaining work in tenths, so 0xF3 gives 70 %
    /// complete. Otherwise the high nibble is the result of the last test and the percent is null.
    /// </summary>
    public static (bool Running, int? PercentComplete, SelfTestResult LastResult) ExecutionStatus(ReadOnlySpan<byte> smartData)
    {
        if (smartData.Length < AtaSmartParser.PageSize)
        {
            throw new ArgumentException("SMART data page must be 512 bytes.", nameof(smartData));
        }

        byte status = smartData[ExecutionStatusOffset];
        var result = MapResult(status >> 4);
        return result == SelfTestResult.InProgress
            ? (true, 100 - Math.Min(10, status & 0x0F) * 10, result)
            : (false, null, result);
    }

    /// <summary>
    /// Walks the circular log back from the index byte (the most recent descriptor, 1-based; 0
    /// means an empty log) and stops at the first unused descriptor, so at most 21 entries come
    /// back, newest first.
    /// </summary>
    public static IReadOnlyList<SelfTestEntry> Parse(ReadOnlySpan<byte> log)
    {
        if (log.Length < AtaSmartParser.PageSize)
        {
            throw new ArgumentException("SMART self-test log must be 512 bytes.", nameof(log));
        }

        var entries = new List<SelfTestEntry>();
        int index = log[IndexOffset];
        if (index is 0 or > EntryCount)
        {
            return entries;
        }

        for (int n = 0; n < EntryCount; n++)
        {
            // Descriptor index - 1 is the newest; the walk wraps from the first to the last.
            int slot = ((index - 1 - n) % EntryCount + EntryCount) % EntryCount;
            var e = log.Slice(2 + slot * EntrySize, EntrySize);
            if (e[0] == 0)
            {
                break; // unused descriptor
            }

            var kind = (e[0] & 0x7F) switch { 0x01 => SelfTestKind.Short, 0x02 => SelfTestKind.Extended, _ => SelfTestKind.Other };
            var result = MapResult(e[1] >> 4);
            // The failing LBA is meaningful only for a test that failed; all ones means none.
            uint lba = BinaryPrimitives.ReadUInt32LittleEndian(e.Slice(5, 4));
            bool failed = (e[1] >> 4) is >= 3 and <= 8;
            entries.Add(new SelfTestEntry(kind, result, BinaryPrimitives.ReadUInt16LittleEndian(e.Slice(2, 2)), e[4],
                failed && lba != uint.MaxValue ? lba : null));
        }

        return entries;
    }

    /// <summary>Status nibble per ATA/ATAPI: 9h to 0Eh are reserved and fall to Other.</summary>
    private static SelfTestResult MapResult(int code) => code switch
    {
        0x0 => SelfTestResult.Passed,
        0x1 => SelfTestResult.Aborted,
        0x2 => SelfTestResult.AbortedByReset,
        0x3 => SelfTestResult.FatalError,
        0x4 => SelfTestResult.FailedUnknownSegment,
        0x5 => SelfTestResult.FailedElectrical,
        0x6 => SelfTestResult.FailedServo,
        0x7 => SelfTestResult.FailedRead,
        0x8 => SelfTestResult.FailedHandling,
        0xF => SelfTestResult.InProgress,
        _ => SelfTestResult.Other,
    };
}
