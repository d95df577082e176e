/*
 * Turns the health statuses of the scanned drives into the process exit code: the worst status
 * wins, in the order of HealthStatus, so Unknown (4) comes out only when no drive has a known
 * status. No drives at all give NoDrives.
 */
using DiskGuard.Core.Assessment;

namespace DiskGuard.Reporting;

/// <summary>Exit code of a health run.</summary>
public static class HealthExit
{
    public static HealthExitCode From(IEnumerable<HealthStatus> statuses)
    {
        var all = statuses.ToList();
        if (all.Count == 0)
            return HealthExitCode.NoDrives;
        return all.Max() switch
        {
            HealthStatus.Good => HealthExitCode.Good,
            HealthStatus.Watch => HealthExitCode.Watch,
            HealthStatus.Caution => HealthExitCode.Caution,
            HealthStatus.Critical => HealthExitCode.Critical,
            _ => HealthExitCode.Unknown,
        };
    }
}
