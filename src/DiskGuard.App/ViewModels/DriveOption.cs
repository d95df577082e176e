/*
 * Stands for one drive in a checkable menu without storing any selection of its own: it asks a
 * callback which drive is current and passes a selection on to another callback. Whoever changes
 * the current drive must call Notify on every option so the checkmarks refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DiskGuard.App.ViewModels;

/// <summary>
/// One drive in the header menu: its checkable face, and the drive it stands for.
/// </summary>
public sealed class DriveOption : ObservableObject
{
    private readonly Func<DriveViewModel?> _current;
    private readonly Action<DriveViewModel> _select;

    public DriveOption(
        DriveViewModel drive,
        Func<DriveViewModel?> current,
        Action<DriveViewModel> select)
    {
        _current = current;
        _select  = select;
        Drive    = drive;
    }

    public DriveViewModel Drive { get; }

    /// <summary>Drive letters and model, or the model alone when there are no letters.</summary>
    public string Label => string.IsNullOrEmpty(Drive.Letters)
        ? Drive.Model
        : Drive.Letters + " · " + Drive.Model;

    /// <summary>True while this drive is the one shown; selecting it shows it.</summary>
    public bool IsSelected
    {
        // This compares references, so only the very same view model instance counts as shown, not
        // an equal-looking one.
        get => ReferenceEquals(_current(), Drive);
        // Unchecking is ignored. A drive stops being shown only when another one is selected.
        set { if (value) _select(Drive); }
    }

    /// <summary>Refreshes the mark.</summary>
    public void Notify() => OnPropertyChanged(nameof(IsSelected));
}
