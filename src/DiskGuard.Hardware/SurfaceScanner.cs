/*
 * Reads a whole physical drive, front to back, and rates its surface. The device is split into as
 * many regions as the map has cells, each read in 1 MiB pieces through ReadFile at explicit
 * offsets; nothing is ever written. A region whose read fails is an Error cell; the others are
 * rated by their time per byte against the drive's typical time, the median of the regions read
 * so far. The scan runs on the thread pool and never throws: a cancel ends it as Cancelled, and a
 * drive that cannot be opened with administrator access ends it with an Error text.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using DiskGuard.Hardware.Detection;
using DiskGuard.Hardware.Interop;

namespace DiskGuard.Hardware;

/// <summary>
/// Read-only surface scan of a physical drive into a <see cref="SurfaceMap"/>.
/// </summary>
public sealed class SurfaceScanner
{
    /// <summary>Bytes per ReadFile call.</summary>
    private const int ChunkSize = 1 << 20;

    /// <summary>Region boundaries and the read buffer are kept to 4 KiB, a whole number of sectors on any drive.</summary>
    private const int Alignment = 4096;

    // A region's time per byte against the typical one: below FastBelow it is Fast, up to
    // SlowAbove Normal, up to VerySlowAbove Slow, beyond that VerySlow.
    private const double FastBelow = 0.7, SlowAbove = 2.0, VerySlowAbove = 5.0;

    /// <summary>
    /// The typical time per byte is never taken below that of 4 GB/s, so that timer and scheduler
    /// noise on a drive faster than that is not rated as slow.
    /// </summary>
    private const double MinTypicalSecondsPerByte = 1 / 4e9;

    /// <summary>
    /// Scans disk <paramref name="diskNumber"/> into <paramref name="map"/>, reporting progress after
    /// each region.
    /// </summary>
    public Task<SurfaceScanResult> RunAsync(int diskNumber, SurfaceMap map, IProgress<SurfaceScanProgress>? progress,
        CancellationToken cancellationToken) =>
        Task.Run(() => Run(diskNumber, map, progress, cancellationToken));

    private static unsafe SurfaceScanResult Run(int diskNumber, SurfaceMap map, IProgress<SurfaceScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        using var handle = DeviceHandle.Open($@"\\.\PhysicalDrive{diskNumber}", out bool admin, out int error);
        if (handle == null || !admin)
            return new SurfaceScanResult(false, false, 0, 0, 0, clock.Elapsed,
                $"Cannot open disk {diskNumber} with administrator access (Win32 error {error}).");
        long length = StorageDescriptors.Read(handle).Length;
        if (length <= 0)
            return new SurfaceScanResult(false, false, 0, 0, 0, clock.Elapsed, $"The size of disk {diskNumber} is unknown.");

        // Time per byte of every region read so far, kept sorted for the median.
        var rates = new List<double>();
        long bytesRead = 0;
        int errors = 0, slow = 0;
        byte* buffer = (byte*)NativeMemory.AlignedAlloc(ChunkSize, Alignment);
        try
        {
            for (int cell = 0; cell < map.Count; cell++)
            {
                long start = Boundary(cell), end = Boundary(cell + 1);
                var watch = Stopwatch.StartNew();
                bool failed = false;
                for (long offset = start; offset < end && !failed; offset += ChunkSize)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return new SurfaceScanResult(false, true, bytesRead, errors, slow, clock.Elapsed, null);
                    var overlapped = new NativeOverlapped { OffsetLow = (int)offset, OffsetHigh = (int)(offset >> 32) };
                    failed = !Native.ReadFile(handle, buffer, (int)Math.Min(ChunkSize, end - offset), out int read, &overlapped);
                    bytesRead += read;
                }

                if (end > start)
                {
                    SurfaceCell value = failed ? SurfaceCell.Error : Rate(rates, watch.Elapsed.TotalSeconds / (end - start));
                    map.Raise(cell, value);
                    if (value == SurfaceCell.Error)
                        errors++;
                    else if (value >= SurfaceCell.Slow)
                        slow++;
                }

                double fraction = (double)end / length, seconds = clock.Elapsed.TotalSeconds;
                progress?.Report(new SurfaceScanProgress(fraction, bytesRead / 1e6 / Math.Max(seconds, 1e-3),
                    fraction > 0 ? TimeSpan.FromSeconds(seconds * (1 - fraction) / fraction) : null, errors, slow));
            }
        }
        finally
        {
            NativeMemory.AlignedFree(buffer);
        }

        return new SurfaceScanResult(true, false, bytesRead, errors, slow, clock.Elapsed, null);

        // Region i starts at the i-th part of the length, rounded down to the alignment; the last ends at the end.
        long Boundary(int i) => i >= map.Count ? length : length * i / map.Count / Alignment * Alignment;
    }

    /// <summary>Adds the region's time per byte to the sorted list and rates it against the median.</summary>
    private static SurfaceCell Rate(List<double> rates, double secondsPerByte)
    {
        int at = rates.BinarySearch(secondsPerByte);
        rates.Insert(at < 0 ? ~at : at, secondsPerByte);
        double typical = Math.Max(rates[rates.Count / 2], MinTypicalSecondsPerByte);
        double ratio = secondsPerByte / typical;
        return ratio < FastBelow ? SurfaceCell.Fast
            : ratio <= SlowAbove ? SurfaceCell.Normal
            : ratio <= VerySlowAbove ? SurfaceCell.Slow
            : SurfaceCell.VerySlow;
    }
}
