/*
 * A way to carry an ATA command to a drive: the SMART IOCTLs, ATA pass-through, SCSI/ATA
 * translation over USB or a bridge's vendor command. Callers try transports in turn, so each one
 * reports failure through its Win32 error instead of throwing.
 */
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Smart;

public interface IAtaTransport
{
    /// <summary>Short name for logs and notes, e.g. <c>IOCTL_ATA_PASS_THROUGH</c>.</summary>
    string Name { get; }

    /// <summary>Runs a data-in command; the 512-byte sector, or null with the Win32 error.</summary>
    byte[]? Execute(SafeFileHandle handle, AtaCommand command, out int error);

    /// <summary>Runs a command without data; false with the Win32 error when it is refused.</summary>
    bool ExecuteNonData(SafeFileHandle handle, AtaCommand command, out int error);
}
