/*
 * Keeps one theme ResourceDictionary merged into the application resources and swaps it on
 * request. Apply checks the requested name, falling back to the default. It replaces the name with
 * the contrast theme while Windows high contrast is on, then gets the dictionary and replaces the
 * previously merged one before raising ThemeChanged. Named themes are loaded once from pack URIs
 * and cached, and the contrast dictionary is built from SystemColors. Both pass through Complete,
 * which fills in derived brushes and default values. The constructor reapplies the last request
 * whenever the high-contrast setting changes.
 */
using System.Windows;
using System.Windows.Media;

namespace DiskGuard.App.Services;

/// <summary>
/// Swaps the active colour theme. Every theme is the same set of semantic tokens, so the rest
/// of the app is untouched: templates and components reference tokens, never literal colours.
/// High Contrast follows the Windows setting and applies SystemColors, not a named theme.
/// </summary>
public sealed class ThemeService
{
    public const string DefaultTheme = "Graphite";
    public const string ContrastTheme = "Contrast";

    /// <summary>
    /// Only these names reach Load; Apply replaces any other name with DefaultTheme.
    /// </summary>
    public static readonly IReadOnlyList<string> AvailableThemes =
    [
        "AuroraLight", "Graphite", "Nordfrost", "RgbOverdrive",
        "PixelQuest", "Synthwave2086", "NebulaCommand", "PhosphorTerminal",
    ];

    /// <summary>Colour tokens every theme must define. Exposed so theme completeness stays testable.</summary>
    public static readonly IReadOnlyList<string> ColorTokens =
    [
        "Background", "BackgroundAlt", "Surface", "SurfaceAlt", "SurfaceHover", "SurfacePressed",
        "Border", "BorderStrong", "Text", "TextSecondary", "TextOnAccent",
        "Accent", "AccentHover", "AccentSubtle",
        "Good", "Info", "Watch", "Caution", "Critical", "Unknown",
    ];

    /// <summary>
    /// Statuses that get a derived "Subtle" badge brush; in contrast mode they all collapse to
    /// system colours.
    /// </summary>
    private static readonly string[] StatusTokens = ["Good", "Info", "Watch", "Caution", "Critical", "Unknown"];

    public static readonly System.Windows.Media.Effects.Effect? NullEffect = null;

    /// <summary>
    /// The exact instance merged last, kept so that instance is the one removed at the next switch.
    /// </summary>
    private ResourceDictionary? _current;
    /// <summary>
    /// Keyed by theme name, so applying a theme again reuses the already completed instance.
    /// </summary>
    private readonly Dictionary<string, ResourceDictionary> _cache = new();
    /// <summary>
    /// The user's choice is remembered even while contrast overrides it, so turning high contrast
    /// off restores it.
    /// </summary>
    private string _requested = DefaultTheme;

    /// <summary>
    /// Empty until the first Apply, so the first call never takes the early return.
    /// </summary>
    public string CurrentTheme { get; private set; } = "";
    public bool IsHighContrast => CurrentTheme == ContrastTheme;
    public event EventHandler? ThemeChanged;

