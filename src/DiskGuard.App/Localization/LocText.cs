/*
 * A text that follows the language: a catalog key with its arguments, formatted anew whenever the
 * culture changes. Option lists hold these instead of strings, so a language switch relabels them
 * without being rebuilt.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DiskGuard.App.Localization;

/// <summary>A localized label that raises <see cref="Text"/> again after a language change.</summary>
public sealed class LocText : ObservableObject
{
    private readonly string _key;
    private readonly object?[] _args;

    public LocText(string key, params object?[] args)
    {
        _key = key;
        _args = args;
        // Weak, so a label dropped with its option list does not live on in the singleton's event.
        WeakEventManager<LocalizationManager, EventArgs>.AddHandler(LocalizationManager.Instance,
            nameof(LocalizationManager.CultureChanged), (_, _) => OnPropertyChanged(nameof(Text)));
    }

    public string Text => _args.Length == 0
        ? LocalizationManager.Instance[_key]
        : LocalizationManager.Instance.Format(_key, _args);
}
