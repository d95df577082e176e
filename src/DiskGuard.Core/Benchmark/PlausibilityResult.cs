/*
 * Carries the outcome of the plausibility check; when Basis is None every optional field stays
 * null and the causes list stays empty.
 */
namespace DiskGuard.Core.Benchmark;

/// <summary>
/// The outcome of comparing a sequential read result against what the drive
/// could be expected to reach.
/// </summary>
public sealed record PlausibilityResult
{
    public ExpectationBasis Basis { get; init; }

    /// <summary>Display label of the link the expectation was derived from, when one applies.</summary>
    public string? InterfaceLabel { get; init; }

    /// <summary>Nominal maximum of the link, in MB/s, when one is known.</summary>
    public double? InterfaceMaxMBps { get; init; }

    /// <summary>The floor below which the result is treated as implausible.</summary>
    public double? ExpectedMinimumMBps { get; init; }

    public double MeasuredMBps { get; init; }

    /// <summary>
    /// True only when the measured median is strictly below ExpectedMinimumMBps; a result equal to
    /// the floor passes.
    /// </summary>
    public bool IsBelowExpectation { get; init; }

    public IReadOnlyList<PlausibilityCause> Causes { get; init; } = [];
}