    public ThemeService()
    {
        // The reapply is queued on the application dispatcher because Apply edits application
        // resources. force: true rebuilds even when the target name is unchanged; with no running
        // application nothing is queued.
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.HighContrast))
                Application.Current?.Dispatcher.BeginInvoke(() => Apply(_requested, force: true));
        };
    }

    /// <summary>Applies a theme by name; contrast-preferring environments override with Contrast.</summary>
    public void Apply(string theme, bool force = false)
    {
        // For example, Apply("Missing") stores and applies "Graphite".
        _requested = AvailableThemes.Contains(theme) ? theme : DefaultTheme;
        string target = SystemParameters.HighContrast ? ContrastTheme : _requested;
        if (target == CurrentTheme && !force) return;

        var dict = target == ContrastTheme ? BuildContrast() : Load(target);
        var merged = Application.Current.Resources.MergedDictionaries;
        // The old dictionary is removed before the new one goes in at index 0. Later merged
        // dictionaries take precedence in WPF lookup, so any dictionary merged after it can
        // override theme keys.
        if (_current is not null) merged.Remove(_current);
        merged.Insert(0, dict);
        _current = dict;
        CurrentTheme = target;
        // Raised after CurrentTheme is updated, so handlers read the new name.
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    public ResourceDictionary Load(string name)
    {
        if (_cache.TryGetValue(name, out var cached)) return cached;

        // Setting Source loads the XAML; Complete then adds defaults before the dictionary is
        // cached.
        var dict = new ResourceDictionary { Source = new Uri($"pack://application:,,,/DiskGuardAI;component/Themes/{name}.xaml", UriKind.Absolute) };
        Complete(dict);
        _cache[name] = dict;
        return dict;
    }

    /// <summary>
    /// Derives the shared tokens a theme does not have to restate: badge fills as a mixed
    /// status hue over the background, plus typography, shape, and geometry defaults. Themes
    /// can override any derived value by defining the key explicitly.
    /// </summary>
    public static void Complete(ResourceDictionary d)
    {
        // A missing or non-Color token resolves to magenta, so the gap shows up on screen.
        Color Col(string token) => d["Color." + token] is Color color ? color : Colors.Magenta;

        // Keys the dictionary already has always win, which is how a theme overrides derived
        // values; freezable values are frozen before storing.
        void SetDefault(string key, object? value)
        {
            if (d.Contains(key)) return;
            if (value is Freezable freezable && freezable.CanFreeze) freezable.Freeze();
            d[key] = value;
        }

        foreach (var token in ColorTokens)
            SetDefault("Brush." + token, new SolidColorBrush(Col(token)));

        // A subtle fill composites Surface over Background by Surface's alpha, then moves 16%
        // toward the status hue. For example, surface (20,20,20) with status (200,40,40) gives
        // (49,23,23).
        var surface = Col("Surface");
        foreach (var status in StatusTokens)
            SetDefault("Brush." + status + "Subtle",
                new SolidColorBrush(Mix(Opaque(surface, Col("Background")), Col(status), 0.16)));

        // These aliases reuse brush instances stored above, so they must come after the Brush.*
        // loop.
        SetDefault("Brush.HeaderGlow", d["Brush.Surface"]);
        SetDefault("Brush.CardBorder", d["Brush.Border"]);
        SetDefault("Brush.AccentFill", d["Brush.Accent"]);
        SetDefault("Brush.Title", d["Brush.Text"]);
        SetDefault("Brush.Number", d["Brush.Text"]);
        SetDefault("Brush.Heart", d["Brush.Critical"]);
        // Text colour at alpha 12 of 255, roughly 5%, tints alternate rows.
        SetDefault("Brush.RowAlt", new SolidColorBrush(Color.FromArgb(12, Col("Text").R, Col("Text").G, Col("Text").B)));
        SetDefault("Brush.GridLine", d["Brush.Border"]);

        SetDefault("Effect.CardShadow", NullEffect);
        SetDefault("Effect.Glow", NullEffect);

        SetDefault("Font.Body", new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI"));
        SetDefault("Font.Display", new System.Windows.Media.FontFamily("Segoe UI Variable Display, Segoe UI"));
        SetDefault("Font.Mono", new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"));
        SetDefault("Font.Icon", new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"));
        // Font.Number and FontSize.Number alias keys set just before them, so their order matters.
        SetDefault("Font.Number", d["Font.Display"]);

        SetDefault("FontSize.Small", 11d);
        SetDefault("FontSize.Body", 13d);
        SetDefault("FontSize.Subtitle", 14.5);
        SetDefault("FontSize.Title", 19d);
        SetDefault("FontSize.Hero", 28d);
        SetDefault("FontSize.Number", d["FontSize.Subtitle"]);

        SetDefault("Radius.Card", new CornerRadius(10));
        SetDefault("Radius.Control", new CornerRadius(6));
        SetDefault("Radius.Pill", new CornerRadius(14));
        SetDefault("Padding.Card", new Thickness(20, 16, 20, 16));
        SetDefault("Thickness.CardBorder", new Thickness(1));

        SetDefault("Badge.Style", "Ring");
        SetDefault("Theme.Effects", "");
        // A theme counts as dark unless it says otherwise.
        SetDefault("Theme.IsDark", true);
    }

    /// <summary>
    /// Maps every theme token onto the active SystemColors palette. The contrast rule holds
    /// by construction: text colour always comes from the same palette as its background.
    /// </summary>
    private static ResourceDictionary BuildContrast()
    {
        // Dark when the window colour's channel sum is under 384, an average below 128; white
        // (765) is light.
        var dict = new ResourceDictionary
        {
            ["Theme.Id"] = ContrastTheme,
            ["Theme.IsDark"] = SystemColors.WindowColor.R + SystemColors.WindowColor.G + SystemColors.WindowColor.B < 384,
            ["Color.Background"] = SystemColors.WindowColor,
            ["Color.BackgroundAlt"] = SystemColors.WindowColor,
            ["Color.Surface"] = SystemColors.WindowColor,
            ["Color.SurfaceAlt"] = SystemColors.WindowColor,
            ["Color.SurfaceHover"] = SystemColors.HighlightColor,
            ["Color.SurfacePressed"] = SystemColors.HighlightColor,
            ["Color.Border"] = SystemColors.WindowTextColor,
            ["Color.BorderStrong"] = SystemColors.WindowTextColor,
            ["Color.Text"] = SystemColors.WindowTextColor,
            ["Color.TextSecondary"] = SystemColors.WindowTextColor,
            ["Color.TextOnAccent"] = SystemColors.HighlightTextColor,
            ["Color.Accent"] = SystemColors.HotTrackColor,
            ["Color.AccentHover"] = SystemColors.HighlightColor,
            ["Color.AccentSubtle"] = SystemColors.WindowColor,
        };
        // Every status shows in window text colour with a window-coloured fill, so status hues
        // never drop below system contrast.
        foreach (var s in StatusTokens)
        {
            dict["Color." + s] = SystemColors.WindowTextColor;
            dict["Brush." + s + "Subtle"] = new System.Windows.Media.SolidColorBrush(SystemColors.WindowColor);
        }
        // Set before Complete so its defaults leave these values alone.
        dict["Brush.AccentFill"] = new System.Windows.Media.SolidColorBrush(SystemColors.HighlightColor);
        dict["Brush.RowAlt"] = new System.Windows.Media.SolidColorBrush(SystemColors.WindowColor);
        Complete(dict);
        return dict;
    }

    /// <summary>
    /// Blends top over under by top's alpha: 255 gives top, 0 gives under.
    /// </summary>
    private static Color Opaque(Color top, Color under) =>
        Mix(under, Color.FromRgb(top.R, top.G, top.B), top.A / 255.0);

    /// <summary>
    /// Per-channel linear interpolation with rounding: t = 0 gives a, t = 1 gives b, and the result
    /// is always opaque.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb(
        (byte)Math.Round(a.R + (b.R - a.R) * t),
        (byte)Math.Round(a.G + (b.G - a.G) * t),
        (byte)Math.Round(a.B + (b.B - a.B) * t));
}
