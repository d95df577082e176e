/*
 * The Win32 error codes the benchmark tells apart when a request or a completion fails.
 */
namespace DiskGuard.Benchmark;

/// <summary>Win32 error codes read from <see cref="NativeIo.LastError"/>.</summary>
internal static class Win32Error
{
    /// <summary>The overlapped request was queued and completes later (ERROR_IO_PENDING).</summary>
    public const int IoPending = 997;

    /// <summary>No completion arrived within the timeout (WAIT_TIMEOUT).</summary>
    public const int WaitTimeout = 258;

    /// <summary>The request was cancelled before it ran (ERROR_OPERATION_ABORTED).</summary>
    public const int OperationAborted = 995;
}
