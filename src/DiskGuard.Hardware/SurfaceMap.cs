/*
 * Holds the per-block results of a surface scan, plus the progress and final-result records
 * reported around it. A block's value only ever rises, so repeated results for one block keep the
 * highest.
 */
using DiskGuard.Hardware.Interop;
using Microsoft.Win32.SafeHandles;

namespace DiskGuard.Hardware;

/// <summary>One result per block of the device, in LBA order.</summary>
public sealed class SurfaceMap
{
    private readonly SurfaceCell[] _cells;

    /// <summary>
    /// Every cell starts at the enum's zero value.
    /// </summary>
    public SurfaceMap(int cells) => _cells = new SurfaceCell[cells];

    public int Count => _cells.Length;

    public SurfaceCell this[int index] => _cells[index];

    internal void Raise(int index, SurfaceCell value)
    {
        // Cells compare by the enum's underlying order, so a cell at 2 stays 2 when raised with 1.
        if (value > _cells[index]) _cells[index] = value;
    }

    /// <summary>
    /// Walks every cell on each call, so the cost grows with Count.
    /// </summary>
    public int CountOf(SurfaceCell kind) => _cells.Count(c => c == kind);
}

public sealed record SurfaceScanProgress(double Fraction, double MegabytesPerSecond, TimeSpan? Remaining,
    int ErrorBlocks, int SlowBlocks);

public sealed record SurfaceScanResult(
    bool Completed,
    bool Cancelled,
    long BytesRead,
    int ErrorBlocks,
    int SlowBlocks,
    TimeSpan Duration,
    string? Error);
