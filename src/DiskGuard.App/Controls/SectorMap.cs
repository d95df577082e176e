/*
 * Sizes and paints a grid of small squares, one per entry of a SurfaceMap, filled left to right
 * and top to bottom and colored by each entry's value. Measurement and rendering share one column
 * rule, so the height reported in layout matches the rows that are drawn.
 */
using System.Windows;
using System.Windows.Media;
using DiskGuard.Hardware;

namespace DiskGuard.App.Controls;

/// <summary>
/// One colored square per sampled region — a spatial picture the count bars can't show. The element
/// re-renders when Map or Revision change.
/// </summary>
public sealed class SectorMap : FrameworkElement
{
    /// <summary>
    /// Each cell takes Cell + Gap = 8.5 units of pitch.
    /// </summary>
    private const double Cell = 7, Gap = 1.5;

    public static readonly DependencyProperty MapProperty = DependencyProperty.Register(
        nameof(Map), typeof(SurfaceMap), typeof(SectorMap),
        new FrameworkPropertyMetadata(null,
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Revision only triggers a repaint, so a map changed in place can be redrawn by bumping it,
    /// since re-setting the same Map reference raises no change.
    /// </summary>
    public static readonly DependencyProperty RevisionProperty = DependencyProperty.Register(
        nameof(Revision), typeof(int), typeof(SectorMap),
        new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsRender));

    public SurfaceMap Map { get => (SurfaceMap)GetValue(MapProperty); set => SetValue(MapProperty, value); }
    public int Revision { get => (int)GetValue(RevisionProperty); set => SetValue(RevisionProperty, value); }

    /// <summary>
    /// Adding one Gap allows for the last column, which has no gap after it. For example, width 100
    /// gives 101.5 / 8.5 = 11.94, so 11 columns, and never fewer than 1.
    /// </summary>
    private int Columns(double width) => Math.Max(1, (int)((width + Gap) / (Cell + Gap)));

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = double.IsInfinity(availableSize.Width) ? 800 : availableSize.Width;
        int n = Map?.Count ?? 0;
        // For example, 100 regions in 11 columns need ceil(9.09) = 10 rows, so the height is 10 ×
        // 8.5 = 85.
        int rows = n == 0 ? 0 : (int)Math.Ceiling((double)n / Columns(width));
        return new Size(width, rows * (Cell + Gap));
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A missing or non-brush theme resource falls back to gray.
        Brush B(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;
        var map = Map;
        if (map == null) { return; }
        Brush[] tones =
        {
            B("Brush.SurfaceAlt"), B("Brush.Good"), B("Brush.Info"),
            B("Brush.Watch"), B("Brush.Caution"), B("Brush.Critical")
        };
        int cols = Columns(ActualWidth);
        for (int i = 0; i < map.Count; i++)
        {
            double x = (i % cols) * (Cell + Gap), y = (i / cols) * (Cell + Gap);
            // The entry's integer value indexes tones in order: 0 is SurfaceAlt, then Good, Info,
            // Watch and Caution, up to 5 for Critical.
            dc.DrawRectangle(tones[(int)map[i]], null, new Rect(x, y, Cell, Cell));
        }
    }
}
