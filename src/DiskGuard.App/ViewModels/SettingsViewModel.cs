/*
 * Backs the settings page: each preference is a property that reads SettingsStore.Current and
 * writes through SettingsStore.Update with a record `with` copy, so a change is stored as soon as
 * a binding sets it. The constructor builds the choice lists (languages, themes, intervals, alarm
 * limits, RGB modes) once, as option objects that each hold a selected-test and a select action.
 * One handler on SettingsStore.Changed re-notifies every option and then raises a change for all
 * properties, which is how both the lists and the plain getters show the new state. A second
 * handler on EffectsService.Changed rebuilds or refreshes the effect list. Webhook tests run as an
 * async command that reports progress and outcome through two observable properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiskGuard.App.Localization;
using DiskGuard.App.Services;
using DiskGuard.Data;

namespace DiskGuard.App.ViewModels;

/// <summary>
/// Lets the user review and change the monitoring configuration. Preferences
/// are applied as soon as the user makes a choice instead of requiring a separate
/// save step.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Single source of truth for every getter below; nothing is cached in this class, so reads
    /// always reflect the latest Update.
    /// </summary>
    private readonly SettingsStore _settings;
    private readonly WebhookService _webhook;
    private readonly ThemeService _theme;
    private readonly EffectsService _effects;

    /// <summary>Interval options, localized per instance so changes to the language are reflected.</summary>
    public IReadOnlyList<ChoiceOption> Intervals { get; private set; } = [];

    /// <summary>HDD alarm limits.</summary>
    public IReadOnlyList<ChoiceOption> HddLimits { get; private set; } = [];

    /// <summary>SSD alarm limits.</summary>
    public IReadOnlyList<ChoiceOption> SsdLimits { get; private set; } = [];

    /// <summary>
    /// Order matters: fields are assigned before the effects handler and RefreshEffects run, and
    /// the lists exist before the settings handler can iterate them.
    /// </summary>
    public SettingsViewModel(SettingsStore settings, AppPaths paths,
        WebhookService webhook, ThemeService theme, EffectsService effects)
    {
        _settings = settings;
        _webhook = webhook;
        _theme = theme;
        _effects = effects;
        // The handler calls RefreshEffects, which reads _effects, so the field must already be
        // set.
        effects.Changed += (_, _) => RefreshEffects();
        // The selected-test reads effects.RgbMode while the action writes settings.RgbLightMode,
        // so an option only shows as selected once the effects service reflects the stored value.
        RgbModes = EffectsService.RgbModes.Select(m => new ChoiceOption(
            new LocText("RgbMode_" + m), () => effects.RgbMode == m,
            () => settings.Update(s => s with { RgbLightMode = m }))).ToList();
        Paths = paths;
        // The automatic option goes first, so it heads the list ahead of the supported languages.
        List<LanguageOption> languages = [new LanguageOption("auto", "Settings_LanguageAuto", settings)];
        languages.AddRange(LocalizationManager.SupportedLanguages.Select(c =>
            new LanguageOption(c, "Lang_" + c, settings)));
        Languages = [.. languages];
        Themes = ThemeService.AvailableThemes.Select(t => new ThemeOption(t, settings, theme.Load(t))).ToList();
        BuildChoices();
        RefreshEffects();
        // Because setters never raise PropertyChanged themselves, this handler is what refreshes
        // the page after any Update, including changes made elsewhere.
        settings.Changed += (_, _) =>
        {
            foreach (LanguageOption l in Languages) l.Notify();
            foreach (ThemeOption t in Themes) t.Notify();
            foreach (ChoiceOption c in Intervals.Concat(HddLimits).Concat(SsdLimits).Concat(RgbModes))
                c.Notify();
            // An empty property name tells WPF that every property changed, so computed getters
            // such as Celsius, HasApiKey and NeedsLanguageReview are re-read in one go.
            OnPropertyChanged(string.Empty);
        };
    }

    /// <summary>
    /// Exposed so the view can bind to it; the location properties at the end read from it.
    /// </summary>
    public AppPaths Paths { get; }

    /// <summary>Supported languages plus automatic system-default mode.</summary>
    public IReadOnlyList<LanguageOption> Languages { get; }

    /// <summary>Selectable color themes.</summary>
    public IReadOnlyList<ThemeOption> Themes { get; }

    /// <summary>True when the UI language is neither German nor English.</summary>
    public bool NeedsLanguageReview => LocalizationManager.Instance.Culture.TwoLetterISOLanguageName
        is not ("de" or "en");

    /// <summary>The visual effects available on this installation.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<EffectOption> Effects { get; private set; } = [];

    /// <summary>
    /// Rebuilds the effect options only when the available ids differ in content or order;
    /// SequenceEqual treats [A,B] to [B,A] as a change. Otherwise the existing objects are kept and
    /// only notified, which keeps bound items stable.
    /// </summary>
    private void RefreshEffects()
    {
        IReadOnlyList<string> ids = _effects.Available;
        bool changed = !Effects.Select(e => e.Id).SequenceEqual(ids);
        // Assigning Effects raises PropertyChanged through the generated setter, so the bound list
        // is replaced.
        if (changed) Effects = ids.Select(id => new EffectOption(id, _effects)).ToList();
        foreach (EffectOption e in Effects) e.Notify();
        // These computed flags depend on Effects, the available ids or the theme, so they are
        // raised by hand after each refresh.
        OnPropertyChanged(nameof(HasEffects));
        OnPropertyChanged(nameof(HasRgbModes));
        OnPropertyChanged(nameof(AnimationsOff));
        OnPropertyChanged(nameof(IsHighContrast));
    }

    /// <summary>RGB lighting choice.</summary>
    public IReadOnlyList<ChoiceOption> RgbModes { get; }

    /// <summary>True when at least one effect is available.</summary>
    public bool HasEffects => Effects.Count > 0;

    /// <summary>True when the RGB border effect is available.</summary>
    public bool HasRgbModes => _effects.Available.Contains("RgbBorder");

    /// <summary>True when animations are not allowed and an available effect is animated.</summary>
    public bool AnimationsOff => !EffectsService.AnimationsAllowed &&
                                 Effects.Any(e => EffectsService.All[e.Id].Animated);

    /// <summary>Whether a high-contrast theme is active.</summary>
    public bool IsHighContrast => _theme.IsHighContrast;

    /// <summary>True, wenn Celsius als Einheit gewählt ist.</summary>
    public bool Celsius
    {
        // Celsius and Fahrenheit form a radio pair over one enum value.
        get => _settings.Current.TemperatureUnit == TemperatureUnit.Celsius;
        set
        {
            // A false from the deselected button is ignored; only the true from the newly chosen
            // button writes, so the pair causes one Update per click.
            if (value) _settings.Update(s => s with { TemperatureUnit = TemperatureUnit.Celsius });
        }
    }

    /// <summary>True, wenn Fahrenheit als Einheit gewählt ist.</summary>
    public bool Fahrenheit
    {
        get => _settings.Current.TemperatureUnit == TemperatureUnit.Fahrenheit;
        set
        {
            if (value) _settings.Update(s => s with { TemperatureUnit = TemperatureUnit.Fahrenheit });
        }
    }

    /// <summary>True, wenn dezimale Einheiten bevorzugt werden.</summary>
    public bool DecimalUnits
    {
        // Same radio-pair pattern as the temperature unit: only a true value writes.
        get => _settings.Current.CapacityUnit == CapacityUnit.Decimal;
        set
        {
            if (value) _settings.Update(s => s with { CapacityUnit = CapacityUnit.Decimal });
        }
    }

    /// <summary>True, wenn binäre Einheiten bevorzugt werden.</summary>
    public bool BinaryUnits
    {
        get => _settings.Current.CapacityUnit == CapacityUnit.Binary;
        set
        {
            if (value) _settings.Update(s => s with { CapacityUnit = CapacityUnit.Binary });
        }
    }

    /// <summary>True, wenn Seriennummern maskiert werden sollen.</summary>
    public bool MaskSerialNumbers
    {
        get => _settings.Current.MaskSerialNumbers;
        // Plain toggles write the bound value straight through, true or false.
        set => _settings.Update(s => s with { MaskSerialNumbers = value });
    }

    /// <summary>True, wenn die periodischen Messungen aktiv sind.</summary>
    public bool MonitoringEnabled
    {
        get => _settings.Current.MonitoringEnabled;
        set => _settings.Update(s => s with { MonitoringEnabled = value });
    }

    /// <summary>True, wenn Benachrichtigungen erlaubt sind.</summary>
    public bool NotificationsEnabled
    {
        get => _settings.Current.NotificationsEnabled;
        set => _settings.Update(s => s with { NotificationsEnabled = value });
    }

    /// <summary>True, wenn beim Schließen in den Infobereich minimiert wird.</summary>
    public bool CloseToTray
    {
        get => _settings.Current.CloseToTray;
        set => _settings.Update(s => s with { CloseToTray = value });
    }

    /// <summary>Sends an on-demand example notification.</summary>
    public Action? SendTestNotification { get; set; }

    /// <summary>
    /// The generated command does nothing while SendTestNotification is null.
    /// </summary>
    [RelayCommand]
    private void TestNotification() => SendTestNotification?.Invoke();

    /// <summary>
    /// Each option pairs a label, a test against the current value and an action that writes it.
    /// Choosing 50 in HddLimits stores 50, Changed fires, and the 50 option reports selected while
    /// 45 no longer does. A stored value outside the list, such as 52, leaves no option selected.
    /// </summary>
    private void BuildChoices()
    {
        Intervals = AppSettings.IntervalOptions
            .Select(m => new ChoiceOption(
                new LocText("Settings_IntervalValue", m),
                () => _settings.Current.MonitoringIntervalMinutes == m,
                () => _settings.Update(s => s with { MonitoringIntervalMinutes = m })))
            .ToList();

        HddLimits = new[] { 45, 50, 55, 60 }
            .Select(c => new ChoiceOption(
                new LocText("Value_Celsius", c),
                () => _settings.Current.TemperatureAlertHddCelsius == c,
                () => _settings.Update(s => s with { TemperatureAlertHddCelsius = c })))
            .ToList();

        SsdLimits = new[] { 60, 65, 70, 75, 80 }
            .Select(c => new ChoiceOption(
                new LocText("Value_Celsius", c),
                () => _settings.Current.TemperatureAlertSsdCelsius == c,
                () => _settings.Update(s => s with { TemperatureAlertSsdCelsius = c })))
            .ToList();
    }

    /// <summary>True, wenn Webhook-Benachrichtigungen erlaubt sind.</summary>
    public bool WebhookEnabled
    {
        get => _settings.Current.WebhookEnabled;
        set => _settings.Update(s => s with { WebhookEnabled = value });
    }

    /// <summary>The notification webhook URL.</summary>
    public string WebhookUrl
    {
        get => _settings.Current.WebhookUrl;
        // The URL is trimmed before storing, so pasted surrounding spaces disappear once the
        // Changed refresh re-reads it.
        set => _settings.Update(s => s with { WebhookUrl = value.Trim() });
    }

    /// <summary>Result of the last webhook test.</summary>
    [ObservableProperty]
    public partial string? WebhookMessage { get; private set; }

    /// <summary>Severity of <see cref="WebhookMessage"/> for styling.</summary>
    [ObservableProperty]
    public partial string WebhookMessageKey { get; private set; } = "Info";

    /// <summary>Sends a test webhook.</summary>
    [RelayCommand]
    private async Task TestWebhookAsync()
    {
        // The sending message and Info key are set before awaiting, so the page shows progress
        // during the send.
        LocalizationManager l = LocalizationManager.Instance;
        WebhookMessage = l["Webhook_Sending"];
        WebhookMessageKey = "Info";
        (bool ok, string error) = await _webhook
            .SendAsync("Test", l["Webhook_TestTitle"], l["Webhook_TestBody"]).ConfigureAwait(true);
        // ConfigureAwait(true) resumes on the calling context, so these bound properties are set
        // on the UI thread. A failure includes the returned error text in the message.
        WebhookMessage = ok ? l["Webhook_TestOk"] : l.Format("Webhook_TestFailed", error);
        // The key is always one of Info, Good or Caution.
        WebhookMessageKey = ok ? "Good" : "Caution";
    }

    /// <summary>True, wenn KI-Erklärungen verwendet werden sollen.</summary>
    public bool AiEnabled
    {
        get => _settings.Current.AiEnabled;
        set => _settings.Update(s => s with { AiEnabled = value });
    }

    /// <summary>Address of the AI endpoint.</summary>
    public string AiEndpoint
    {
        get => _settings.Current.AiEndpoint;
        // Trimmed like the webhook URL.
        set => _settings.Update(s => s with { AiEndpoint = value.Trim() });
    }

    /// <summary>Model name sent to <see cref="AiEndpoint"/>.</summary>
    public string AiModel
    {
        get => _settings.Current.AiModel;
        // Trimmed before storing, like the endpoint.
        set => _settings.Update(s => s with { AiModel = value.Trim() });
    }

    /// <summary>Whether a key has already been stored.</summary>
    public bool HasApiKey => _settings.Current.AiApiKeyProtected.Length > 0;

    /// <summary>Stores the API key in protected form.</summary>
    public void SetApiKey(string key) =>
        _settings.Update(s => s with { AiApiKeyProtected = AiExplanationService.Protect(key.Trim()) });

    /// <summary>Whether the update check is enabled.</summary>
    public bool UpdateCheckEnabled
    {
        get => _settings.Current.UpdateCheckEnabled;
        set => _settings.Update(s => s with { UpdateCheckEnabled = value });
    }

    /// <summary>Where the settings file currently lives.</summary>
    public string SettingsLocation => Paths.SettingsFile;
    /// <summary>Where the history database currently lives.</summary>
    public string HistoryLocation => Paths.HistoryDatabase;
    /// <summary>Where log files are written.</summary>
    public string LogLocation => Paths.LogDirectory;
    /// <summary>True when running in portable mode.</summary>
    public bool IsPortable => Paths.IsPortable;
}
