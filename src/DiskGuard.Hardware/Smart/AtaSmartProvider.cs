/*
 * Reads SMART from directly attached ATA drives, first through the SMART IOCTLs and then through
 * ATA pass-through. Read is shared with the SAT and JMicron providers: for each transport in turn
 * it reads the SMART data page, and with a valid one the thresholds and IDENTIFY DEVICE, and names
 * the data source after the transport that answered.
 */
using DiskGuard.Core.Models;
using DiskGuard.Core.Smart;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Smart;

public sealed class AtaSmartProvider : ISmartProvider
{
    private static readonly IAtaTransport[] Transports = [new SmartIoctlTransport(), new AtaPassThroughTransport()];

    public string Name => "ATA";

    /// <summary>SATA drives on a SCSI miniport report the SCSI bus and still answer ATA commands.</summary>
    public bool CanHandle(DriveContext drive) => drive.Bus is BusKind.Ata or BusKind.Sata or BusKind.Scsi;

    public SmartReadResult Read(DriveContext drive) => Read(Transports, drive.Handle);

    /// <summary>
    /// The first transport that returns a valid SMART data page fills the report; otherwise the
    /// error lists each transport's reason, e.g. "SMART_RCV_DRIVE_DATA: 1; IOCTL_ATA_PASS_THROUGH: 5".
    /// </summary>
    internal static SmartReadResult Read(IEnumerable<IAtaTransport> transports, SafeFileHandle handle)
    {
        var errors = new List<string>();
        foreach (IAtaTransport transport in transports)
        {
            byte[]? data = transport.Execute(handle, AtaCommand.SmartReadData, out int error);
            if (data is null || !AtaSmartParser.IsValidPage(data))
            {
                errors.Add($"{transport.Name}: {(data is null ? error : "invalid SMART data")}");
                continue;
            }

            byte[]? thresholds = transport.Execute(handle, AtaCommand.SmartReadThresholds, out _);
            byte[]? identify = transport.Execute(handle, AtaCommand.Identify, out _);
            return SmartReadResult.Ok(new SmartReport
            {
                Source = transport switch
                {
                    SmartIoctlTransport => DataSourceKind.AtaSmart,
                    AtaPassThroughTransport => DataSourceKind.AtaPassThrough,
                    SatTransport => DataSourceKind.SatOverUsb,
                    _ => DataSourceKind.UsbBridgeVendor,
                },
                SourceDetail = transport.Name,
                Ata = AtaSmartParser.Parse(data, thresholds),
                Identity = identify is not null && AtaIdentifyParser.IsPlausible(identify) ? AtaIdentifyParser.Parse(identify) : null,
            });
        }

        return SmartReadResult.Fail(string.Join("; ", errors));
    }
}
