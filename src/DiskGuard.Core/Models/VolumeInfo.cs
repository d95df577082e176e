/*
 * A mounted volume, identified by its volume GUID path and mount points, with optional label, file
 * system, sizes and BitLocker state set through initializers. DriveLetters keeps mount points of
 * two or three characters with a colon second, so "e:\" becomes "E:".
 */
namespace DiskGuard.Core.Models;

/// <summary>
/// A mounted volume with the attributes BitLocker risk logic needs. Enumeration fills
/// the path and mount points; the size and BitLocker platforms fill the rest, so the safety
/// engine never depends on OS code.
/// </summary>
public sealed record VolumeInfo(string VolumeGuidPath, IReadOnlyList<string> MountPoints)
{
    public string? Label { get; init; }

    public string? FileSystem { get; init; }

    public long? TotalBytes { get; init; }

    /// <summary>
    /// UsedPercent stays null unless this is set and TotalBytes is positive; for example, 1000
    /// total and 250 free give 75.
    /// </summary>
    public long? FreeBytes { get; init; }

    public BitLockerState BitLocker { get; init; } = BitLockerState.Unknown;

    /// <summary>Drive letters among the mount points (<c>E:</c>), uppercase.</summary>
    public IEnumerable<string> DriveLetters =>
        MountPoints.Where(m => m.Length is 2 or 3 && m[1] == ':').Select(m => m[..2].ToUpperInvariant());

    /// <summary>Percentage used when size is known; <c>null</c> otherwise.</summary>
    public double? UsedPercent => TotalBytes is > 0 and var total && FreeBytes is { } free
        ? 100d * (total - free) / total
        : null;
}
