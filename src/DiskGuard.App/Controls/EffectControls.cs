/*
 * Three animated elements built on EffectElement and drawn entirely in OnRender from theme
 * resources. HealthBadge draws the disk status in one of several styles: a score ring, ten pixel
 * hearts, a ringed planet or a text bar. BadgeStyle follows a theme resource, and status or style
 * changes call Update. FanIcon and BlinkCursor keep their own state in Advance, turning the base
 * element's elapsed Time or the tick delta into a rotation angle or an on/off flag. OnRender then
 * draws that state. Each element reports through Animated whether it wants ticks, and through
 * Advance whether its drawn state moved.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using DiskGuard.App.Services;

namespace DiskGuard.App.Controls;

/// <summary>
/// The disk's at-a-glance state: ring / hearts / planet / terminal, chosen by the BadgeStyle
/// setting and drawn from the theme's status colors.
/// </summary>
public sealed class HealthBadge : EffectElement
{
    // 1 = drawn pixel, 0 = empty; rows top→bottom.
    private static readonly string[] HeartPixels =
    {
        "0110110", "1111111", "1111111", "0111110", "0011100", "0001000"
    };

    /// <summary>
    /// BadgeStyle tracks the "Badge.Style" resource, so replacing that resource restyles every
    /// badge, while a local value set on one badge overrides the reference.
    /// </summary>
    public HealthBadge() => SetResourceReference(BadgeStyleProperty, "Badge.Style");

    /// <summary>
    /// Registers a property of type T that repaints on change. For example, passing (int?)null
    /// makes Score an int? property defaulting to null.
    /// </summary>
    private static DependencyProperty Register<T>(string name, T fallback) => DependencyProperty.Register(
        name, typeof(T), typeof(HealthBadge),
        new FrameworkPropertyMetadata(fallback, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Instead of the AffectsRender flag, StatusKey and BadgeStyle call Update from their change
    /// callbacks.
    /// </summary>
    public static readonly DependencyProperty StatusKeyProperty = DependencyProperty.Register(
        nameof(StatusKey), typeof(string), typeof(HealthBadge),
        new FrameworkPropertyMetadata("Unknown",
            (d, _) => ((HealthBadge)d).Update()));
    public static readonly DependencyProperty GlyphProperty = Register(nameof(Glyph), "");
    public static readonly DependencyProperty CaptionProperty = Register(nameof(Caption), "");
    public static readonly DependencyProperty ScoreProperty = Register(nameof(Score), (int?)null);
    public static readonly DependencyProperty BadgeStyleProperty = DependencyProperty.Register(
        nameof(BadgeStyle), typeof(string), typeof(HealthBadge),
        new FrameworkPropertyMetadata("Ring", (d, _) => ((HealthBadge)d).Update()));

    public string StatusKey { get => (string)GetValue(StatusKeyProperty); set => SetValue(StatusKeyProperty, value); }
    public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public string Caption { get => (string)GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }
    public int? Score { get => (int?)GetValue(ScoreProperty); set => SetValue(ScoreProperty, value); }
    public string BadgeStyle { get => (string)GetValue(BadgeStyleProperty); set => SetValue(BadgeStyleProperty, value); }
    /// <summary>
    /// This needs both the "RgbRing" style and the RgbRing effect switched on, and it is false when
    /// Fx is null. "RgbRing" has no case of its own below, so it is drawn by DrawRing.
    /// </summary>
    private bool IsRgb => BadgeStyle == "RgbRing" && Fx?["RgbRing"] == true;
    /// <summary>
    /// A Watch status draws a steady arc in the RGB style, so it needs no ticks.
    /// </summary>
    protected override bool Animated => IsRgb && StatusKey != "Watch";

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        // Draws nothing while the element has no area, for example before layout.
        if (size <= 0) { return; }
        switch (BadgeStyle)
        {
            case "Hearts": DrawHearts(dc, size); break;
            case "Planet": DrawPlanet(dc, size); break;
            case "Terminal": DrawTerminal(dc, size); break;
            // The default branch serves "Ring", "RgbRing" and any unrecognized style.
            default: DrawRing(dc, size); break;
        }
    }

    /// <summary>
    /// For example, StatusKey "Good" looks up "Brush.Good".
    /// </summary>
    private Brush StatusBrush => ThemeBrush($"Brush.{StatusKey}");

    /// <summary>Glyph above caption, vertically centered; the caption is trimmed to fit its width.</summary>
    private void DrawCenter(DrawingContext dc, double size, Point center, Brush textBrush = null)
    {
        // At size 100 the glyph is 20 units tall and the caption 13 units, never below 10.
        var glyph = string.IsNullOrEmpty(Glyph) ? null : Text(Glyph, "Font.Icon", size * 0.2, StatusBrush);
        var caption = string.IsNullOrEmpty(Caption)
            ? null : Text(Caption, "Font.Display", Math.Max(10, size * 0.13), textBrush ?? StatusBrush, FontWeights.SemiBold);
        if (caption != null)
        {
            // The caption is centered within a box 80% of the size wide, so it is drawn from
            // center.X − 0.4 × size rather than from its own width.
            caption.MaxTextWidth = size * 0.8;
            caption.MaxLineCount = 1;
            caption.Trimming = TextTrimming.CharacterEllipsis;
            caption.TextAlignment = TextAlignment.Center;
        }
        // The 3% spacing counts only when both glyph and caption are present, matching the step
        // added after the glyph below.
        var height = (glyph?.Height ?? 0) + (caption?.Height ?? 0) + (glyph != null && caption != null ? size * 0.03 : 0);
        var y = center.Y - height / 2;
        if (glyph != null) { dc.DrawText(glyph, new Point(center.X - glyph.Width / 2, y)); y += glyph.Height + size * 0.03; }
        if (caption != null) { dc.DrawText(caption, new Point(center.X - size * 0.4, y)); }
    }

    private void DrawRing(DrawingContext dc, double size)
    {
        var stroke = Math.Max(3, size * 0.05);
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // Subtracting the stroke keeps the whole pen inside the square. At size 100 the stroke is
        // 5 and the radius 47.5.
        var radius = (size - stroke) / 2;
        dc.DrawEllipse(null, new Pen(ThemeBrush("Brush.Border"), stroke), center, radius, radius);
        // A null score shows a full ring; score 85 gives 0.85, and values outside 0 to 100 are
        // clamped.
        var fraction = Score is { } score ? Math.Clamp(score / 100.0, 0.0, 1.0) : 1.0;
        if (IsRgb)
        {
            if (StatusKey == "Unknown") { DrawArc(dc, center, radius, 0, 1, new Pen(StatusBrush, stroke)); }
            else if (StatusKey is "Good" or "Info")
            {
                // Rainbow arc rotating +90°/s, continuous across the last junction.
                const int segs = 72;
                // The lit arc is split into 5° segments, floor(72 × fraction) of them and at least
                // 1. For example, score 50 gives 36 segments covering half the ring.
                for (int i = Math.Max(1, (int)(segs * fraction)), k = 0; k < i; k++)
                {
                    // The segment positions stay fixed, and only their hues shift with Time, which
                    // makes the colors appear to travel around.
                    var pen = new Pen(new SolidColorBrush(EffectsService.Hue(k * 360.0 / segs + Time * 90)), stroke)
                    { StartLineCap = PenLineCap.Flat };
                    // Each segment ends 0.1 of a segment past the next one's start, with flat
                    // caps, so no seams show between them.
                    DrawArc(dc, center, radius, (double)k / segs, (k + 1.1) / segs, pen);
                }
            }
            else
            {
                // Watch stays fully opaque, while other statuses pulse in alpha between 0.1 and
                // 1.0 following sin(Time × 5).
                var opacity = StatusKey == "Watch" ? 1.0 : 0.55 + 0.45 * Math.Sin(Time * 5);
                var color = StatusKey == "Watch" ? ThemeColor("Watch", Colors.Orange) : ThemeColor("Critical", Colors.Red);
                DrawArc(dc, center, radius, 0, fraction,
                    new Pen(new SolidColorBrush(Alpha(color, opacity)), stroke)
                    { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
            }
        }
        else
        {
            DrawArc(dc, center, radius, 0, fraction,
                new Pen(StatusBrush, stroke) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
        }
        DrawCenter(dc, size, center);
    }

    /// <summary>Clockwise arc between two fractions of the circle; a near-full span draws as a whole circle.</summary>
    private static void DrawArc(DrawingContext dc, Point c, double r, double from, double to, Pen pen)
    {
        // Fraction 0 maps to the top of the circle and 0.25 to the right, going clockwise.
        Point At(double f) => new(c.X + r * Math.Sin(f * 2 * Math.PI), c.Y - r * Math.Cos(f * 2 * Math.PI));
        // An arc whose end point equals its start would draw nothing, so spans of at least 0.999
        // are drawn as an ellipse.
        if (to - from >= 0.999) { dc.DrawEllipse(null, pen, c, r, r); return; }
        var figure = At(from);
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(figure, false, false);
            // The large-arc flag is set for spans over half the circle, so ArcTo takes the long
            // way round.
            ctx.ArcTo(At(to), new Size(r, r), 0, to - from > 0.5, SweepDirection.Clockwise, true, false);
        }
        geometry.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }

    /// Ten pixel hearts in two rows of five; each covers ten points of the score and is lit
    /// fully, by its left half, or not at all.
    private void DrawHearts(DrawingContext dc, double size)
    {
        var score = Score;
        var glow = ThemeBrush("Brush.Heart");
        var dim = ThemeBrush("Brush.Border");
        // One row is 5 hearts of 7 cells plus 4 gaps of 1.5 cells, which is 41 cells, so the rows
        // fill 88% of the size.
        var cell = Math.Max(1, size * 0.88 / 41);
        var w = cell * 7;
        var h = cell * 6;
        var gap = cell * 1.5;
        var rowWidth = 5 * w + 4 * gap;
        var x0 = (ActualWidth - rowWidth) / 2;
        var caption = string.IsNullOrEmpty(Caption)
            ? null : Text(Caption, "Font.Display", Math.Max(8, size * 0.09), StatusBrush);
        // The caption sits 3 cells below the second row.
        var totalHeight = 2 * h + gap + (caption == null ? 0 : caption.Height + cell * 3);
        var y0 = (ActualHeight - totalHeight) / 2;
        for (int i = 0; i < 10; i++)
        {
            // This heart's 10-point band of the score. With score 75, heart 7 gets 5 (left half
            // lit) and heart 6 gets 15, clamped to 10 (fully lit). A null score leaves every heart
            // dim.
            var filled = score == null ? 0 : Math.Clamp(score.Value - i * 10, 0, 10);
            double x = x0 + (i % 5) * (w + gap), y = y0 + (i / 5) * (h + gap);
            for (int py = 0; py < 6; py++)
            {
                for (int px = 0; px < 7; px++)
                {
                    if (HeartPixels[py][px] != '1') { continue; }
                    // The left half means pixel columns 0 to 3, which includes the middle column.
                    bool bright = filled >= 10 || (filled >= 5 && px < 4);
                    dc.DrawRectangle(bright ? glow : dim, null,
                        new Rect(x + px * cell, y + py * cell, cell, cell));
                }
            }
        }
        if (caption != null)
        {
            dc.DrawText(caption, new Point((ActualWidth - caption.Width) / 2, y0 + 2 * h + gap + cell * 3));
        }
    }

    /// <summary>Planet with a tilted ring whose front half brightens with the score.</summary>
    private void DrawPlanet(DrawingContext dc, double size)
    {
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var r = size * 0.3;
        var col = ThemeColor(StatusKey, Colors.Gray);
        // The highlight is the status color raised by 70 per channel, capped at 255, fading to the
        // status color at 35% alpha, with the light source offset to the upper left.
        var body = new RadialGradientBrush(
            Color.FromRgb((byte)Math.Min(255, col.R + 70), (byte)Math.Min(255, col.G + 70), (byte)Math.Min(255, col.B + 70)),
            Alpha(col, 0.35))
        { GradientOrigin = new Point(0.35, 0.3), Center = new Point(0.4, 0.35), RadiusX = 0.8, RadiusY = 0.8 };
        var pen = new Pen(ThemeBrush("Brush.Accent"), Math.Max(1.5, size * 0.018));
        // Unlike the ring, a null score counts as 0 here.
        var fraction = Score is { } score ? Math.Clamp(score / 100.0, 0.0, 1.0) : 0;
        // The ring is tilted by 18°: its back half is drawn before the planet, its front half after,
        // fading in with the score.
        dc.PushTransform(new RotateTransform(-18, center.X, center.Y));
        var ellipse = new EllipseGeometry(center, size * 0.47, size * 0.14);
        // The clip is pushed inside the rotation, so "upper half" is measured in the tilted frame;
        // that back half is drawn in the border brush before the planet covers it.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, center.Y)));
        dc.DrawGeometry(null, new Pen(ThemeBrush("Brush.Border"), pen.Thickness), ellipse);
        dc.Pop();
        // Pops the clip and then the rotation, so the planet body is drawn untilted.
        dc.Pop();
        dc.DrawEllipse(body, new Pen(new SolidColorBrush(Alpha(col, 0.9)), 1), center, r, r);
        dc.PushTransform(new RotateTransform(-18, center.X, center.Y));
        dc.PushClip(new RectangleGeometry(new Rect(0, center.Y, ActualWidth, ActualHeight)));
        // For example, score 60 gives an opacity of 0.35 + 0.39 = 0.74 on the front half.
        dc.PushOpacity(0.35 + 0.65 * fraction);
        dc.DrawGeometry(null, pen, ellipse);
        dc.Pop();
        dc.Pop();
        // Three pops undo the opacity, clip and rotation in reverse order of pushing.
        dc.Pop();
        var caption = string.IsNullOrEmpty(Caption)
            ? null : Text(Caption, "Font.Display", Math.Max(10, size * 0.12), ThemeBrush("Brush.Text"), FontWeights.SemiBold);
        if (caption != null)
        {
            // The caption is trimmed to 1.8 × r so it stays within the planet's disc.
            caption.MaxTextWidth = r * 1.8;
            caption.MaxLineCount = 1;
            caption.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(caption, new Point(center.X - caption.Width / 2, center.Y - caption.Height / 2));
        }
    }

    /// Ten-segment bar "[######....]" with a 3-digit percent below — a terminal readout.
    private void DrawTerminal(DrawingContext dc, double size)
    {
        var mono = ThemeBrush("Brush.Text");
        var sizePx = Math.Max(11, size * 0.16);
        // For example, score 64 rounds to 6 marks, giving "[######....]", and a null score shows
        // question marks.
        var bar = Score is { } d
            ? $"[{new string('#', (int)Math.Round(d / 10.0)).PadRight(10, '.')}]"
            : "[??????????]";
        var texts = new[]
        {
            Text(bar, "Font.Mono", sizePx, mono),
            Text(Score is { } s ? $"{s:000}%" : "---%", "Font.Mono", sizePx * 1.6, mono),
            Text((Caption == Score?.ToString(CultureInfo.CurrentCulture) || string.IsNullOrEmpty(Caption)) ? "" : Caption.ToUpperInvariant(),
                 "Font.Mono", sizePx, StatusBrush)
        };
        var height = texts.Sum(l => l.Height);
        // All three lines are stacked and the block is centered vertically, with each line
        // centered horizontally.
        var y = (ActualHeight - height) / 2;
        foreach (var line in texts)
        {
            dc.DrawText(line, new Point((ActualWidth - line.Width) / 2, y));
            y += line.Height;
        }
    }
}

/// <summary>A spinning four-blade fan drawn with vector geometry; speed tracks temperature.</summary>
public sealed class FanIcon : EffectElement
{
    public static readonly DependencyProperty TemperatureProperty = DependencyProperty.Register(
        nameof(Temperature), typeof(int?), typeof(FanIcon),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The angle is in degrees and is kept below 360 by the modulo in Advance.
    /// </summary>
    private double _angle;

    public FanIcon() => EffectId = "FanIcon";
    public int? Temperature { get => (int?)GetValue(TemperatureProperty); set => SetValue(TemperatureProperty, value); }
    protected override bool Animated => true;

    /// Revolutions per second: 0.25 + 2.75 * unit(temp, 30..70 °C); still when no temperature is known.
    public static double Speed(int? celsius) =>
        celsius is { } c ? 0.25 + 2.75 * Math.Clamp((c - 30) / 40.0, 0.0, 1.0) : 0;

    protected override bool Advance(double dt)
    {
        // Revolutions per second × 360 × dt gives the degrees turned this tick; the method reports
        // a change on every tick.
        _angle = (_angle + Speed(Temperature) * 360 * dt) % 360;
        return true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var size = Math.Min(ActualWidth, ActualHeight);
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // At 60 °C or above the fan switches to the caution color.
        var hot = Temperature is { } t && t >= 60;
        var brush = ThemeBrush(hot ? "Brush.Caution" : "Brush.TextSecondary");
        // Insetting by 1 keeps the 1.2-wide outline inside the element's bounds.
        dc.DrawEllipse(null, new Pen(brush, 1.2), center, size / 2 - 1, size / 2 - 1);
        // The outer rotation spins the whole fan, and each inner rotation places one blade 90°
        // further round.
        dc.PushTransform(new RotateTransform(_angle, center.X, center.Y));
        for (int i = 0; i < 4; i++)
        {
            dc.PushTransform(new RotateTransform(i * 90, center.X, center.Y));
            dc.DrawEllipse(brush, null,
                new Point(center.X + size * 0.17, center.Y - size * 0.12), size * 0.17, size * 0.08);
            dc.Pop();
        }
        dc.Pop();
        // The hub is drawn last so it covers the blade roots.
        dc.DrawEllipse(ThemeBrush("Brush.Surface"), new Pen(brush, 1), center, size * 0.08, size * 0.08);
    }
}

/// <summary>A block that blinks with a 1.06 s period — the logo's cursor; it stays lit while effects are stopped.</summary>
public sealed class BlinkCursor : EffectElement
{
    public BlinkCursor() => EffectId = "Cursor";
    /// <summary>
    /// Starting lit means the first tick changes nothing until the off phase.
    /// </summary>
    private bool _on = true;
    protected override bool Animated => true;

    protected override bool Advance(double dt)
    {
        // The cursor is lit during the first 0.53 s of each 1.06 s cycle. For example, Time 1.3
        // gives 0.24, so it is on.
        var on = Time % 1.06 < 0.53;
        var changed = on != _on;
        _on = on;
        // Reports a change only on an on/off transition, not on every tick.
        return changed;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // When Fx is null or not running, the block is drawn regardless of _on.
        if (_on || Fx?.IsRunning != true)
        {
            dc.DrawRectangle(ThemeBrush("Brush.Accent"), null,
                new Rect(0, ActualHeight * 0.15, ActualWidth, ActualHeight * 0.75));
        }
    }
}
