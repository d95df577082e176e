/*
 * Decides which visual effects are live. A theme offers effects through its "Theme.Effects"
 * resource (ids from the catalog, comma-separated); each offered one shows its catalog default
 * unless the settings list it as switched the other way. Effects run only while Windows allows animations and the
 * attached window is shown and not minimized. Any change of theme, settings, the animation switch
 * or the window's visibility raises Changed, which the effect elements and the settings page
 * follow. The RGB border is painted here, onto the attached window, in the chosen RGB mode.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DiskGuard.Data;

namespace DiskGuard.App.Services;

/// <summary>The effects of the current theme, their switches, and whether they may animate now.</summary>
public sealed partial class EffectsService
{
    /// <summary>The ways the RGB border lights: cycling colours, the health colour, or the theme accent.</summary>
    public static readonly IReadOnlyList<string> RgbModes = ["Rainbow", "Status", "Accent"];

    private readonly SettingsStore _settings;
    private Window? _window;
    private TimeSpan _lastFrame;
    private double _hue;
    private bool _rendering;

    public EffectsService(SettingsStore settings, ThemeService theme)
    {
        _settings = settings;
        Instance = this;
        theme.ThemeChanged += (_, _) => Raise();
        settings.Changed += (_, _) => Raise();
        SystemParameters.StaticPropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
                Application.Current?.Dispatcher.BeginInvoke(Raise);
        };
    }

    /// <summary>The one instance the host created; null before that (e.g. in the designer).</summary>
    public static EffectsService? Instance { get; private set; }

    /// <summary>Windows' "show animations" setting; without it nothing moves.</summary>
    public static bool AnimationsAllowed => SystemParameters.ClientAreaAnimation;

    public event EventHandler? Changed;

    /// <summary>Ids the current theme offers, in catalog order.</summary>
    public IReadOnlyList<string> Available
    {
        get
        {
            var offered = (Application.Current?.TryFindResource("Theme.Effects") as string ?? "")
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // Sounds are offered wherever an effect that plays one is.
            return All.Keys.Where(id => offered.Contains(id)
                || id == "Sounds" && offered.Any(o => o is "LevelUp" or "DamageNumbers")).ToList();
        }
    }

    /// <summary>True when the theme offers the effect and it is switched on.</summary>
    public bool this[string id] => Available.Contains(id) && All[id].DefaultOn != Toggled(_settings.Current).Contains(id);

    /// <summary>Switches one effect on or off; stored in the settings as a change from its default.</summary>
    public void Set(string id, bool on) => _settings.Update(s => s with
    {
        EffectsToggled = string.Join(",", Toggled(s).Where(t => t != id).Concat(on != All[id].DefaultOn ? [id] : [])),
    });

    private static string[] Toggled(AppSettings s) => s.EffectsToggled.Split(',', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>True while effects may animate: animations allowed and the window on screen.</summary>
    public bool IsRunning => AnimationsAllowed
        && _window is { IsVisible: true } w && w.WindowState != WindowState.Minimized;

    public string RgbMode => _settings.Current.RgbLightMode;

    /// <summary>The overall health key the RGB border shows in the Status mode.</summary>
    public string StatusKey
    {
        get;
        set
        {
            field = value;
            PaintBorder();
        }
    } = "Unknown";

    /// <summary>Follows the window's visibility and state, and paints its RGB border.</summary>
    public void AttachWindow(Window window)
    {
        _window = window;
        window.IsVisibleChanged += (_, _) => Raise();
        window.StateChanged += (_, _) => Raise();
        Raise();
    }

    /// <summary>Fully saturated colour at a hue angle in degrees (0 red, 120 green, 240 blue).</summary>
    public static Color Hue(double degrees)
    {
        var h = (degrees % 360 + 360) % 360 / 60;
        var x = (byte)Math.Round(255 * (1 - Math.Abs(h % 2 - 1)));
        return (int)h switch
        {
            0 => Color.FromRgb(255, x, 0),
            1 => Color.FromRgb(x, 255, 0),
            2 => Color.FromRgb(0, 255, x),
            3 => Color.FromRgb(0, x, 255),
            4 => Color.FromRgb(x, 0, 255),
            _ => Color.FromRgb(255, 0, x),
        };
    }

    private void Raise()
    {
        PaintBorder();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void PaintBorder()
    {
        if (_window is null)
        {
            return;
        }

        var on = this["RgbBorder"];
        var cycle = on && RgbMode == "Rainbow" && IsRunning;
        if (cycle != _rendering)
        {
            // Only the rainbow moves; the other modes are painted once per change.
            if (cycle) CompositionTarget.Rendering += OnRendering;
            else CompositionTarget.Rendering -= OnRendering;
            _rendering = cycle;
            _lastFrame = TimeSpan.Zero;
        }

        if (!on)
        {
            _window.ClearValue(Control.BorderBrushProperty);
            _window.ClearValue(Control.BorderThicknessProperty);
            return;
        }

        _window.BorderThickness = new Thickness(2);
        _window.BorderBrush = new SolidColorBrush(RgbMode switch
        {
            "Rainbow" => Hue(_hue),
            "Status" => _window.TryFindResource("Color." + StatusKey) is Color status ? status : Colors.Gray,
            _ => _window.TryFindResource("Color.Accent") is Color accent ? accent : Colors.Gray,
        });
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // One full turn of the colour wheel every six seconds.
        var now = ((RenderingEventArgs)e).RenderingTime;
        if (_lastFrame != TimeSpan.Zero)
        {
            _hue = (_hue + (now - _lastFrame).TotalSeconds * 60) % 360;
        }

        _lastFrame = now;
        PaintBorder();
    }
}
