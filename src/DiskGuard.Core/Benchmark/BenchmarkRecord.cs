/*
 * Holds one persisted benchmark as an immutable record whose results form a matrix of test kind by
 * I/O direction. Find picks a cell by a linear search over Results and, if two entries share a
 * cell, returns the first. Records are identified by the drive's store key, with model and volume
 * kept alongside.
 */
using System.Text.Json.Serialization;
using DiskGuard.Core.Models;

namespace DiskGuard.Core.Benchmark;

/// <summary>
/// The persisted record of one benchmark, keyed by <see cref="DriveKey"/>
/// rather than by volume letter.
/// </summary>
public sealed record BenchmarkRecord
{
    public long Id { get; init; }

    /// <summary>The store key of the drive. An opaque cookie at this layer.</summary>
    public required string DriveKey { get; init; }

    public required string Model { get; init; }
    public required string Volume { get; init; }
    public DateTimeOffset Timestamp { get; init; }

    /// <summary>The size every test file was actually laid out at.</summary>
    public long FileSizeBytes { get; init; }

    /// <summary>Measured runs per test.</summary>
    public int Runs { get; init; }

    /// <summary>
    /// Whether the benchmark was run with data the drive's controller treats
    /// as compressible, which changes the score on any modern SSD.
    /// </summary>
    public bool ZeroData { get; init; }

    /// <summary>Hottest sensor reading, or <c>null</c> when none is exposed.</summary>
    public int? MaxTemperatureCelsius { get; init; }

    /// <summary>
    /// Left unset, this is None, the enum's first member, meaning the run completed.
    /// </summary>
    public BenchmarkAbortReason Abort { get; init; }

    /// <summary>
    /// Defaults to an empty list, so Find on a record built without results returns null instead of
    /// throwing.
    /// </summary>
    public IReadOnlyList<TestResult> Results { get; init; } = [];

    /// <summary>The result for one cell of the matrix, or <c>null</c> when that cell was never run.</summary>
    public TestResult? Find(BenchmarkKind kind, IoDirection direction) =>
        Results.FirstOrDefault(r => r.Kind == kind && r.Direction == direction);
}
