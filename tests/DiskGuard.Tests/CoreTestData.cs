/*
 * Builders for the Core tests: ATA attributes, reports read back through the page parsers as the
 * providers read them, and plain drives.
 */
using DiskGuard.Core.Models;
using DiskGuard.Core.Smart;

namespace DiskGuard.Tests;

internal static class CoreTestData
{
    /// <summary>One ATA attribute with a little-endian 48-bit raw value.</summary>
    public static AtaSmartAttribute Attr(byte id, ulong raw, byte current = 100, byte threshold = 0, ushort flags = 0) => new()
    {
        Id = id,
        Flags = flags,
        Current = current,
        Worst = current,
        Threshold = threshold,
        RawBytes = BitConverter.GetBytes(raw)[..6],
    };

    /// <summary>An ATA report whose attributes went through the data and threshold pages.</summary>
    public static SmartReport AtaReport(params AtaSmartAttribute[] attributes)
    {
        var (data, thresholds) = AtaSmartParser.BuildPages(attributes);
        return new SmartReport { Source = DataSourceKind.AtaSmart, SourceDetail = "test", Ata = AtaSmartParser.Parse(data, thresholds) };
    }

    /// <summary>An NVMe report whose health log went through its 512-byte page.</summary>
    public static SmartReport NvmeReport(NvmeHealthLog log, DriveIdentity? identity = null) => new()
    {
        Source = DataSourceKind.NvmeLogPage,
        SourceDetail = "test",
        Nvme = NvmeHealthLog.Parse(log.ToBytes()),
        Identity = identity,
    };

    public static NvmeHealthLog HealthyNvme => new()
    {
        CompositeTemperatureKelvin = 313,
        AvailableSpare = 100,
        AvailableSpareThreshold = 10,
        PercentageUsed = 1,
        DataUnitsRead = 2_000_000,
        DataUnitsWritten = 4_000_000,
        PowerCycles = 300,
        PowerOnHours = 2000,
    };

    public static PhysicalDrive Drive(BusKind bus, MediaKind media, InterfaceLink? link = null) => new()
    {
        Index = 0,
        DevicePath = @"\\.\PhysicalDrive0",
        Model = "Test Drive",
        SerialNumber = "S1",
        Bus = bus,
        Media = media,
        Identity = link is null ? null! : new DriveIdentity { Model = "Test Drive", SerialNumber = "S1", Link = link },
    };
}
