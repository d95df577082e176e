/*
 * Combines one drive's readings from any health source into a single immutable report, and sources
 * that were not read stay null.
 */
using DiskGuard.Core.Models;

namespace DiskGuard.Core.Smart;

public sealed record SmartReport
{
    public required DataSourceKind Source { get; init; }
    public required string SourceDetail { get; init; } // e.g. "IOCTL_ATA_PASS_THROUGH (SAT)", "StorageReliabilityCounter"
    /// <summary>
    /// Set to local time when the record is created, unless the caller supplies a value.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;
    public IReadOnlyList<AtaSmartAttribute>? Ata { get; init; }
    public NvmeHealthLog? Nvme { get; init; }
    public NvmeErrorLogSummary? NvmeErrors { get; init; }
    public NvmeSelfTestLog? NvmeSelfTests { get; init; }
    public WmiReliabilityCounters? Wmi { get; init; }
    public DriveIdentity? Identity { get; init; }
}
