/*
 * Contract for drive-family health readers: CanHandle says whether a provider suits a
 * DriveContext, and Read returns that drive's health data as a SmartReadResult.
 */
namespace DiskGuard.Hardware.Smart;

/// <summary>
/// Health-signal contract implemented by each drive interface family.
/// </summary>
public interface ISmartProvider
{
    /// <summary>
    /// The contract sets no format or uniqueness rule for this label.
    /// </summary>
    string Name { get; }

    /// <summary>Checks whether this provider can handle the drive.</summary>
    bool CanHandle(DriveContext drive);

    /// <summary>
    /// Attempt the health read. Returns a typed result.
    /// </summary>
    SmartReadResult Read(DriveContext drive);
}
