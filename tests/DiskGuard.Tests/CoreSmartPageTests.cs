/*
 * The ATA and NVMe page parsers: the pages the providers read, and the checks that keep a foreign
 * or empty buffer from being read as health data.
 */
using System.Buffers.Binary;
using System.Text;
using DiskGuard.Core.Smart;
using Xunit;
using static DiskGuard.Tests.CoreTestData;

namespace DiskGuard.Tests;

public class CoreSmartPageTests
{
    [Fact]
    public void AtaPages_RoundTripThroughParse()
    {
        // The second raw value uses all 48 raw bits, so truncation to fewer bits would show up in
        // the comparison.
        AtaSmartAttribute[] attributes = [Attr(5, 7, current: 98, threshold: 36, flags: 0x33), Attr(194, 0x3200_0014_0028)];

        // BuildPages writes a data page and a threshold page that Parse reads back into the same
        // attributes.
        var (data, thresholds) = AtaSmartParser.BuildPages(attributes);
        var parsed = AtaSmartParser.Parse(data, thresholds);

        Assert.True(AtaSmartParser.IsValidPage(data) && AtaSmartParser.IsValidPage(thresholds));
        Assert.Equal(attributes.Select(a => (a.Id, a.Flags, a.Current, a.Worst, a.Threshold, a.Raw48)),
            parsed.Select(a => (a.Id, a.Flags, a.Current, a.Worst, a.Threshold, a.Raw48)));
        // Flags 0x33 has bit 0 set, the ATA pre-failure bit.
        Assert.True(parsed[0].IsPrefailure);
        Assert.Equal(7UL, parsed[0].Raw48);
    }

    [Fact]
    public void AtaPages_ChecksumAndLengthRules()
    {
        var (data, _) = AtaSmartParser.BuildPages([Attr(9, 100)]);
        // The clone keeps the original page valid for the checks below.
        var broken = (byte[])data.Clone();
        broken[10] ^= 0xFF;

        Assert.False(AtaSmartParser.IsValidPage(broken));
        // A zero-filled page is rejected even though its bytes sum to zero, so validity takes more
        // than the checksum.
        Assert.False(AtaSmartParser.IsValidPage(new byte[512]));
        Assert.False(AtaSmartParser.IsValidPage(data.AsSpan(0, 511)));
        // A threshold page too short to read leaves every threshold unknown.
        Assert.Null(Assert.Single(AtaSmartParser.Parse(data, [])).Threshold);
        // A data page too short to hold the attribute table throws instead of returning partial
        // data.
        Assert.Throws<ArgumentException>(() => AtaSmartParser.Parse(data.AsSpan(0, 100), []));
    }

    [Fact]
    public void NvmeHealthLog_RoundTripsEveryField()
    {
        // A maximal 128-bit MediaErrors value and zero sensors between set ones test that every
        // field keeps its position and width.
        var log = HealthyNvme with
        {
            CriticalWarning = NvmeCriticalWarning.ReadOnlyMode,
            MediaErrors = UInt128.MaxValue,
            WarningTemperatureTimeMinutes = 7,
            TemperatureSensorsKelvin = [300, 301, 0, 0, 0, 0, 0, 302],
            ThermalTotalTime2Seconds = 9,
        };

        var bytes = log.ToBytes();
        var parsed = NvmeHealthLog.Parse(bytes);

        Assert.True(NvmeHealthLog.IsPlausible(bytes));
        Assert.Equal(log.TemperatureSensorsKelvin, parsed.TemperatureSensorsKelvin);
        // The sensor array is swapped back before comparing because record equality compares
        // arrays by reference.
        Assert.Equal(log, parsed with { TemperatureSensorsKelvin = log.TemperatureSensorsKelvin });
        // Writing the parsed log again gives the exact same bytes.
        Assert.Equal(bytes, parsed.ToBytes());
    }

    [Theory]
    [InlineData(0, 100, 10, 313, true)]
    [InlineData(0x40, 100, 10, 313, false)] // reserved warning bits set
    [InlineData(0, 101, 10, 313, false)]    // spare over 100 %
    [InlineData(0, 100, 10, 0, false)]      // no temperature
    [InlineData(0, 100, 10, 401, false)]
    public void NvmeHealthLog_PlausibilityGate(byte warning, byte spare, byte threshold, ushort kelvin, bool plausible)
    {
        var log = new NvmeHealthLog { CriticalWarning = (NvmeCriticalWarning)warning, AvailableSpare = spare, AvailableSpareThreshold = threshold, CompositeTemperatureKelvin = kelvin, PowerCycles = 1 };

        Assert.Equal(plausible, NvmeHealthLog.IsPlausible(log.ToBytes()));
        // A zero-filled page is never plausible.
        Assert.False(NvmeHealthLog.IsPlausible(new byte[512]));
        Assert.Throws<ArgumentException>(() => NvmeHealthLog.Parse(new byte[511]));
    }

