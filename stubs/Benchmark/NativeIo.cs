/*
 * STAND-IN for Windows: builds for other systems compile this file in place of
 * src/DiskGuard.Benchmark/NativeIo.cs, the kernel32 declarations, with the same members. It does
 * real file I/O on the folder it is given. CreateFile opens a real file descriptor; ReadFile and
 * WriteFile take the offset from the OVERLAPPED the engine builds, answer ERROR_IO_PENDING and run
 * on the thread pool; each finished request is queued on the file's completion port with its byte
 * count and OVERLAPPED address, in the order it finished, as Windows queues it. CancelIoEx
 * completes the requests not yet started with ERROR_OPERATION_ABORTED, free space comes from the
 * real file system, and the last error is kept per thread. A port is a number, not a descriptor.
 * FILE_FLAG_NO_BUFFERING becomes O_DIRECT on Linux; a file system that refuses it, and any other
 * system, leaves reads and writes to the page cache.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Benchmark;

/// <summary>Overlapped file I/O through a completion port, and volume free space.</summary>
internal static unsafe class NativeIo
{
    public const uint GenericRead = 0x80000000;
    public const uint GenericWrite = 0x40000000;
    public const uint CreateAlways = 2;
    public const uint FileFlagNoBuffering = 0x20000000;
    public const uint FileFlagOverlapped = 0x40000000;

    private const int ErrorInvalidHandle = 6;

    /// <summary>One completion, as GetQueuedCompletionStatus hands it back.</summary>
    private sealed record Packet(uint Bytes, IntPtr Overlapped, int Error);

    private sealed record Request(SafeFileHandle File, BlockingCollection<Packet> Port, IntPtr Buffer, int Count, long Offset, IntPtr Overlapped, bool Write);

    private static readonly ConcurrentDictionary<IntPtr, BlockingCollection<Packet>> Ports = new();
    /// <summary>Each file's port queue.</summary>
    private static readonly ConditionalWeakTable<SafeFileHandle, BlockingCollection<Packet>> Bindings = new();
    /// <summary>Requests queued but not yet started, the ones CancelIoEx can still abort.</summary>
    private static readonly HashSet<Request> Pending = new(ReferenceEqualityComparer.Instance);
    private static long lastPort;

    [ThreadStatic] private static int lastError;

    /// <summary>The error code of the last call made on this thread.</summary>
    public static int LastError => lastError;

    public static SafeFileHandle CreateFile(
        string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template)
    {
        try
        {
            var fileAccess = ((access & GenericRead) != 0 ? FileAccess.Read : 0) | ((access & GenericWrite) != 0 ? FileAccess.Write : 0);
            // The dispositions have FileMode's numbers, the share bits FileShare's and the high
            // FILE_FLAG_ bits FileOptions'.
            var handle = File.OpenHandle(path, (FileMode)disposition, fileAccess, (FileShare)share, (FileOptions)(flags & 0xFC000000));
            if ((flags & FileFlagNoBuffering) != 0 && OperatingSystem.IsLinux())
            {
                // F_GETFL 3, F_SETFL 4; O_DIRECT has another number on ARM.
                int fd = (int)handle.DangerousGetHandle();
                int direct = RuntimeInformation.ProcessArchitecture is Architecture.Arm64 or Architecture.Arm ? 0x10000 : 0x4000;
                fcntl(fd, 4, fcntl(fd, 3, 0) | direct);
            }

            return handle;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            lastError = ex.HResult & 0xFFFF;
            return new SafeFileHandle(-1, true);
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int fcntl(int fd, int command, int argument);

    /// <summary>Creates a port and binds the file to it.</summary>
    public static IntPtr CreateIoCompletionPort(SafeFileHandle file, IntPtr existingPort, nuint key, uint threads)
    {
        var port = (IntPtr)Interlocked.Increment(ref lastPort);
        Bindings.AddOrUpdate(file, Ports[port] = new());
        return port;
    }

    public static bool ReadFile(SafeFileHandle file, byte* buffer, int count, IntPtr bytesRead, byte* overlapped) =>
        Queue(file, buffer, count, overlapped, write: false);

    public static bool WriteFile(SafeFileHandle file, byte* buffer, int count, IntPtr bytesWritten, byte* overlapped) =>
        Queue(file, buffer, count, overlapped, write: true);

    private static bool Queue(SafeFileHandle file, byte* buffer, int count, byte* overlapped, bool write)
    {
        if (!Bindings.TryGetValue(file, out var port))
        {
            lastError = ErrorInvalidHandle;
            return false;
        }

        // OVERLAPPED.Offset and OffsetHigh sit at bytes 16 and 20.
        long offset = *(uint*)(overlapped + 16) | (long)*(uint*)(overlapped + 20) << 32;
        var request = new Request(file, port, (IntPtr)buffer, count, offset, (IntPtr)overlapped, write);
        lock (Pending) Pending.Add(request);
        ThreadPool.UnsafeQueueUserWorkItem(Execute, request, preferLocal: false);
        lastError = Win32Error.IoPending;
        return false;
    }

    private static void Execute(Request r)
    {
        // A request CancelIoEx took out has had its completion queued already.
        lock (Pending)
            if (!Pending.Remove(r)) return;

        uint bytes = 0;
        int error = 0;
        try
        {
            var span = new Span<byte>((void*)r.Buffer, r.Count);
            if (r.Write)
            {
                RandomAccess.Write(r.File, span, r.Offset);
                bytes = (uint)r.Count;
            }
            else
                bytes = (uint)RandomAccess.Read(r.File, span, r.Offset);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.HResult & 0xFFFF;
        }

        r.Port.Add(new Packet(bytes, r.Overlapped, error));
    }

    /// <summary>
    /// Takes the next completion; false with a zero overlapped pointer when none came in time,
    /// false with the request's pointer when that request failed.
    /// </summary>
    public static bool GetQueuedCompletionStatus(
        IntPtr port, out uint bytes, out nuint key, out IntPtr overlapped, uint milliseconds)
    {
        (bytes, key, overlapped) = (0, 0, IntPtr.Zero);
        if (!Ports.TryGetValue(port, out var queue))
        {
            lastError = ErrorInvalidHandle;
            return false;
        }

        if (!queue.TryTake(out var packet, (int)milliseconds))
        {
            lastError = Win32Error.WaitTimeout;
            return false;
        }

        (bytes, overlapped, lastError) = (packet.Bytes, packet.Overlapped, packet.Error);
        return packet.Error == 0;
    }

    /// <summary>Cancels all of the file's requests not yet started.</summary>
    public static bool CancelIoEx(SafeFileHandle file, IntPtr overlapped)
    {
        List<Request> cancelled;
        lock (Pending)
        {
            cancelled = [.. Pending.Where(r => r.File == file)];
            Pending.ExceptWith(cancelled);
        }

        foreach (var r in cancelled)
            r.Port.Add(new Packet(0, r.Overlapped, Win32Error.OperationAborted));
        return cancelled.Count > 0;
    }

    public static bool GetDiskFreeSpaceEx(string directory, out ulong freeToCaller, out ulong total, out ulong totalFree)
    {
        try
        {
            var drive = new DriveInfo(directory);
            (freeToCaller, total, totalFree) = ((ulong)drive.AvailableFreeSpace, (ulong)drive.TotalSize, (ulong)drive.TotalFreeSpace);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            (freeToCaller, total, totalFree) = (0, 0, 0);
            lastError = ex.HResult & 0xFFFF;
            return false;
        }
    }

    /// <summary>Closes a completion port.</summary>
    public static bool CloseHandle(IntPtr handle)
    {
        lastError = ErrorInvalidHandle;
        return Ports.TryRemove(handle, out _);
    }
}
