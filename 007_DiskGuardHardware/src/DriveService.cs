/*
 * Declares the scanning contract for drives and the self-test actions it can request. A full scan
 * can be cancelled, while a single-drive rescan takes only a disk number.
 */
using DiskGuard.Core.Models;

namespace DiskGuard.Hardware;

/// <summary>
/// High-level entry point for drive scanning.
/// </summary>
public interface IDriveService
{
    /// <summary>Whether the current process runs elevated.</summary>
    bool IsElevated { get; }

    /// <summary>Enumerates all physical drives with their S.M.A.R.T. data.</summary>
    IReadOnlyList<PhysicalDrive> Scan(CancellationToken cancellationToken = default);

    /// <summary>Re-reads a single drive.</summary>
    PhysicalDrive ScanDrive(int diskNumber);
}

public enum SelfTestAction
{
    Short = 0,
    Extended = 1,
    Abort = 2
}
