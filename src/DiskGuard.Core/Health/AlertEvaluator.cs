/*
 * Decides a drive's alerts from one scan's results, in a fixed order: one NewErrors alert per
 * new-errors factor, then at most one StatusWorsened alert, then at most one TemperatureHigh
 * alert. Only the temperature rule consults the caller's lastEvent lookup and clock; the other two
 * report on every call where their condition holds. Nothing is stored here, so the caller must
 * record alerts it emits for later lookups to see them.
 */
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Models;

namespace DiskGuard.Core.Health;

/// <summary>
/// Alert rules, pure over values the scan already produced: a clear status
/// worsening, new bad sectors, and an exceeded temperature limit. What this decides
/// here is only WHAT to say. The clock and the record of earlier events come from the
/// caller; temperature alerts are held back until <see cref="AlertLimits.TemperatureRepeat"/>
/// has passed since the same event, while status changes and new errors are always reported.
/// </summary>
public static class AlertEvaluator
{
    public static IReadOnlyList<DriveAlert> Evaluate(
        PhysicalDrive drive,
        HealthResult health,
        DriveMetrics metrics,
        HistoryContext previous,
        AlertLimits limits,
        DateTimeOffset now,
        Func<string, DateTimeOffset?> lastEvent)
    {
        var alerts = new List<DriveAlert>();
        string key = drive.HistoryKey;
        // Drive letters are joined with spaces. With no letters this is empty, and Build turns
        // that into null.
        string letters = string.Join(" ", drive.DriveLetters);

        // New bad sectors: every newly positive attribute, as the assessment reasoned it.
        foreach (HealthFactor factor in health.Factors.Where(f => f.Kind == FactorKind.NewErrors))
        {
            alerts.Add(Build(AlertKind.NewErrors) with
            {
                AttributeKey = factor.AttributeKey,
                AttributeId = factor.AttributeId,
                Delta = factor.Value,
            });
        }

        // Clear status worsening: both assessments known and the current one worse.
        if (previous.PreviousStatus is { } from
            && from != HealthStatus.Unknown
            && health.Status != HealthStatus.Unknown
            && health.Status > from)
        {
            // Relies on HealthStatus ordering worse states as larger values. An Unknown status on
            // either side never counts as worsening.
            alerts.Add(Build(AlertKind.StatusWorsened) with { From = from, To = health.Status });
        }

        // Temperature at the per-class limit (HDD vs SSD/NVMe), with the
        // quiet period between events.
        if (metrics.TemperatureCelsius is { } celsius)
        {
            // For example, an Hdd on Ata at 55 meets the default 55 limit and alerts, while an
            // NVMe drive at 69 stays under 70.
            int limit = drive.Media == MediaKind.Hdd && drive.Bus != BusKind.Nvme
                ? limits.HddTemperatureCelsius
                : limits.SsdTemperatureCelsius;
            if (celsius >= limit)
            {
                DriveAlert alert = Build(AlertKind.TemperatureHigh) with { Celsius = celsius, LimitCelsius = limit };
                // With no earlier event recorded, the alert is emitted at once. Otherwise it waits
                // until now minus the last event reaches the repeat interval.
                if (lastEvent(alert.EventKey) is not { } last || now - last >= limits.TemperatureRepeat)
                {
                    alerts.Add(alert);
                }
            }
        }

        return alerts;

        // A local function that captures the drive key, model and letters, so every alert from one
        // call carries the same identity.
        DriveAlert Build(AlertKind kind) => new(kind, key, drive.DisplayModel)
        {
            DriveLetters = letters.Length == 0 ? null : letters,
        };
    }
}
