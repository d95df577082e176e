/*
 * Alert vocabulary and thresholds. AlertKind says what happened. DriveAlert carries the drive
 * identity plus the fields that only one kind fills, and its EventKey is the string the evaluator
 * passes to the caller's last-event lookup. AlertLimits holds the per-class temperature limits and
 * the repeat interval that gate temperature alerts.
 */
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Models;

namespace DiskGuard.Core.Health;

/// <summary>What a notification is about.</summary>
public enum AlertKind
{
    /// <summary>The assessment clearly worsened (OK → Attention / Bad).</summary>
    StatusWorsened,

    /// <summary>New bad sectors appeared (a new-errors factor in the assessment).</summary>
    NewErrors,

    /// <summary>Temperature crossed the per-drive-class limit.</summary>
    TemperatureHigh,
}

/// <summary>
/// A decided alert. <see cref="EventKey"/> feeds the anti-spam gate
/// (at most one known event per drive and six hours) — identical for a value that
/// merely wobbles around the limit, different again for a new attribute or a
/// different status.
/// </summary>
public sealed record DriveAlert
{
    /// <summary>
    /// The constructor takes only the values every kind has; per-kind details are added with
    /// initializers or a with expression.
    /// </summary>
    public DriveAlert(AlertKind Kind, string DriveKey, string Model)
    {
        this.Kind = Kind;
        this.DriveKey = DriveKey;
        this.Model = Model;
    }

    public AlertKind Kind { get; init; }

    public string DriveKey { get; init; }

    public string Model { get; init; }

    /// <summary>Drive letters headline, e.g. "E:" — absent when the volume is not mounted.</summary>
    public string? DriveLetters { get; init; }

    /// <summary>
    /// From and To are set only for StatusWorsened, and To becomes part of its EventKey.
    /// </summary>
    public HealthStatus? From { get; init; }

    public HealthStatus? To { get; init; }

    /// <summary>
    /// Set only for NewErrors alerts. Since EventKey embeds it, two attributes turning positive
    /// give two distinct keys.
    /// </summary>
    public string? AttributeKey { get; init; }

    public string? AttributeId { get; init; }

    /// <summary>The value of the new-errors factor behind the alert.</summary>
    public long Delta { get; init; }

    /// <summary>
    /// Celsius and LimitCelsius are set only for TemperatureHigh. They do not enter EventKey, so
    /// every temperature alert shares one key.
    /// </summary>
    public int? Celsius { get; init; }

    public int? LimitCelsius { get; init; }

    /// <summary>
    /// The anti-spam key: the state the user already knows about this drive.
    /// Raw <see cref="AttributeKey"/> for new errors keeps language in the renderer;
    /// status events reuse the status name, temperature events share one
    /// key so jitter between 41 °C and 42 °C reports once.
    /// </summary>
    public string EventKey => Kind switch
    {
        AlertKind.StatusWorsened => $"status:{To}",
        AlertKind.NewErrors => $"new-errors:{AttributeKey}",
        _ => "temperature",
    };
}

/// <summary>
/// Thresholds for temperature alerts. Defaults are fixed product policy: 55 °C for
/// HDD and 70 °C for SSD and a quiet period of six hours for one known
/// temperature event, so repeated checks above the limit do not nag.
/// </summary>
public sealed record AlertLimits
{
    /// <param name="HddTemperatureCelsius">Alert at a harddisk reading at or above this value.</param>
    /// <param name="SsdTemperatureCelsius">Alert at an SSD or NVMe reading at or above this value.</param>
    public AlertLimits(int HddTemperatureCelsius = 55, int SsdTemperatureCelsius = 70)
    {
        // Calling the constructor with no arguments gives 55 for HDD and 70 for SSD.
        this.HddTemperatureCelsius = HddTemperatureCelsius;
        this.SsdTemperatureCelsius = SsdTemperatureCelsius;
    }

    public int HddTemperatureCelsius { get; init; }

    public int SsdTemperatureCelsius { get; init; }

    /// <summary>
    /// Not a constructor parameter, so it changes only through an initializer. A temperature alert
    /// fires again once at least this long has passed: last event at 08:00 and a check at 14:00 is
    /// exactly six hours, so it fires.
    /// </summary>
    public TimeSpan TemperatureRepeat { get; init; } = TimeSpan.FromHours(6);
}
