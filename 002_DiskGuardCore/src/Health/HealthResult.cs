/*
 * Defines the scoring outcome: an optional score, a status, the deductions that explain it, a
 * lifetime estimate and the extracted counters. Records are init-only, so variants are made with
 * object initializers or with-expressions.
 */
using DiskGuard.Core.Assessment;

namespace DiskGuard.Core.Health;

/// <summary>What produced an explicit factor (this one only, not a stable item identity).</summary>
public enum FactorKind
{
    CriticalCounter,
    SelfTestError,
    WarningBit,
    DeviceStatistic,
    NoSmartData
}

/// <summary>One contribution to the score (SCORING.md explanation requirement).</summary>
public sealed record HealthFactor(FactorKind Factor, int Deduction, Severity Severity)
{
    /// <summary>
    /// Optional detail for the factor, left null where the factor kind does not use it.
    /// </summary>
    public string? CounterKey { get; init; }
    public string? OldText { get; init; }
    public string? CurrentText { get; init; }
    public ulong? Increase { get; init; }
}

public sealed record HealthResult
{
    /// <summary>Not meaningful when Status is Unknown — use that as the "no score" signal.</summary>
    public int? Score { get; init; }
    public HealthStatus Status { get; init; }
    /// <summary>
    /// Factors and Counters default to empty collections, so a result built without them can be
    /// read without null checks.
    /// </summary>
    public IReadOnlyList<HealthFactor> Factors { get; init; } = Array.Empty<HealthFactor>();
    public LifetimeEstimate Lifetime { get; init; } = LifetimeEstimate.Indeterminate;

    /// <summary>Decoded critical counters by SCORING.md name (significant portion only).</summary>
    public IReadOnlyDictionary<string, ulong> Counters { get; init; } = new Dictionary<string, ulong>();

    /// <summary>
    /// A single shared instance with no score, empty counters and one zero-deduction NoSmartData
    /// factor at Info severity.
    /// </summary>
    public static readonly HealthResult Unknown = new()
    {
        Status = HealthStatus.Unknown,
        Factors = new[] { new HealthFactor(FactorKind.NoSmartData, 0, Severity.Info) }
    };
}
