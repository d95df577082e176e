/*
 * The outcome of one provider's read: a SmartReport, or the reason the provider could not read the
 * drive, which the drive service logs and puts in the drive's notice.
 */
using DiskGuard.Core.Smart;

namespace DiskGuard.Hardware.Smart;

/// <summary>Either a report or an error text, never both.</summary>
public sealed record SmartReadResult(SmartReport? Report, string? Error)
{
    public static SmartReadResult Ok(SmartReport report) => new(report, null);

    public static SmartReadResult Fail(string error) => new(null, error);
}
