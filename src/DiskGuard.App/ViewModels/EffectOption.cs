/*
 * One switch of the effects list: an effect the current theme offers, on or off. The state lives
 * in the EffectsService (and through it in the settings); Notify refreshes the switch after it
 * changed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DiskGuard.App.Localization;
using DiskGuard.App.Services;

namespace DiskGuard.App.ViewModels;

/// <summary>An effect of the current theme with its on/off switch.</summary>
public sealed class EffectOption(string id, EffectsService effects) : ObservableObject
{
    public string Id { get; } = id;

    public LocText Label { get; } = new("Effect_" + id);

    public bool IsOn
    {
        get => effects[Id];
        set => effects.Set(Id, value);
    }

    public void Notify() => OnPropertyChanged(nameof(IsOn));
}
