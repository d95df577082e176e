/*
 * One entry of the theme gallery: the theme's name and label, and its background and accent
 * brushes taken from its dictionary, so the settings page can show a swatch of a theme before it
 * is applied. Checking it stores the name; the App applies it from the settings' Changed event.
 */
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DiskGuard.App.Localization;
using DiskGuard.Data;

namespace DiskGuard.App.ViewModels;

/// <summary>A selectable colour theme with a preview of its colours.</summary>
public sealed class ThemeOption(string name, SettingsStore settings, ResourceDictionary theme) : ObservableObject
{
    public string Name { get; } = name;

    public LocText Label { get; } = new("Theme_" + name);

    public Brush? Background { get; } = theme["Brush.Background"] as Brush;
    public Brush? Accent { get; } = theme["Brush.Accent"] as Brush;

    public bool IsSelected
    {
        get => settings.Current.Theme == Name;
        set { if (value) settings.Update(s => s with { Theme = Name }); }
    }

    public void Notify() => OnPropertyChanged(nameof(IsSelected));
}
