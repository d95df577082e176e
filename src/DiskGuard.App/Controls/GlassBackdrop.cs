/*
 * Paints three large radial-gradient ellipses as a soft backdrop: OnThemeOrStateChanged builds and
 * freezes one brush per orb from theme colours, and OnRender places them at fixed fractions of the
 * element's size.
 */
using System.Windows;
using System.Windows.Media;

namespace DiskGuard.App.Controls;

/// <summary>Three softly blended radial-gradient orbs.</summary>
public sealed class GlassBackdrop : EffectElement
{
    private Brush[] _blobs = Array.Empty<Brush>();

    protected override void OnThemeOrStateChanged()
    {
        RadialGradientBrush Blob(Color c, double a)
        {
            var b = new RadialGradientBrush(Alpha(c, a), Alpha(c, 0));
            b.Freeze();
            return b;
        }
        // Starting opacities 0.30, 0.26 and 0.16 make the accent orb the faintest, and each brush
        // fades to Alpha(c, 0) at its rim.
        _blobs = [ Blob(ThemeColor("FxA", Colors.LightBlue), 0.30),
                   Blob(ThemeColor("FxB", Colors.SlateGray), 0.26),
                   Blob(ThemeColor("Accent", Colors.Teal), 0.16) ];
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // Nothing is drawn until the brushes exist and the element has width.
        if (w <= 0 || _blobs.Length == 0)
        {
            return;
        }

        dc.DrawEllipse(_blobs[0], null, new Point(w * 0.15, h * 0.1), w * 0.55, h * 0.6);
        dc.DrawEllipse(_blobs[1], null, new Point(w * 0.9, h * 0.75), w * 0.5, h * 0.6);
        dc.DrawEllipse(_blobs[2], null, new Point(w * 0.6, h * 0.35), w * 0.35, h * 0.4);
    }
}
