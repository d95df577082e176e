/*
 * Declares the kernel32 calls behind the benchmark: CreateFile for unbuffered overlapped I/O, a
 * completion port to collect the completions, overlapped ReadFile and WriteFile, the completion
 * queue itself, cancellation, free space and closing the port. Every call records the thread's
 * last error, which LastError reads back. Builds for other systems use the stand-in in stubs/.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Benchmark;

/// <summary>Overlapped file I/O through a completion port, and volume free space.</summary>
internal static unsafe partial class NativeIo
{
    public const uint GenericRead = 0x80000000;
    public const uint GenericWrite = 0x40000000;
    public const uint CreateAlways = 2;
    public const uint FileFlagNoBuffering = 0x20000000;
    public const uint FileFlagOverlapped = 0x40000000;

    /// <summary>The error code of the last call made on this thread.</summary>
    public static int LastError => Marshal.GetLastPInvokeError();

    [LibraryImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    public static partial SafeFileHandle CreateFile(
        string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    /// <summary>With no existing port, creates one and binds the file to it under the key.</summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    public static partial IntPtr CreateIoCompletionPort(SafeFileHandle file, IntPtr existingPort, nuint key, uint threads);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool ReadFile(SafeFileHandle file, byte* buffer, int count, IntPtr bytesRead, byte* overlapped);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool WriteFile(SafeFileHandle file, byte* buffer, int count, IntPtr bytesWritten, byte* overlapped);

    /// <summary>
    /// Takes the next completion; false with a zero overlapped pointer when none came in time,
    /// false with the request's pointer when that request failed.
    /// </summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetQueuedCompletionStatus(
        IntPtr port, out uint bytes, out nuint key, out IntPtr overlapped, uint milliseconds);

    /// <summary>Cancels the file's pending requests (all of them for a zero overlapped pointer).</summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CancelIoEx(SafeFileHandle file, IntPtr overlapped);

    [LibraryImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetDiskFreeSpaceEx(string directory, out ulong freeToCaller, out ulong total, out ulong totalFree);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool CloseHandle(IntPtr handle);
}
