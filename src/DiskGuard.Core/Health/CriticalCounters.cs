/*
 * Builds a map of critical counters from a SmartAnalysis, keeping only rows whose TextKey appears
 * in Keys. Keys are matched case-sensitively. When no row matches, an empty dictionary comes back.
 */
using DiskGuard.Core.Assessment;

namespace DiskGuard.Core.Health;

/// <summary>
/// Extraction of the decoded critical counters used by HealthEngine and the cross-completion
/// comparison. Keys are the lowercase snake_case
/// identifiers also used in persisted observations — the same decodes DiskGuard's own scoring
/// consumes, never an independent interpretation.
/// </summary>
public static class CriticalCounters
{
    /// <summary>
    /// Every key the tracker may persist, verbatim strings. Deliberately spans ATA and NVMe
    /// counters.
    /// </summary>
    public static readonly IReadOnlySet<string> Keys = new HashSet<string>(StringComparer.Ordinal)
    {
        "reallocated_sectors", "reallocated_nand_blocks", "current_pending_sectors",
        "offline_uncorrectable", "reported_uncorrectable", "end_to_end_error", "nvme_media_errors"
    };

    public static Dictionary<string, ulong> Extract(SmartAnalysis analysis)
    {
        // Uses the same ordinal comparer as Keys, so the lookup and the stored keys agree exactly.
        var counters = new Dictionary<string, ulong>(StringComparer.Ordinal);
        foreach (var row in analysis.Rows)
        {
            if (!Keys.Contains(row.TextKey) || counters.ContainsKey(row.TextKey))
            {
                continue; // first qualifying row wins
            }
            var count = row.Decoded.SignificantCount;
            // A SignificantCount above ulong.MaxValue is clamped to ulong.MaxValue rather than
            // converted past the range.
            counters[row.TextKey] = count > ulong.MaxValue ? ulong.MaxValue : (ulong)count;
        }
        return counters;
    }
}
