/*
 * Each Advance picks a new wash strength from the seeded generator, and OnRender fills the whole
 * element with the accent colour at that opacity.
 */
using System.Windows;
using System.Windows.Media;

namespace DiskGuard.App.Controls;

/// <summary>Uneven CRT brightness - random 1.2-3.4% accent wash, re-rolled every frame.</summary>
public sealed class FlickerEffect : EffectElement
{
    /// <summary>
    /// The fixed seed 7 makes the flicker sequence repeat identically on every run.
    /// </summary>
    private readonly Random _rng = new(7);
    private Color _color = Colors.LimeGreen;
    private double _level;

    protected override bool Animated => true;

    protected override void OnThemeOrStateChanged() => _color = ThemeColor("Accent", Colors.LimeGreen);

    protected override bool Advance(double dt)
    {
        _level = 0.012 + _rng.NextDouble() * 0.022;
        return true;
    }

    protected override void OnRender(DrawingContext dc) =>
        dc.DrawRectangle(new SolidColorBrush(Alpha(_color, _level)), null,
            new Rect(0, 0, ActualWidth, ActualHeight));
}
