/*
 * Defines the scoring outcome: an optional score, a status, the deductions that explain it, a
 * lifetime estimate and the extracted counters. Records are init-only, so variants are made with
 * object initializers or with-expressions.
 */
using DiskGuard.Core.Assessment;

namespace DiskGuard.Core.Health;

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
    public LifetimeEstimate? Lifetime { get; init; }

    /// <summary>Decoded critical counters by key (significant portion only).</summary>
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
