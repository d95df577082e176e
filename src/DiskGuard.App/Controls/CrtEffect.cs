/*
 * Stacks three full-size layers on each render: a faint accent wash, scanlines at a fixed 0.22,
 * then a dark vignette. The vignette goes last so it also darkens the lines near the edges.
 */
using System.Windows;
using System.Windows.Media;

namespace DiskGuard.App.Controls;

/// <summary>Arcade-CRT look: scanlines, edge vignette, faint phosphor glow.</summary>
public sealed class CrtEffect : EffectElement
{
    private Brush? _vignette;
    private Brush? _glow;

    protected override void OnThemeOrStateChanged()
    {
        // Transparent out to 55% of the radius, then darkening to alpha 112 at 90% and 192 at the
        // rim. With a radius of 0.75 of the box, the side midpoints sit at two-thirds of the
        // gradient and the corners near 94%, so the corners darken most.
        var v = new RadialGradientBrush { GradientOrigin = new Point(0.5, 0.5), RadiusX = 0.75, RadiusY = 0.75 };
        v.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.55));
        v.GradientStops.Add(new GradientStop(Color.FromArgb(112, 0, 0, 0), 0.9));
        v.GradientStops.Add(new GradientStop(Color.FromArgb(192, 0, 0, 0), 1));
        v.Freeze();
        _vignette = v;
        var g = new RadialGradientBrush(Alpha(ThemeColor("Accent", Colors.LimeGreen), 0.05),
                                        Alpha(ThemeColor("Accent", Colors.LimeGreen), 0));
        g.Freeze();
        _glow = g;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var size = new Size(ActualWidth, ActualHeight);
        dc.DrawRectangle(_glow, null, new Rect(size));
        ScanlinesEffect.Draw(dc, size, 0.22);
        dc.DrawRectangle(_vignette, null, new Rect(size));
    }
}