    [Fact]
    public void NvmeSelfTestLog_ParsesRunningTestAndUsedEntries()
    {
        // 563 bytes is rejected below; the page holds a 4-byte header and 20 entries of 28 bytes,
        // 564 bytes in all.
        var page = new byte[NvmeSelfTestLog.Size];
        page[0] = 0x11; // high nibble reserved, short test running
        // The top bit is masked off, leaving a completion of 40 %.
        page[1] = 0x80 | 40;
        // Every slot starts out unused; the parse drops slots marked this way.
        for (var i = 0; i < 20; i++)
            page[4 + i * 28] = 0x0F;
        var e0 = page.AsSpan(4, 28);
        e0[0] = 0x27; // extended test, failed in segment
        e0[1] = 3;
        // This bit marks the LBA as valid, so 5678 is read; the third slot lacks it and gets a
        // null LBA.
        e0[2] = 0x02;
        BinaryPrimitives.WriteUInt64LittleEndian(e0[4..], 1234);
        BinaryPrimitives.WriteUInt64LittleEndian(e0[16..], 5678);
        page[4 + 2 * 28] = 0x10; // short test passed, in the third slot
        BinaryPrimitives.WriteUInt64LittleEndian(page.AsSpan(4 + 2 * 28 + 16), 99); // LBA not marked valid

        var log = NvmeSelfTestLog.Parse(page);

        // Only the low nibble of the first byte gives the operation, so 0x11 reads as 1.
        Assert.Equal((1, 40), (log.CurrentOperation, log.CurrentCompletionPercent));
        // Used entries keep their slot order, and the unused second slot leaves no gap.
        Assert.Equal([
            new SelfTestEntry(SelfTestKind.Extended, SelfTestResult.FailedSegment, 1234, 3, 5678),
            new SelfTestEntry(SelfTestKind.Short, SelfTestResult.Passed, 0, 0, null)], log.Entries);
        Assert.Throws<ArgumentException>(() => NvmeSelfTestLog.Parse(page.AsSpan(0, 563)));
    }

    [Fact]
    public void NvmeIdentify_ParsesControllerAndNamespace()
    {
        var id = new byte[4096];
        // The serial's space padding is trimmed away.
        Encoding.ASCII.GetBytes("SN123               ").CopyTo(id, 4);
        Encoding.ASCII.GetBytes("Samsung SSD 980 PRO 1TB".PadRight(40)).CopyTo(id, 24);
        Encoding.ASCII.GetBytes("5B2QGXA7").CopyTo(id, 64);
        // The version word holds major, minor and tertiary numbers; a zero tertiary is left out,
        // giving "NVMe 1.4".
        BinaryPrimitives.WriteUInt32LittleEndian(id.AsSpan(80), 0x00010400);
        BinaryPrimitives.WriteUInt16LittleEndian(id.AsSpan(256), 0x0010);
        // The stored value counts from zero, so 63 reads as a capacity of 64 entries.
        id[262] = 63;
        // No critical temperature is written, so CriticalTemperatureKelvin stays null.
        BinaryPrimitives.WriteUInt16LittleEndian(id.AsSpan(266), 355);
        BinaryPrimitives.WriteUInt128LittleEndian(id.AsSpan(280), 1_000_204_886_016);
        id[520] = 0x04;
        var ns = new byte[4096];
        BinaryPrimitives.WriteUInt64LittleEndian(ns, 1_953_525_168);
        // Format index 1 points at the descriptor at byte 132, whose data-size byte 9 means blocks
        // of 2^9 = 512 bytes.
        ns[26] = 1;
        ns[128 + 4 + 2] = 9;

        var d = NvmeIdentifyParser.Parse(id);

        Assert.True(NvmeIdentifyParser.IsPlausible(id));
        Assert.Equal(("Samsung SSD 980 PRO 1TB", "SN123", "5B2QGXA7", "NVMe 1.4"), (d.Model, d.SerialNumber, d.Firmware, d.Standard));
        Assert.Equal((1_000_204_886_016L, 1, 355, (int?)null, 64, true), (d.CapacityBytes, d.RotationRate, d.WarningTemperatureKelvin, d.CriticalTemperatureKelvin, d.ErrorLogEntryCapacity, d.SupportsSelfTest));
        // The size is the namespace's block count times 512.
        Assert.Equal(1_953_525_168L * 512, NvmeIdentifyParser.NamespaceSizeBytes(ns));
        // An all-zero identify buffer is not plausible, and an all-zero namespace yields no size.
        Assert.False(NvmeIdentifyParser.IsPlausible(new byte[4096]));
        Assert.Null(NvmeIdentifyParser.NamespaceSizeBytes(new byte[4096]));
        Assert.Equal("NVMe 1.3.1", NvmeIdentifyParser.VersionLabel(0x00010301));
    }

    [Fact]
    public void NvmeErrorLog_CountsUsedEntries()
    {
        // Four 64-byte entries plus 10 trailing bytes: the trailing bytes do not make a fifth
        // entry.
        var page = new byte[64 * 4 + 10];
        BinaryPrimitives.WriteUInt64LittleEndian(page.AsSpan(64), 17);
        BinaryPrimitives.WriteUInt64LittleEndian(page.AsSpan(192), 5);

        // Four slots in all and two with a non-zero error count; 17 is reported, the larger count,
        // which also sits in the earlier slot.
        Assert.Equal(new NvmeErrorLogSummary(4, 2, 17), NvmeErrorLogSummary.Parse(page));
    }
}
