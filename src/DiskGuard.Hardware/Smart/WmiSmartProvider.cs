/*
 * The last resort for any drive: the storage reliability counters that Windows keeps per physical
 * disk (MSFT_StorageReliabilityCounter, reached from MSFT_PhysicalDisk by its disk number). They
 * give temperature, wear, power-on hours, cycle and error counts and latencies, but no attributes.
 */
using System.Management;
using System.Runtime.InteropServices;
using DiskGuard.Core.Smart;

namespace DiskGuard.Hardware.Smart;

public sealed class WmiSmartProvider : ISmartProvider
{
    private const string Scope = @"root\Microsoft\Windows\Storage";

    public string Name => "WMI";

    public bool CanHandle(DriveContext drive) => true;

    public SmartReadResult Read(DriveContext drive)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(Scope,
                $"SELECT * FROM MSFT_PhysicalDisk WHERE DeviceId = '{drive.DiskNumber}'");
            using ManagementObjectCollection disks = searcher.Get();
            foreach (ManagementObject disk in disks)
            {
                using (disk)
                using (ManagementObjectCollection related = disk.GetRelated("MSFT_StorageReliabilityCounter"))
                {
                    foreach (ManagementBaseObject counter in related)
                    {
                        using (counter)
                        {
                            WmiReliabilityCounters values = Map(counter);
                            if (values.HasAnyValue)
                            {
                                return SmartReadResult.Ok(new SmartReport
                                {
                                    Source = DataSourceKind.WmiFallback,
                                    SourceDetail = "MSFT_StorageReliabilityCounter",
                                    Wmi = values,
                                });
                            }
                        }
                    }
                }
            }

            return SmartReadResult.Fail("No storage reliability counters for this disk.");
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException)
        {
            return SmartReadResult.Fail($"WMI: {ex.Message}");
        }
    }

    private static WmiReliabilityCounters Map(ManagementBaseObject c) => new()
    {
        TemperatureCelsius = (int?)U(c, "Temperature"),
        TemperatureMaxCelsius = (int?)U(c, "TemperatureMax"),
        WearPercent = (int?)U(c, "Wear"),
        PowerOnHours = U(c, "PowerOnHours"),
        StartStopCycleCount = U(c, "StartStopCycleCount"),
        LoadUnloadCycleCount = U(c, "LoadUnloadCycleCount"),
        ReadErrorsTotal = U(c, "ReadErrorsTotal"),
        ReadErrorsCorrected = U(c, "ReadErrorsCorrected"),
        ReadErrorsUncorrected = U(c, "ReadErrorsUncorrected"),
        WriteErrorsTotal = U(c, "WriteErrorsTotal"),
        WriteErrorsCorrected = U(c, "WriteErrorsCorrected"),
        WriteErrorsUncorrected = U(c, "WriteErrorsUncorrected"),
        ReadLatencyMaxMs = U(c, "ReadLatencyMax"),
        WriteLatencyMaxMs = U(c, "WriteLatencyMax"),
        FlushLatencyMaxMs = U(c, "FlushLatencyMax"),
    };

    /// <summary>The counters are unsigned integers of various widths; an absent value is null.</summary>
    private static ulong? U(ManagementBaseObject o, string name) => o[name] is { } v ? Convert.ToUInt64(v) : null;
}
