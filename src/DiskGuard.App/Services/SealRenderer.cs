/*
 * Draws the seal into a DrawingVisual from back to front and encodes it as PNG bytes: ribbons, the
 * scalloped rosette, a dark gap disc, the inner disc with its dashed ring, the arc texts and
 * stars, the crown emblem, and finally the verdict, score line and footer. Every coordinate and
 * stroke scales from the requested size. The centre sits at half the width and 44% of the height,
 * and the rosette radius is 40% of size. VariantFor turns a health status into a variant, and that
 * variant's palette supplies every colour. The two text helpers share one bold typeface and a 96
 * DPI setting.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DiskGuard.Core.Assessment;

namespace DiskGuard.App.Services;

/// <summary>The DiskGuard quality-inspection seal, rendered natively (WPF RenderTargetBitmap →
/// PNG): a scalloped rosette over a double ribbon, with a crown emblem and a central verdict
/// stamp. Each seal variant uses its own palette.</summary>
public static class SealRenderer
{
    /// <summary>
    /// Drawn along the upper arc of every seal, whatever the variant; the lower arc text comes from
    /// the caller.
    /// </summary>
    public const string TopText = "CHRISTIAN TALVIBEX";

    /// <summary>
    /// Caution and Critical share the warning variant; any other status value falls to the unknown
    /// variant.
    /// </summary>
    public static SealVariant VariantFor(HealthStatus status) => status switch
    {
        HealthStatus.Good => SealVariant.Certified,
        HealthStatus.Watch => SealVariant.InspectedWatch,
        HealthStatus.Caution or HealthStatus.Critical => SealVariant.InspectedWarning,
        _ => SealVariant.InspectedUnknown,
    };

    /// <summary>
    /// Light and Dark make the rosette gradient, Text colours the small texts and stars, Center1
    /// and Center2 fill the inner discs, and Ribbon1 and Ribbon2 shade the ribbons.
    /// </summary>
    private sealed record Palette(Color Light, Color Dark, Color Text, Color Center1, Color Center2,
                                  Color Ribbon1, Color Ribbon2);

    private static Palette PaletteFor(SealVariant v) => v switch
    {
        SealVariant.Certified => new Palette(C("#FCE38A"), C("#C8961E"), C("#F6D57A"), C("#16324F"),
                                             C("#0B1A2B"), C("#3CC5B4"), C("#1C6E68")),
        SealVariant.InspectedWatch => new Palette(C("#F1F4F7"), C("#9AA4AE"), C("#E3E8EE"), C("#2A3440"),
                                                  C("#151B22"), C("#A9B0BA"), C("#5D6670")),
        SealVariant.InspectedWarning => new Palette(C("#F7B2A8"), C("#B9473A"), C("#F4C2BA"), C("#3A1E22"),
                                                    C("#1E1012"), C("#D96A5B"), C("#7E2F27")),
        _ => new Palette(C("#D5D9DE"), C("#7C838D"), C("#D5D9DE"), C("#2A2F35"), C("#16191D"),
                         C("#8A919B"), C("#4D535B")),
    };

    /// <summary>
    /// Parses a #RRGGBB string; with no alpha digits the resulting colour is fully opaque.
    /// </summary>
    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex)!;

    /// <summary>
    /// size is both the width and the height in pixels. At 96 DPI one device-independent unit is
    /// one pixel, so the geometry below maps 1:1 onto the bitmap. With the default 900 the centre
    /// is (450, 396) and the radius is 360.
    /// </summary>
    public static byte[] RenderPng(SealVariant variant, string verdict,
                                   string scoreLine, string footer, string bottomText, int size = 900)
    {
        var p = PaletteFor(variant);
        double s = size;
        var c = new Point(s / 2, s * 0.44);
        double radius = s * 0.40;
        var typeface = new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI"),
                                    FontStyles.Normal, FontWeights.Bold, FontStretches.SemiCondensed);
        const double dpi = 96;

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // two ribbons (behind)
            var ribbonBrush = new LinearGradientBrush(p.Ribbon1, p.Ribbon2, 90);
            foreach (int side in new[] { -1, 1 })
            {
                var g = new StreamGeometry();
                using (var ctx = g.Open())
                {
                    // side is -1 for the left ribbon and +1 for the right, mirroring every x
                    // offset. Each ribbon starts 0.18 radius from the centre, inside the rosette,
                    // so only its tail shows below the seal.
                    double x0 = c.X + side * radius * 0.18;
                    ctx.BeginFigure(new Point(x0, c.Y + radius * 0.55), true, true);
                    ctx.LineTo(new Point(x0 + side * radius * 0.42, c.Y + radius * 0.45), true, false);
                    ctx.LineTo(new Point(x0 + side * radius * 0.62, c.Y + radius * 1.22), true, false);
                    // Pulling this point back up to 1.08 radius, between the tips at 1.22 and
                    // 1.30, cuts the notch of the ribbon's tail; the figure is closed and filled.
                    ctx.LineTo(new Point(x0 + side * radius * 0.40, c.Y + radius * 1.08), true, false);
                    ctx.LineTo(new Point(x0 + side * radius * 0.24, c.Y + radius * 1.30), true, false);
                }
                g.Freeze();
                // The stroke scales with size, for example 0.004 × 900 = 3.6 px.
                dc.DrawGeometry(ribbonBrush, new Pen(new SolidColorBrush(p.Ribbon2), s * 0.004), g);
            }

            // rosette: 40 scallops + core
            var rosetteBrush = new RadialGradientBrush(p.Light, p.Dark)
                { GradientOrigin = new Point(0.35, 0.30), RadiusX = 0.75, RadiusY = 0.75 };
            // Each scallop is a circle of radius petal whose centre sits at radius − petal, so its
            // outer edge just reaches the rosette radius. The core circle (radius − 0.6·petal)
            // overlaps every scallop, and the Nonzero rule fills the overlapping circles as one
            // silhouette. At size 900, petal is 30.6 and the scallop centres lie 329.4 from the
            // middle.
            double petal = radius * 0.085;
            var rosette = new GeometryGroup { FillRule = FillRule.Nonzero };
            rosette.Children.Add(new EllipseGeometry(c, radius - petal * 0.6, radius - petal * 0.6));
            for (int i = 0; i < 40; i++)
            {
                // 40 angles, 9° apart, starting at 3 o'clock.
                double a = i * 2 * Math.PI / 40;
                rosette.Children.Add(new EllipseGeometry(new Point(c.X + (radius - petal) * Math.Cos(a),
                                                                   c.Y + (radius - petal) * Math.Sin(a)), petal, petal));
            }
            dc.DrawGeometry(rosetteBrush, null, rosette);

            // rosette ↔ inner-disc gap
            double diskD = radius * 0.86;
            // This disc covers the rosette out to 0.86 radius, leaving only the scalloped edge
            // visible as a ring.
            dc.DrawEllipse(new SolidColorBrush(p.Center2), new Pen(new SolidColorBrush(p.Light), s * 0.006),
                           c, diskD, diskD);

            // inner disc with dashed ring
            double inner = radius * 0.62;
            // The inner disc's rim reuses the rosette gradient, and a fine dashed ring is inset to
            // 92% of its radius.
            dc.DrawEllipse(new RadialGradientBrush(p.Center1, p.Center2),
                           new Pen(rosetteBrush, s * 0.008), c, inner, inner);
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(p.Dark), s * 0.003)
                { DashStyle = new DashStyle(new[] { 2.0, 3.0 }, 0) }, c, inner * 0.92, inner * 0.92);

            var white = new SolidColorBrush(p.Text);

            // ── top and bottom arc texts + stars ──
            double trackR = (diskD + inner) / 2;
            // Both arc texts run on the circle midway between the gap disc and the inner disc: at
            // size 900 that is (309.6 + 223.2) / 2 = 266.4.
            DrawArcText(dc, TopText, typeface, s * 0.056, white, c, trackR, top: true, dpi);
            DrawArcText(dc, bottomText, typeface, s * 0.056, white, c, trackR, top: false, dpi);
            // Stars sit at 9 and 3 o'clock on the same track, between the ends of the top and
            // bottom texts.
            foreach (int side in new[] { -1, 1 })
                DrawCentered(dc, "✦", typeface, s * 0.050, white, c.X + side * trackR, c.Y, s, dpi);

            // ── crown emblem ──
            double r = inner * 0.30;
            // Invariant formatting keeps a point as the decimal separator in every culture, as the
            // path markup requires. The shield runs from an apex 0.72·inner above the centre,
            // across shoulders r wide, and curves down to a point 0.16·inner above the centre; a
            // small Center2 dot is laid on it below.
            var leaf = Geometry.Parse(FormattableString.Invariant(
                $"M {c.X},{c.Y - inner * 0.72} L {c.X + r},{c.Y - inner * 0.62} C {c.X + r},{c.Y - inner * 0.30} {c.X + r * 0.4},{c.Y - inner * 0.22} {c.X},{c.Y - inner * 0.16} C {c.X - r * 0.4},{c.Y - inner * 0.22} {c.X - r},{c.Y - inner * 0.30} {c.X - r},{c.Y - inner * 0.62} Z"));
            dc.DrawGeometry(rosetteBrush, null, leaf);
            dc.DrawEllipse(new SolidColorBrush(p.Center2), null,
                           new Point(c.X, c.Y - inner * 0.43), r * 0.32, r * 0.32);

            // ── central stamp: verdict, score line, footer ──
            DrawCentered(dc, verdict, typeface, inner * 0.34, rosetteBrush, c.X, c.Y + inner * 0.02, inner * 1.60, dpi);
            // Each central line gets a narrower width cap the lower it sits (1.60, 1.50, then 1.30
            // times inner), following the disc as it narrows toward the bottom.
            DrawCentered(dc, scoreLine, new Typeface(typeface.FontFamily, FontStyles.Normal, FontWeights.SemiBold,
                                                     FontStretches.Normal), inner * 0.20, white, c.X, c.Y + inner * 0.40,
                         inner * 1.50, dpi);
            DrawCentered(dc, footer, new Typeface(typeface.FontFamily, FontStyles.Normal, FontWeights.Normal,
                                                  FontStretches.Normal), inner * 0.11, white, c.X, c.Y + inner * 0.68,
                         inner * 1.30, dpi);
        }

        // Pbgra32 keeps the area outside the seal transparent in the PNG.
        var bmp = new RenderTargetBitmap(size, size, dpi, dpi, PixelFormats.Pbgra32);
        bmp.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        // ToArray copies the encoded bytes out before the stream is disposed.
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Glyphs along a circular arc; top=true reads clockwise.</summary>
    private static void DrawArcText(DrawingContext dc, string text, Typeface tf, double size, Brush brush,
                                    Point c, double radius, bool top, double dpi)
    {
        // Each character is measured as its own FormattedText so it can be rotated separately;
        // kerning between characters is therefore not applied.
        var glyphs = text.Select(ch => new FormattedText(ch.ToString(), System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, tf, size, brush, dpi / 96)).ToList();
        // Total angle in degrees is arc length over radius, with 12% extra spacing. For example,
        // 30 px of glyphs at radius 266.4 gives 30 × 1.12 / 266.4 ≈ 0.126 rad ≈ 7.2°.
        double totalDeg = glyphs.Sum(g => g.WidthIncludingTrailingWhitespace) * 1.12 / radius * 180 / Math.PI;
        // With y pointing down, -90° is 12 o'clock and 90° is 6 o'clock. The top text is centred
        // there with its angle increasing, which reads left to right clockwise. The bottom text's
        // angle decreases so it also reads left to right.
        double start = top ? -90 - totalDeg / 2 : 90 + totalDeg / 2;
        foreach (var g in glyphs)
        {
            double deg = g.WidthIncludingTrailingWhitespace * 1.12 / radius * 180 / Math.PI;
            // Each glyph is centred within its own angular slot.
            double a = top ? start + deg / 2 : start - deg / 2;
            if (top)
            {
                // The glyph is laid upright at 12 o'clock and then rotated about the centre by a +
                // 90, so the slot at -90° needs no rotation.
                dc.PushTransform(new RotateTransform(a + 90, c.X, c.Y));
                dc.DrawText(g, new Point(c.X - g.Width / 2, c.Y - radius - g.Height / 2));
            }
            else
            {
                // Bottom glyphs are laid at 6 o'clock and rotated by a − 90, so they stay upright
                // instead of turning upside down.
                dc.PushTransform(new RotateTransform(a - 90, c.X, c.Y));
                dc.DrawText(g, new Point(c.X - g.Width / 2, c.Y + radius - g.Height / 2));
            }
            // Pop removes this glyph's rotation so the rotations don't build up across glyphs.
            dc.Pop();
            start = top ? start + deg : start - deg;
        }
    }

    /// <summary>Centered text; shrinks to maxWidth so long lines stay inside the disk.</summary>
    private static void DrawCentered(DrawingContext dc, string text, Typeface tf, double size,
                                     Brush brush, double x, double centerY, double maxWidth, double dpi)
    {
        var ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, tf, size, brush, dpi / 96);
        // Text wider than maxWidth is remeasured at a proportionally smaller font size, for
        // example width 400 with a cap of 300 gives size × 0.75. The text is then centred on x and
        // on centerY by half its width and height.
        if (ft.Width > maxWidth)
            ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, tf, size * maxWidth / ft.Width, brush, dpi / 96);
        dc.DrawText(ft, new Point(x - ft.Width / 2, centerY - ft.Height / 2));
    }
}
