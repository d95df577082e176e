/*
 * Reads an NVMe drive behind an ASMedia USB-NVMe bridge through its vendor command E6h, which
 * carries an NVMe admin command: the opcode at byte 1, the low byte of CDW10 (CNS or log
 * identifier) at byte 3 and the low byte of the dword count (NUMDL, zero-based) at byte 7.
 */
using DiskGuard.Core.Models;
using DiskGuard.Core.Smart;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Smart;

public sealed class AsmediaNvmeBridgeProvider : ISmartProvider
{
    /// <summary>USB vendor ID of ASMedia Technology.</summary>
    public const ushort VendorId = 0x174C;

    public string Name => "ASMedia USB-NVMe";

    public bool CanHandle(DriveContext drive) => drive.Bus == BusKind.Usb && drive.UsbVendorId == VendorId;

    public SmartReadResult Read(DriveContext drive)
    {
        byte[]? identify = Admin(drive.Handle, 0x06, 0x01, 0, NvmeIdentifyParser.Size, out int error);
        byte[]? health = identify is null ? null
            : Admin(drive.Handle, 0x02, 0x02, (byte)(NvmeHealthLog.Size / 4 - 1), NvmeHealthLog.Size, out error);
        return identify is null || health is null
            ? SmartReadResult.Fail($"ASMedia E6h: {error}")
            : NvmeSmartProvider.Report(identify, health, null, null, DataSourceKind.UsbBridgeVendor, "ASMedia E6h");
    }

    private static byte[]? Admin(SafeFileHandle handle, byte opcode, byte cdw10, byte numdl, int length, out int error)
    {
        byte[] data = new byte[length];
        byte[] cdb = [0xE6, opcode, 0, cdw10, 0, 0, 0, numdl, 0, 0, 0, 0, 0, 0, 0, 0];
        return ScsiPassThrough.Execute(handle, cdb, data, out error) ? data : null;
    }
}
