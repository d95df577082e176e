/*
 * Runs the timed I/O loop of a disk benchmark. Measure keeps up to QueueDepth overlapped reads or
 * writes in flight through a completion port, reissues each slot as its completion arrives, and
 * records per-request latency and the bytes finished in each tenth of a second. Once the queue
 * drains, it derives throughput, operations per second, mean and 99th-percentile latency, and
 * early-versus-late speed. RunAsync moves the benchmark onto a background task.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using DiskGuard.Core.Benchmark;

namespace DiskGuard.Benchmark;

public sealed partial class BenchmarkEngine
{
    private const int Alignment = 4096;
    private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Slot i uses the buffer bytes starting at i × BlockSize, so the buffer must hold at least
    /// QueueDepth × BlockSize bytes.
    /// </summary>
    private sealed unsafe class IoContext(
        Microsoft.Win32.SafeHandles.SafeFileHandle handle,
        IntPtr port,
        byte* buffer,
        long fileSize)
    {
        public unsafe RunMeasurement Measure(
            BenchmarkSpec spec, IoDirection dir, TimeSpan duration, long byteLimit,
            CancellationToken ct, Action<long, double> report)
        {
            int depth = spec.QueueDepth, block = spec.BlockSize;
            long blocks = fileSize / block;

            // One zeroed 32-byte OVERLAPPED per slot; its address identifies the slot when the
            // completion returns.
            var ovls = (byte*)NativeMemory.AllocZeroed((nuint)(depth * 32));
            var startTicks = new long[depth];
            var latencies = new List<long>(spec.Random ? 1 << 18 : 1 << 12);
            var rng = new Random(unchecked((int)Stopwatch.GetTimestamp()));
            // The tick count of one tenth of a second, which is the
            // width of each perInterval bucket.
            long ticksPerInterval = Stopwatch.Frequency / 10;
            var perInterval = new List<long>();
            long nextSeq = 0, issued = 0, bytes = 0, ops = 0;
            int outstanding = 0;
            long start = Stopwatch.GetTimestamp();
            // TimeSpan.MaxValue means no time limit, so only the byte limit, cancellation or a
            // failure ends the run.
            long deadline = duration == TimeSpan.MaxValue ? long.MaxValue : start + (long)(duration.TotalSeconds * Stopwatch.Frequency);
            long lastReport = start, lastCompletion = start;
            Exception? failure = null;

            bool Issue(int slot)
            {
                long offset;
                if (spec.Random)
                    offset = rng.NextInt64(blocks) * block;
                else
                {
                    offset = nextSeq;
                    nextSeq += block;
                    // Sequential offsets wrap back to 0 once they reach the end of the file.
                    if (nextSeq >= fileSize) nextSeq = 0;
                }

                byte* ov = ovls + slot * 32;
                // The slot is reset before reuse, and the offset goes in as its low and high
                // 32-bit halves.
                new Span<byte>(ov, 32).Clear();
                *(uint*)(ov + 16) = (uint)offset;
                *(uint*)(ov + 20) = (uint)(offset >> 32);
                byte* buf = buffer + (long)slot * block;

                startTicks[slot] = Stopwatch.GetTimestamp();
                bool ok = dir == IoDirection.Read
                    ? NativeIo.ReadFile(handle, buf, block, 0, ov)
                    : NativeIo.WriteFile(handle, buf, block, 0, ov);
                // IO_PENDING only means the request was queued; any other error is recorded and
                // stops further issuing.
                if (!ok && NativeIo.LastError != Win32Error.IoPending)
                {
                    failure = new IOException($"{dir} failed at offset {offset} (Win32 error {NativeIo.LastError}).");
                    return false;
                }

                issued += block;
                outstanding++;
                return true;
            }

            // New requests stop on cancellation, on a recorded failure, at the deadline, or when
            // one more block would pass byteLimit; requests already queued still drain.
            bool MayIssue() => !ct.IsCancellationRequested && failure is null
                && Stopwatch.GetTimestamp() < deadline && issued + block <= byteLimit;

            try
            {
                for (int i = 0; i < depth && MayIssue();)
                    Issue(i++);

                while (outstanding > 0)
                {
                    uint bytesDone;
                    IntPtr overlapped;
                    // The one-second timeout lets the loop notice cancellation while nothing
                    // completes.
                    if (!NativeIo.GetQueuedCompletionStatus(port, out bytesDone, out _, out overlapped, 1000))
                    {
                        int error = NativeIo.LastError;
                        if (overlapped == IntPtr.Zero)
                        {
                            // Timeout or port failure: let cancellation flush pending I/O.
                            if (error == Win32Error.WaitTimeout)
                            {
                                if (ct.IsCancellationRequested)
                                    NativeIo.CancelIoEx(handle, IntPtr.Zero);
                            }
                            else
                                throw new IOException($"Completion port failed (Win32 error {error}).");
                        }
                        else
                        {
                            // A failed request that was dequeued is not reissued, so the queue
                            // drains. OperationAborted from cancellation is not treated as an
                            // error, and only the first error is kept.
                            outstanding--;
                            if (error != Win32Error.OperationAborted && failure is null)
                                failure = new IOException($"{dir} I/O failed (Win32 error {error}).");
                        }

                        continue;
                    }

                    long now = Stopwatch.GetTimestamp();
                    // The slot comes from the OVERLAPPED address: ovls + 96 gives slot 3.
                    int slot = (int)(((byte*)overlapped - ovls) / 32);
                    outstanding--;
                    latencies.Add(now - startTicks[slot]);
                    bytes += bytesDone;
                    ops++;
                    lastCompletion = now;

                    // A completion 0.35 s after start lands in bucket 3; any skipped buckets are
                    // filled with zero.
                    int interval = (int)((now - start) / ticksPerInterval);
                    while (perInterval.Count <= interval) perInterval.Add(0);
                    perInterval[interval] += bytesDone;

                    if (now - lastReport > ProgressInterval.TotalSeconds * Stopwatch.Frequency)
                    {
                        lastReport = now;
                        report(bytes, BenchmarkStatistics.MegabytesPerSecond(bytes, (double)(now - start) / Stopwatch.Frequency));
                    }

                    // Keep the device queue full.
                    if (MayIssue())
                        Issue(slot);
                }
            }
            finally
            {
                NativeMemory.Free(ovls);
            }

            // A recorded I/O error takes precedence over cancellation.
            if (failure is not null) throw failure;
            ct.ThrowIfCancellationRequested();

            // Elapsed time runs to the last completion, not to the deadline.
            double seconds = (double)(lastCompletion - start) / Stopwatch.Frequency;
            var sorted = latencies.ToArray();
            Array.Sort(sorted);
            // Ticks times this factor give microseconds, so both latency figures are in
            // microseconds.
            double toMicroseconds = 1e6 / Stopwatch.Frequency;

            double? first = null, last = null;
            // The last bucket, which may be partial, is left out. For example, 50 buckets give
            // full 49 and chunk 12, so first averages buckets 0–11 and last averages buckets
            // 37–48, each over 1.2 s, in decimal MB/s. Fewer than 8 full buckets leave both values
            // null.
            int full = perInterval.Count - 1;
            if (full >= 8)
            {
                int chunk = full / 4;
                first = perInterval.Take(chunk).Sum() / 1e6 / (chunk * 0.1);
                last = perInterval.Skip(full - chunk).Take(chunk).Sum() / 1e6 / (chunk * 0.1);
            }

            return new RunMeasurement(
                BenchmarkStatistics.MegabytesPerSecond(bytes, seconds),
                seconds > 0 ? ops / seconds : 0,
                sorted.Length == 0 ? 0 : sorted.Average() * toMicroseconds,
                BenchmarkStatistics.Percentile(sorted, 99) * toMicroseconds,
                bytes,
                seconds)
            {
                FirstQuarterMBps = first,
                LastQuarterMBps = last
            };
        }
    }

    public static long FreeBytes(string volumeRoot)
    {
        // Returns the bytes available to the caller, or -1 when the query fails.
        return NativeIo.GetDiskFreeSpaceEx(volumeRoot, out ulong free, out _, out _) ? (long)free : -1;
    }

    public Task<BenchmarkOutcome> RunAsync(BenchmarkOptions options, IProgress<BenchmarkProgress>? progress, CancellationToken cancellationToken)
    {
        // LongRunning asks for a dedicated thread, so the blocking completion loop does not hold a
        // thread-pool worker.
        return Task.Factory.StartNew(
            () => Run(options, progress, cancellationToken),
            cancellationToken,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }
}
