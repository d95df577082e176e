/*
 * Sends one SCSI command through IOCTL_SCSI_PASS_THROUGH with the data in the same buffer. The
 * buffer is a SCSI_PASS_THROUGH (56 bytes on 64-bit Windows: status at +2, CDB length at +6, sense
 * length at +7, direction at +8, transfer length at +12, timeout at +16, data offset at +24, sense
 * offset at +32, CDB at +36), 32 bytes of sense data and the data. A device that answers with a
 * SCSI status other than GOOD has refused the command.
 */
using DiskGuard.Hardware.Interop;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Smart;

internal static class ScsiPassThrough
{
    private const int Header = 56, SenseSize = 32, DataOffset = Header + SenseSize;
    private const byte DataIn = 1, NoData = 2;

    /// <summary>Runs <paramref name="cdb"/>; the answer, if any, is copied into <paramref name="data"/>.</summary>
    public static bool Execute(SafeFileHandle handle, ReadOnlySpan<byte> cdb, byte[]? data, out int error)
    {
        int length = data?.Length ?? 0;
        byte[] buffer = new byte[DataOffset + length];
        var s = buffer.AsSpan();
        BitConverter.TryWriteBytes(s.Slice(0, 2), (ushort)Header);
        s[6] = (byte)cdb.Length;
        s[7] = SenseSize;
        s[8] = length == 0 ? NoData : DataIn;
        BitConverter.TryWriteBytes(s.Slice(12, 4), length);
        BitConverter.TryWriteBytes(s.Slice(16, 4), 10);
        BitConverter.TryWriteBytes(s.Slice(24, 8), (long)DataOffset);
        BitConverter.TryWriteBytes(s.Slice(32, 4), Header);
        cdb.CopyTo(s.Slice(36, 16));

        error = Ioctl.Send(handle, Native.IoctlScsiPassThrough, buffer, buffer.Length, out _);
        if (error == 0 && buffer[2] != 0)
            error = Native.ErrorIoDevice;
        if (error == 0 && data is not null)
            s.Slice(DataOffset, length).CopyTo(data);
        return error == 0;
    }
}
