/*
 * Carries ATA commands through IOCTL_ATA_PASS_THROUGH. The buffer is an ATA_PASS_THROUGH_EX (48
 * bytes on 64-bit Windows: flags at +2, transfer length at +8, timeout at +12, data offset at +24,
 * current task file at +40) followed by the data sector. After the call the task file holds the
 * status register, whose error bit marks a command the drive aborted.
 */
using DiskGuard.Hardware.Interop;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Smart;

public sealed class AtaPassThroughTransport : IAtaTransport
{
    private const int Header = 48, Sector = 512;
    private const ushort DrdyRequired = 0x1, DataIn = 0x2;

    public string Name => "IOCTL_ATA_PASS_THROUGH";

    public byte[]? Execute(SafeFileHandle handle, AtaCommand command, out int error)
    {
        byte[] buffer = Build(command, Sector);
        error = Send(handle, buffer);
        return error == 0 ? buffer.AsSpan(Header, Sector).ToArray() : null;
    }

    public bool ExecuteNonData(SafeFileHandle handle, AtaCommand command, out int error)
    {
        error = Send(handle, Build(command, 0));
        return error == 0;
    }

    private static int Send(SafeFileHandle handle, byte[] buffer)
    {
        int error = Ioctl.Send(handle, Native.IoctlAtaPassThrough, buffer, buffer.Length, out _);
        // Status register (task file +6): bit 0 ERR.
        return error == 0 && (buffer[40 + 6] & 0x01) != 0 ? Native.ErrorIoDevice : error;
    }

    private static byte[] Build(AtaCommand c, int length)
    {
        byte[] buffer = new byte[Header + length];
        var s = buffer.AsSpan();
        BitConverter.TryWriteBytes(s.Slice(0, 2), (ushort)Header);
        BitConverter.TryWriteBytes(s.Slice(2, 2), (ushort)(DrdyRequired | (length > 0 ? DataIn : 0)));
        BitConverter.TryWriteBytes(s.Slice(8, 4), length);
        BitConverter.TryWriteBytes(s.Slice(12, 4), 10);
        BitConverter.TryWriteBytes(s.Slice(24, 8), (long)Header);
        s[40] = c.Features;
        s[41] = c.SectorCount;
        s[42] = c.LbaLow;
        s[43] = c.LbaMid;
        s[44] = c.LbaHigh;
        s[45] = 0xA0;
        s[46] = c.Command;
        return buffer;
    }
}
