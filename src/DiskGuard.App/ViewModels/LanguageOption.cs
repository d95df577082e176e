/*
 * One entry of the language list: a language code, or "auto" for the Windows language, with its
 * label. Checking it stores the code in the settings; the App then switches the language from the
 * settings' Changed event.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DiskGuard.App.Localization;
using DiskGuard.Data;

namespace DiskGuard.App.ViewModels;

/// <summary>A selectable interface language.</summary>
public sealed class LanguageOption(string code, string labelKey, SettingsStore settings) : ObservableObject
{
    public string Code { get; } = code;

    public LocText Label { get; } = new(labelKey);

    public bool IsSelected
    {
        get => settings.Current.Language == Code;
        set { if (value) settings.Update(s => s with { Language = Code }); }
    }

    public void Notify() => OnPropertyChanged(nameof(IsSelected));
}
