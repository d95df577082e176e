/*
 * Immutable records carry dashboard row values already formatted as strings, so displays show them
 * as given.
 */
namespace DiskGuard.App.ViewModels;

public sealed record FactorItem(string StatusKey, string Glyph, string PenaltyText, string Text);

public sealed record FindingItem(string StatusKey, string Glyph, string Text);

/// <summary>
/// UsedPercent is the only numeric field, kept beside its text form UsedText.
/// </summary>
public sealed record VolumeItem(string Drive, string Label, string FileSystem, string Size, string Free, double UsedPercent, string UsedText, string BitLocker);

// Partition/alignment item for view; AlignedKey holds "Good" or "Watch", chosen by alignment.
public sealed record PartitionItem(string Number, string Start, string Size, string Aligned, string AlignedKey, string Name);
