/*
 * The enumeration that tells whether a drive's readings are available, and why not. Its first
 * member is Unknown, so it is the zero default.
 */
namespace DiskGuard.Core.Models;

/// <summary>
/// Where a drive stands on INSIDER-level monitoring ("Surface Pro drives" —
/// honest empty state). <see cref="Detected"/> means readings are available; the other
/// values carry why a Surface machine's drives read nothing, so the UI can show a
/// specific, actionable note instead of zeros.
/// </summary>
public enum ReadabilityStatus
{
    /// <summary>Detected as a Microsoft Surface; nothing readable known to block.</summary>
    Unknown,
    /// <summary>SMART attributes readable, no blocker known.</summary>
    Detected,
    /// <summary>Surface Warranty Mode is active — Windows withholds SMART.</summary>
    WarrantyActive,
    /// <summary>Not elevated; Windows withholds SMART from unelevated processes.</summary>
    NeedsElevation,
    /// <summary>The drive class is not exposed by the Windows stack at all.</summary>
    NotExposed,
}
