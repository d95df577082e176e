/*
 * The App's text source over the string catalog it shares with the command-line program. One
 * instance serves the whole process. SetLanguage resolves a language code ("auto" follows
 * Windows), makes it the thread culture for number and date formatting, and then tells everyone:
 * bindings to the indexer through PropertyChanged, code through CultureChanged. A key missing from
 * the catalog shows as the key itself, so a gap is visible instead of blank.
 */
using System.Globalization;
using System.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using DiskGuard.Reporting;

namespace DiskGuard.App.Localization;

/// <summary>
/// Localized texts of the App, bindable as <c>{Binding [Key], Source={x:Static loc:LocalizationManager.Instance}}</c>.
/// </summary>
public sealed class LocalizationManager : ObservableObject, ITextSource
{
    private static readonly ResourceManager Resources =
        new("DiskGuard.App.Resources.Strings", typeof(LocalizationManager).Assembly);

    private LocalizationManager()
    {
    }

    public static LocalizationManager Instance { get; } = new();

    /// <summary>The languages the catalog has reviewed texts for.</summary>
    public static IReadOnlyList<string> SupportedLanguages => Languages.Supported;

    public CultureInfo Culture { get; private set; } = CultureInfo.CurrentUICulture;

    /// <summary>Raised after the culture changed, once every text already reads the new language.</summary>
    public event EventHandler? CultureChanged;

    public string this[string key] => Resources.GetString(key, Culture) ?? key;

    public string Format(string key, params object?[] args) => string.Format(Culture, this[key], args);

    /// <summary>Switches to a language code, or to the Windows language for "auto".</summary>
    public void SetLanguage(string? language)
    {
        var culture = Languages.Resolve(language);
        if (culture.Name == Culture.Name && CultureInfo.CurrentUICulture.Name == culture.Name)
        {
            return;
        }

        Culture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        // "Item[]" refreshes every indexer binding at once.
        OnPropertyChanged("Item[]");
        OnPropertyChanged(nameof(Culture));
        CultureChanged?.Invoke(this, EventArgs.Empty);
    }
}
