/*
 * One partition of a physical drive, given by number, byte offset and length. It counts as aligned
 * when the offset divides by 4096: 1048576 passes and 32256 fails.
 */
namespace DiskGuard.Core.Models;

/// <summary>
/// One partition of a physical drive; <see cref="StartingOffset"/> drives the
/// alignment finding (no exact-allocator-unit promise).
/// </summary>
public sealed record PartitionInfo(int Number, long StartingOffset, long Length)
{
    public string? Type { get; init; }

    public string? Name { get; init; }

    /// <summary>True when the partition starts on a 4 KiB boundary (1 MiB preferred).</summary>
    public bool IsAligned4K => StartingOffset % 4096 == 0;
}
