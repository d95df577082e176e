/*
 * One choice of a radio-style list on the settings and benchmark pages. It holds no selection of
 * its own: it asks a callback whether it is the current value and passes a pick on to another.
 * Whoever changes the value calls Notify on every option so the marks follow.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DiskGuard.App.Localization;

namespace DiskGuard.App.ViewModels;

/// <summary>A labelled choice whose checked state is read from, and written to, the settings.</summary>
public sealed class ChoiceOption(LocText label, Func<bool> isSelected, Action select) : ObservableObject
{
    public LocText Label { get; } = label;

    /// <summary>True while this is the stored value; checking it stores it, unchecking does nothing.</summary>
    public bool IsSelected
    {
        get => isSelected();
        set { if (value) select(); }
    }

    /// <summary>Refreshes the mark.</summary>
    public void Notify() => OnPropertyChanged(nameof(IsSelected));
}
