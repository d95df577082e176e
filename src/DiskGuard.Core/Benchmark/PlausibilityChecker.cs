/*
 * Decides whether a drive's sequential read median is implausibly low by choosing one yardstick
 * from the drive's media, bus and reported link, turning it into a floor in MB/s, and comparing
 * against it. Only when the result falls below that floor does it gather possible causes from the
 * link state, the conditions seen during the run, the record's write runs and the bus. It keeps no
 * state; Check calls the lane and SATA rate tables and HasWriteCliff.
 */
using DiskGuard.Core.Models;

namespace DiskGuard.Core.Benchmark;

/// <summary>
/// Compares a sequential read result against what the drive's own report says
/// it can do, so that a result far below the bus is shown as such instead of
/// being weighed against an expectation that was never real.
///
/// The check is deliberately one-sided: only the shortfall is flagged.
/// </summary>
public static class PlausibilityChecker
{
    /// <summary>
    /// Share of the negotiated PCIe link rate below which a large sequential
    /// read is treated as implausible.
    /// </summary>
    public const double PcieMinimumShare = 0.35;

    /// <summary>
    /// Share of the SATA link rate below which a sequential read is treated
    /// as implausible.
    /// </summary>
    public const double SataMinimumShare = 0.6;

    /// <summary>
    /// Conservative floor for a spinning disk.
    /// </summary>
    public const double HardDiskMinimumMBps = 60;

    /// <summary>
    /// Conservative floor for a USB-attached SSD, which almost never reports
    /// a link rate at all.
    /// </summary>
    public const double UsbSsdMinimumMBps = 250;

    /// <summary>Effective data rate of one PCIe lane, in MB/s, for the given generation.</summary>
    public static double PcieLaneMBps(int generation) => generation switch
    {
        1 => 250,
        2 => 500,
        3 => 985,
        4 => 1969,
        5 => 3938,
        6 => 7877,
        _ => 0,
    };

    /// <summary>Effective data rate of one SATA link, in MB/s, for the given generation.</summary>
    public static double SataMBps(int generation) => generation switch
    {
        1 => 150,
        2 => 300,
        3 => 600,
        _ => 0,
    };

