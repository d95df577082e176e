/*
 * The base of the drawn effect controls. An element tied to an effect (EffectId) shows only while
 * the EffectsService has that effect on. An element that animates gets a tick per rendered frame
 * while effects run: the elapsed seconds accumulate in Time, Advance moves the element's own
 * state, and a true result repaints it. Update re-reads everything after a theme, settings or
 * property change; the helpers below read theme resources with a fallback, so an element still
 * draws under a theme that lacks a key.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using DiskGuard.App.Services;

namespace DiskGuard.App.Controls;

/// <summary>A lightweight element drawn in OnRender and ticked by the effects clock.</summary>
public abstract class EffectElement : FrameworkElement
{
    private TimeSpan _lastFrame;
    private bool _ticking;

    protected EffectElement()
    {
        Loaded += (_, _) =>
        {
            if (Fx is { } fx) fx.Changed += OnEffectsChanged;
            Update();
        };
        Unloaded += (_, _) =>
        {
            if (Fx is { } fx) fx.Changed -= OnEffectsChanged;
            SetTicking(false);
        };
        IsVisibleChanged += (_, _) => Update();
    }

    /// <summary>The effect this element belongs to; null for elements that always show.</summary>
    public string? EffectId { get; set; }

    /// <summary>The effects service, or null where none was created (designer).</summary>
    protected EffectsService? Fx => EffectsService.Instance;

    /// <summary>Seconds this element has been ticked.</summary>
    protected double Time { get; private set; }

    /// <summary>Whether the element wants ticks at all.</summary>
    protected virtual bool Animated => false;

    /// <summary>Moves the element's state by <paramref name="dt"/> seconds; true when it needs a repaint.</summary>
    protected virtual bool Advance(double dt) => true;

    /// <summary>Rebuilds whatever the element derives from the theme or the effect state.</summary>
    protected virtual void OnThemeOrStateChanged()
    {
    }

    /// <summary>Re-reads the effect switch, theme and running state, then repaints.</summary>
    public void Update()
    {
        var on = EffectId is null || Fx?[EffectId] == true;
        if (EffectId is not null)
        {
            Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        OnThemeOrStateChanged();
        SetTicking(on && Animated && IsLoaded && IsVisible && Fx?.IsRunning == true);
        InvalidateVisual();
    }

    private void OnEffectsChanged(object? sender, EventArgs e) => Update();

    private void SetTicking(bool tick)
    {
        if (tick == _ticking)
        {
            return;
        }

        _ticking = tick;
        _lastFrame = TimeSpan.Zero;
        if (tick) CompositionTarget.Rendering += OnRendering;
        else CompositionTarget.Rendering -= OnRendering;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once per frame with the same time; those calls move nothing.
        if (now == _lastFrame)
        {
            return;
        }

        var dt = _lastFrame == TimeSpan.Zero ? 0 : (now - _lastFrame).TotalSeconds;
        _lastFrame = now;
        Time += dt;
        if (Advance(dt))
        {
            InvalidateVisual();
        }
    }

    /// <summary>A theme brush by key; transparent when the theme has none.</summary>
    protected Brush ThemeBrush(string key) => TryFindResource(key) as Brush ?? Brushes.Transparent;

    /// <summary>A theme colour by token, e.g. "Accent" reads "Color.Accent".</summary>
    protected Color ThemeColor(string token, Color fallback) =>
        TryFindResource("Color." + token) is Color color ? color : fallback;

    /// <summary>The colour at the given opacity (0 to 1).</summary>
    protected static Color Alpha(Color color, double opacity) =>
        Color.FromArgb((byte)Math.Round(255 * Math.Clamp(opacity, 0, 1)), color.R, color.G, color.B);

    /// <summary>A frozen solid brush, cheap to draw with.</summary>
    protected static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>Text in a theme font (by resource key) for drawing.</summary>
    protected FormattedText Text(string text, string fontKey, double size, Brush brush, FontWeight? weight = null) =>
        new(text, CultureInfo.CurrentUICulture, FlowDirection,
            new Typeface(TryFindResource(fontKey) as FontFamily ?? new FontFamily("Segoe UI"),
                FontStyles.Normal, weight ?? FontWeights.Normal, FontStretches.Normal),
            size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
}
