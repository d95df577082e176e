/*
 * Process exit codes: status codes run from Good at 0 to Critical at 3 with Unknown above them,
 * and 64 and 70 stay well apart from the status range.
 */
namespace DiskGuard.Reporting;

/// <summary>
/// Exitcodes eines Laufs: 0–4 nach dem schlechtesten Status, 5 ohne Laufwerke,
/// 64 bei Bedienfehlern, 70 bei einem Fehler.
/// </summary>
public enum HealthExitCode
{
    Good = 0,
    Watch = 1,
    Caution = 2,
    Critical = 3,
    Unknown = 4,
    NoDrives = 5,
    UsageError = 64,
    Failure = 70,
}