    /// <param name="drive">The drive being interpreted.</param>
    /// <param name="record">The persisted measurement.</param>
    /// <param name="conditions">What the drive reported during the run.</param>
    public static PlausibilityResult Check(
        PhysicalDrive drive, BenchmarkRecord record, BenchmarkConditions conditions)
    {
        // Only the sequential read cell is judged; without it, or with no runs in it, the result
        // carries Basis None and a measured speed of 0.
        var read = record.Find(BenchmarkKind.Seq1MQ8T1, IoDirection.Read);
        if (read == null || read.Runs.Count == 0)
        {
            return new PlausibilityResult { Basis = ExpectationBasis.None };
        }

        double measured = read.Median.MegabytesPerSecond;
        var link = drive.Identity?.Link;

        // A drive that reports no rotation rate at all (a USB bridge with no
        // ATA identify page) is not treated as a spinning disk.
        bool isSpinning = drive.Media == MediaKind.Hdd
            || drive.Identity?.RotationRate is > 1;

        // Case order decides the yardstick: a spinning disk takes the 60 MB/s floor even on a SATA
        // link, keeping only the label, while an NVMe drive of unknown media still reaches the
        // link cases. A PCIe 4.0 x4 link gives 1969 × 4 = 7876 MB/s and a floor of about 2757;
        // SATA generation 3 gives 600 and a floor of 360. A generation outside the tables yields a
        // floor of 0, which no measurement falls below, and a PCIe link missing its generation or
        // lanes falls through to None.
        var (basis, label, reported, floor) = (link, isSpinning, drive.Bus) switch
        {
            (_, true, _) => (ExpectationBasis.HardDisk, link?.CurrentLabel, (double?)null, (double?)HardDiskMinimumMBps),

            (_, false, BusKind.Usb) when drive.Media == MediaKind.Ssd =>
                (ExpectationBasis.UsbSsd, (string?)null, (double?)null, (double?)UsbSsdMinimumMBps),

            // Unknown media off the NVMe bus: nothing reasonable to assume.
            (_, _, not BusKind.Nvme) when drive.Media == MediaKind.Unknown =>
                (ExpectationBasis.None, (string?)null, (double?)null, (double?)null),

            ({ Kind: LinkKind.Pcie, CurrentGeneration: int generation, CurrentLanes: int lanes }, _, _) => (ExpectationBasis.PcieLink,
                link!.CurrentLabel,
                (double?)(PcieLaneMBps(generation) * lanes),
                (double?)(PcieLaneMBps(generation) * lanes * PcieMinimumShare)),

            ({ Kind: LinkKind.Sata, CurrentGeneration: int generation }, _, _) => (ExpectationBasis.SataLink,
                link!.CurrentLabel,
                (double?)SataMBps(generation),
                (double?)(SataMBps(generation) * SataMinimumShare)),

            // No usable report: say nothing rather than compare against a
            // guess about what the drive is.
            _ => (ExpectationBasis.None, (string?)null, (double?)null, (double?)null),
        };

        // Covers both the None cases and any basis whose floor is missing; the measured speed is
        // still returned.
        if (basis == ExpectationBasis.None || floor is not { } minimum)
        {
            return new PlausibilityResult { Basis = ExpectationBasis.None, MeasuredMBps = measured };
        }

        // The comparison is strict: with a floor of 360, a median of exactly 360 is not below.
        bool below = measured < minimum;
        // Causes stay empty for a result that meets the floor; when it falls below, they are added
        // in this fixed order.
        var causes = new List<PlausibilityCause>();

        if (below)
        {
            // Comparing to true also covers a null link, which adds nothing.
            if (link?.IsDegraded == true)
            {
                causes.Add(PlausibilityCause.ReducedLink);
            }

            // Without a reported throttle, heat is only asserted when a
            // warning threshold is known and was reached.
            if (conditions.ThrottlingReported
                || (conditions.MaxTemperatureCelsius is int temperature
                    && conditions.WarningTemperatureCelsius is int limit
                    && temperature >= limit))
            {
                causes.Add(PlausibilityCause.ThermalThrottling);
            }

            // Fullness must be strictly above 85 percent; an unmeasured value (null) adds nothing.
            if (conditions.VolumeUsedPercent is > 85)
            {
                causes.Add(PlausibilityCause.NearlyFull);
            }

            // The write matrix, not the read, is where a post-cache fall
            // shows; it only applies to drives that are not spinning disks.
            if (!isSpinning && HasWriteCliff(record))
            {
                causes.Add(PlausibilityCause.SlcCacheExhausted);
            }

            // The bus alone decides this cause, whatever basis was chosen.
            if (drive.Bus == BusKind.Usb)
            {
                causes.Add(PlausibilityCause.UsbAdapter);
            }

            // Added whenever the result is below the floor, so a below-expectation result never
            // has an empty causes list.
            causes.Add(PlausibilityCause.BackgroundActivity);
        }

        return new PlausibilityResult
        {
            Basis = basis,
            InterfaceLabel = label,
            InterfaceMaxMBps = reported,
            ExpectedMinimumMBps = minimum,
            MeasuredMBps = measured,
            IsBelowExpectation = below,
            Causes = causes,
        };
    }

    /// <summary>
    /// Whether any write run shows the drive settling to under half what it
    /// measured at the start, the shape a dynamic cache running out mid-run
    /// produces. It is a write-side observation, used to annotate a read
    /// result that looked slow.
    /// </summary>
    public static bool HasWriteCliff(BenchmarkRecord record)
    {
        // Only the sequential write cell is inspected; a record without one shows no cliff.
        var write = record.Find(BenchmarkKind.Seq1MQ8T1, IoDirection.Write);
        if (write == null)
        {
            return false;
        }

        // A run counts when its first-quarter speed is positive and its last-quarter speed is
        // under half of it: 2000 then 900 qualifies, while 2000 then 1000 does not. Runs missing
        // either value are ignored, and an empty run list gives false.
        return write.Runs.Any(r =>
            r.FirstQuarterMBps is > 0 &&
            r.LastQuarterMBps is { } last && r.FirstQuarterMBps is { } first && last < first * 0.5);
    }
}
