namespace DiskGuard.Reporting;

/// <summary>One volume: letters, label, file system, sizes and BitLocker state.</summary>
public sealed record ReportVolume(
    string Letters, string Label, string FileSystem,
    long? TotalBytes, long? FreeBytes,
    string Size, string Free, string UsedPercent, string BitLocker);
