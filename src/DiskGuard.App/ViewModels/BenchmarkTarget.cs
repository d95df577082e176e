/*
 * One volume the benchmark can run on: a drive letter with its volume and the drive it lies on.
 * Like the other options it keeps no selection itself; the benchmark page decides which target is
 * current, and Notify refreshes the mark after a change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DiskGuard.Core.Models;

namespace DiskGuard.App.ViewModels;

/// <summary>A drive letter to benchmark, as the target list shows it.</summary>
public sealed class BenchmarkTarget(DriveViewModel drive, VolumeInfo volume, string letter,
    Action<BenchmarkTarget> select, Func<BenchmarkTarget, bool> isSelected) : ObservableObject
{
    public DriveViewModel Drive { get; } = drive;
    public VolumeInfo Volume { get; } = volume;

    /// <summary>The letter as Windows shows it, e.g. "D:".</summary>
    public string Letter { get; } = letter;

    /// <summary>The volume's root folder, where the test file goes, e.g. "D:\".</summary>
    public string Root { get; } = letter.TrimEnd('\\') + "\\";

    public string Label => $"{Letter} {Volume.Label} · {Drive.Model}";

    public bool IsSelected
    {
        get => isSelected(this);
        set { if (value) select(this); }
    }

    public void Notify() => OnPropertyChanged(nameof(IsSelected));
}
