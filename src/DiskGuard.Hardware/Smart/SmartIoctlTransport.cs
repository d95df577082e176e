/*
 * Carries SMART and IDENTIFY commands through the legacy SMART IOCTLs: SMART_RCV_DRIVE_DATA for
 * commands that return a sector and SMART_SEND_DRIVE_COMMAND for those that do not. The request
 * is a packed SENDCMDINPARAMS (buffer size, IDE registers at +4, drive number at +12); the answer
 * is a SENDCMDOUTPARAMS whose data starts after its 16-byte header, with the driver error at +4.
 */
using DiskGuard.Hardware.Interop;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Smart;

public sealed class SmartIoctlTransport : IAtaTransport
{
    private const int InSize = 33, OutHeader = 16, Sector = 512;

    public string Name => "SMART_RCV_DRIVE_DATA";

    public byte[]? Execute(SafeFileHandle handle, AtaCommand command, out int error)
    {
        byte[] output = new byte[OutHeader + Sector];
        error = Ioctl.Send(handle, Native.SmartRcvDriveData, Input(command, Sector), output, out _);
        if (error == 0 && output[4] != 0)
            error = Native.ErrorIoDevice;
        return error == 0 ? output.AsSpan(OutHeader, Sector).ToArray() : null;
    }

    public bool ExecuteNonData(SafeFileHandle handle, AtaCommand command, out int error)
    {
        byte[] output = new byte[OutHeader + 1];
        error = Ioctl.Send(handle, Native.SmartSendDriveCommand, Input(command, 0), output, out _);
        if (error == 0 && output[4] != 0)
            error = Native.ErrorIoDevice;
        return error == 0;
    }

    private static byte[] Input(AtaCommand c, int size)
    {
        byte[] input = new byte[InSize];
        BitConverter.TryWriteBytes(input.AsSpan(0, 4), size);
        input[4] = c.Features;
        input[5] = c.SectorCount;
        input[6] = c.LbaLow;
        input[7] = c.LbaMid;
        input[8] = c.LbaHigh;
        input[9] = 0xA0; // drive/head: master
        input[10] = c.Command;
        return input;
    }
}
