/*
 * Covers the element with a frozen, tiled brush that repeats every 3 dp vertically. The static
 * Draw is shared so that CrtEffect can lay the same pattern at its own strength.
 */
using System.Windows;
using System.Windows.Media;

namespace DiskGuard.App.Controls;

/// <summary>Horizontal dark lines - 0 draws nothing.</summary>
public sealed class ScanlinesEffect : EffectElement
{
    /// <summary>
    /// Strength scales the line alpha, and AffectsRender repaints the element when it changes. The
    /// default 0.16 gives alpha byte 40 (255 × 0.16 = 40.8, truncated).
    /// </summary>
    public static readonly DependencyProperty StrengthProperty =
        DependencyProperty.Register(nameof(Strength), typeof(double), typeof(ScanlinesEffect),
            new FrameworkPropertyMetadata(0.16, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Strength { get => (double)GetValue(StrengthProperty); set => SetValue(StrengthProperty, value); }

    protected override void OnRender(DrawingContext dc) => Draw(dc, new Size(ActualWidth, ActualHeight), Strength);

    // A 3-dp-tall tile: one dark 1-dp row, then two clear.
    internal static void Draw(DrawingContext dc, Size size, double strength)
    {
        // The brush is rebuilt on every render. Strength is used as a 0 to 1 fraction of the alpha
        // byte, so CrtEffect's 0.22 yields 56.
        var b = new DrawingBrush(new GeometryDrawing(Frozen(Color.FromArgb((byte)(255 * strength), 0, 0, 0)), null,
            new RectangleGeometry(new Rect(0, 0, 4, 1))))
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 4, 3),
            ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, 4, 3),
            ViewboxUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None,
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top
        };
        b.Freeze();
        dc.DrawRectangle(b, null, new Rect(size));
    }
}
