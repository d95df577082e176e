/*
 * Reads SMART from an ATA drive behind a USB bridge that implements the SCSI/ATA Translation,
 * trying the 16-byte ATA PASS-THROUGH first and the 12-byte one second.
 */
using DiskGuard.Core.Models;

namespace DiskGuard.Hardware.Smart;

public sealed class SatSmartProvider : ISmartProvider
{
    private static readonly IAtaTransport[] Transports = [new SatTransport(ext: true), new SatTransport(ext: false)];

    public string Name => "SAT";

    public bool CanHandle(DriveContext drive) => drive.Bus == BusKind.Usb;

    public SmartReadResult Read(DriveContext drive) => AtaSmartProvider.Read(Transports, drive.Handle);
}
