/*
 * Carries one explained deduction: kind, penalty and severity, plus an optional count,
 * temperature, attribute, and the snapshot time that new errors are counted from.
 */
using DiskGuard.Core.Assessment;

namespace DiskGuard.Core.Health;

/// <summary>One deduction from the score. Kind must be a localization key, never English text.</summary>
public sealed record HealthFactor(FactorKind Kind, int Penalty, Severity Severity)
{
    public long Value { get; init; }
    public int? Celsius { get; init; }
    public string? AttributeId { get; init; }
    public string? AttributeKey { get; init; }
    public DateTimeOffset? Since { get; init; }
}
