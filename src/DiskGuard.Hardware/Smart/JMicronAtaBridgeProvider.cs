/*
 * Reads SMART from an ATA drive behind a JMicron USB-ATA bridge, which predates the SCSI/ATA
 * Translation and carries ATA registers in its vendor command DFh: direction at byte 1, the
 * transfer length big-endian at bytes 3-4, the task file at bytes 5-11.
 */
using DiskGuard.Core.Models;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Smart;

public sealed class JMicronAtaBridgeProvider : ISmartProvider
{
    /// <summary>USB vendor ID of JMicron Technology.</summary>
    public const ushort VendorId = 0x152D;

    private static readonly IAtaTransport[] Transports = [new JMicronTransport()];

    public string Name => "JMicron USB-ATA";

    public bool CanHandle(DriveContext drive) => drive.Bus == BusKind.Usb && drive.UsbVendorId == VendorId;

    public SmartReadResult Read(DriveContext drive) => AtaSmartProvider.Read(Transports, drive.Handle);

    private sealed class JMicronTransport : IAtaTransport
    {
        public string Name => "JMicron DFh";

        public byte[]? Execute(SafeFileHandle handle, AtaCommand command, out int error)
        {
            byte[] data = new byte[512];
            return ScsiPassThrough.Execute(handle, Cdb(command, data.Length), data, out error) ? data : null;
        }

        public bool ExecuteNonData(SafeFileHandle handle, AtaCommand command, out int error) =>
            ScsiPassThrough.Execute(handle, Cdb(command, 0), null, out error);

        private static byte[] Cdb(AtaCommand c, int length) =>
        [
            0xDF, (byte)(length > 0 ? 0x10 : 0x00), 0, (byte)(length >> 8), (byte)length,
            c.Features, c.SectorCount, c.LbaLow, c.LbaMid, c.LbaHigh, 0xA0, c.Command,
        ];
    }
}
