/*
 * Turns one PhysicalDrive's reported link speed, TRIM flag, partitions, write-cache flag and
 * volume usage into a flat list of ConfigFinding records. Each record holds a kind, a severity and
 * only the detail fields that kind needs. Check is stateless and always runs its checks in the
 * same order, so findings come out grouped: link, TRIM, partitions, cache, then full volumes. The
 * nullable drive flags are compared with false, so an unknown value never produces a finding.
 */
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Models;

namespace DiskGuard.Core.Health;

/// <summary>
/// Each detail property stays null unless its kind fills it: Current/Maximum for link findings,
/// PartitionNumber/OffsetBytes for misalignment, and Volume/Percent for a nearly full SSD.
/// </summary>
public sealed record ConfigFinding(FindingKind Kind, Severity Severity)
{
    public string? Current { get; init; }
    public string? Maximum { get; init; }
    public int? PartitionNumber { get; init; }
    public long? OffsetBytes { get; init; }
    public string? Volume { get; init; }
    public double? Percent { get; init; }
}

/// <summary>
/// Configuration health. Informational by default; warnings unless physical
/// evidence shows unnecessary wear. No penalty for cache/TRIM features unsupported by the hardware.
/// </summary>
public static class ConfigurationChecker
{
    /// <summary>The "high fixed-disk used percentage".</summary>
    public const double NearlyFullPercent = 90.0;

    public static IReadOnlyList<ConfigFinding> Check(PhysicalDrive drive)
    {
        var results = new List<ConfigFinding>();
        // An NVMe bus counts as solid state even when Media is not reported as Ssd.
        bool solidState = drive.Media == MediaKind.Ssd || drive.Bus == BusKind.Nvme;

        // Speed shortfall
        var link = drive.Identity?.Link;
        if (link is not null && link.IsDegraded)
        {
            // A PCIe link always maps to PcieLinkReduced, whatever the bus. Any other degraded link
            // maps to SataLinkBelowMaxUsb on USB and to SataLinkBelowMax otherwise.
            var kind = link.Kind == LinkKind.Pcie ? FindingKind.PcieLinkReduced
                     : drive.Bus == BusKind.Usb ? FindingKind.SataLinkBelowMaxUsb
                     : FindingKind.SataLinkBelowMax;
            // Only the USB bridge case is lowered to Watch. The other two kinds are Caution.
            results.Add(new ConfigFinding(kind, kind == FindingKind.SataLinkBelowMaxUsb ? Severity.Watch : Severity.Caution)
            {
                Current = link.CurrentLabel,
                Maximum = link.MaxLabel
            });
        }

        // TRIM explicitly off on a *fixed* SSD
        if (solidState && drive.TrimEnabled == false && drive.Bus != BusKind.Usb)
        {
            // An off flag behind a USB enclosure is not actionable.
            results.Add(new ConfigFinding(FindingKind.TrimDisabled, Severity.Watch));
        }

        // Partition boundary misalignment
        foreach (var partition in drive.Partitions.Where(p => p.Length > 0 && !p.IsAligned4K))
        {
            // Zero-length partitions are filtered out above, and each remaining misaligned
            // partition adds its own finding.
            results.Add(new ConfigFinding(FindingKind.PartitionMisaligned, Severity.Watch)
            {
                PartitionNumber = partition.Number,
                OffsetBytes = partition.StartingOffset
            });
        }

        // Write caching disabled
        if (drive.WriteCacheEnabled == false)
        {
            // Both variants are Info. A drive that is removable or on USB gets the removable kind.
            results.Add(drive.IsRemovable || drive.Bus == BusKind.Usb
                ? new ConfigFinding(FindingKind.WriteCacheDisabledRemovable, Severity.Info)
                : new ConfigFinding(FindingKind.WriteCacheDisabled, Severity.Info));
        }

        // Fixed-SSD nearly full (corroborates endurance; never an emergency alone)
        if (solidState)
        {
            // Volumes with no mount points are skipped.
            foreach (var volume in drive.Volumes.Where(v => v.MountPoints.Count > 0))
            {
                // A null UsedPercent is skipped, and the test is strictly greater than, so exactly
                // 90.0 gives no finding while 93.47 is recorded as 93.5.
                if (volume.UsedPercent is { } used && used > NearlyFullPercent)
                {
                    // The volume name falls back from the first drive letter to the first mount
                    // point, then to the label.
                    results.Add(new ConfigFinding(FindingKind.SsdNearlyFull, Severity.Watch)
                    {
                        Volume = volume.DriveLetters.FirstOrDefault() ?? volume.MountPoints.FirstOrDefault() ?? volume.Label,
                        Percent = Math.Round(used, 1)
                    });
                }
            }
        }

        return results;
    }
}
