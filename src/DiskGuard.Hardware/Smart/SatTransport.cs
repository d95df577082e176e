/*
 * Carries ATA commands to a drive behind a USB bridge through the SCSI/ATA Translation: the ATA
 * PASS-THROUGH (16) command (85h) or its 12-byte form (A1h) for bridges that know only that one.
 * PIO data-in reads one 512-byte block (T_DIR in, BYTE_BLOCK, length in the sector count);
 * non-data commands ask for the registers back (CK_COND).
 */
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Smart;

public sealed class SatTransport(bool ext) : IAtaTransport
{
    private const byte PioDataIn = 4, NonData = 3;

    public string Name => ext ? "SAT ATA PASS-THROUGH (16)" : "SAT ATA PASS-THROUGH (12)";

    public byte[]? Execute(SafeFileHandle handle, AtaCommand command, out int error)
    {
        byte[] data = new byte[512];
        return ScsiPassThrough.Execute(handle, Cdb(command, PioDataIn, 0x0E), data, out error) ? data : null;
    }

    public bool ExecuteNonData(SafeFileHandle handle, AtaCommand command, out int error) =>
        ScsiPassThrough.Execute(handle, Cdb(command, NonData, 0x20), null, out error);

    private byte[] Cdb(AtaCommand c, byte protocol, byte flags) => ext
        ? [0x85, (byte)(protocol << 1), flags, 0, c.Features, 0, c.SectorCount, 0, c.LbaLow, 0, c.LbaMid, 0, c.LbaHigh, 0xA0, c.Command, 0]
        : [0xA1, (byte)(protocol << 1), flags, c.Features, c.SectorCount, c.LbaLow, c.LbaMid, c.LbaHigh, 0xA0, c.Command, 0, 0];
}
