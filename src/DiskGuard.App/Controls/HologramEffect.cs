/*
 * Draws static 1-dp accent lines every 46 dp, then a 60-dp gradient band whose position comes from
 * Time.
 */
using System.Windows;
using System.Windows.Media;

namespace DiskGuard.App.Controls;

/// <summary>Faint cyan horizontal lines plus one slowly sweeping highlight band.</summary>
public sealed class HologramEffect : EffectElement
{
    private Pen? _line;
    private Color _color;

    protected override bool Animated => true;

    protected override void OnThemeOrStateChanged()
    {
        _color = ThemeColor("Accent", Colors.Cyan);
        _line = new Pen(Frozen(Alpha(_color, 0.05)), 1);
        _line.Freeze();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w <= 0 || _line is null)
        {
            return;
        }

        // Starting at 0.5 centres each 1-dp line on a pixel row instead of straddling two.
        for (var y = 0.5; y < h; y += 46)
        {
            dc.DrawLine(_line, new Point(0, y), new Point(w, y));
        }

        // Time / 7 mod 1 gives one full pass per 7 units of Time. The band runs from −60 to h +
        // 60, so it enters and leaves fully off-screen; for h = 400 that is −60 to 460.
        var sweep = (Time / 7.0 % 1.0) * (h + 120) - 60;
        var band = new LinearGradientBrush(Alpha(_color, 0), Alpha(_color, 0.07), 90);
        dc.DrawRectangle(band, null, new Rect(0, sweep, w, 60));
    }
}
