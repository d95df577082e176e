/*
 * Sends one device control code through DeviceIoControl and returns the Win32 error, 0 on success.
 * One form takes separate input and output buffers; the other passes one buffer both ways, as the
 * pass-through and protocol requests do, with the length of it that is in use.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware.Interop;

/// <summary>
/// Thin wrapper over <c>DeviceIoControl</c> that returns the Win32 error instead of throwing.
/// </summary>
internal static class Ioctl
{
    /// <summary>Sends <paramref name="input"/> and receives into <paramref name="output"/>.</summary>
    public static unsafe int Send(SafeFileHandle handle, uint code, byte[] input, byte[] output, out int bytesReturned)
    {
        fixed (byte* pIn = input)
        fixed (byte* pOut = output)
        {
            return Native.DeviceIoControl(handle, code, pIn, input.Length, pOut, output.Length, out bytesReturned, 0)
                ? 0
                : Marshal.GetLastPInvokeError();
        }
    }

    /// <summary>
    /// Sends the first <paramref name="length"/> bytes of <paramref name="buffer"/> and receives the
    /// answer into the same bytes.
    /// </summary>
    public static unsafe int Send(SafeFileHandle handle, uint code, byte[] buffer, int length, out int bytesReturned)
    {
        fixed (byte* p = buffer)
        {
            return Native.DeviceIoControl(handle, code, p, length, p, length, out bytesReturned, 0)
                ? 0
                : Marshal.GetLastPInvokeError();
        }
    }
}
