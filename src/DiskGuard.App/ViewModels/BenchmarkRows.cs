/*
 * The benchmark page's display rows, already formatted: one row per test with its read and write
 * cell, and one entry per stored run in the history list.
 */
using DiskGuard.Core.Benchmark;

namespace DiskGuard.App.ViewModels;

/// <summary>One test of the result table.</summary>
public sealed record BenchmarkRow(string Label, BenchmarkCell Read, BenchmarkCell Write);

/// <summary>
/// One measured cell: speed, IOPS and latency texts, and the change against the previous run with
/// its status key (Good, Watch, Caution or Unknown).
/// </summary>
public sealed record BenchmarkCell(string Speed, string Iops, string Latency, string? Change, string ChangeKey);

/// <summary>A stored run in the history list, with its sequential read and write speeds.</summary>
public sealed record BenchmarkHistoryItem(BenchmarkRecord Record, string When, string Volume, string Read, string Write);
