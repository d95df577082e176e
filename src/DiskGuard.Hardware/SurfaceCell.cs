namespace DiskGuard.Hardware;

/// <summary>How a single surface cell should be read back.</summary>
public enum SurfaceCell : byte
{
    /// <summary>Never visited (the test did not reach this cell before it was stopped).</summary>
    Unread = 0,
    /// <summary>Fast — well below the good-cell threshold.</summary>
    Fast = 1,
    /// <summary>Normal — around the median, i.e. healthy.</summary>
    Normal = 2,
    /// <summary>Slow — noticeably above the median; a useful early warning.</summary>
    Slow = 3,
    /// <summary>Very slow — clearly above the very-slow threshold.</summary>
    VerySlow = 4,
    /// <summary>A read failed (I/O error). These are the actual damage cells.</summary>
    Error = 5,
}
