/*
 * Shows a LiveCharts cartesian chart as a picture, since no WPF chart control is at hand: an
 * SKCartesianChart draws the series and axes the view model built, at the element's size, into a
 * PNG that becomes a bitmap drawn over the element's whole area. It is drawn again whenever the
 * series, either axis set or the size change.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace DiskGuard.App.Views;

/// <summary>A LiveCharts chart drawn to an image.</summary>
public sealed class ChartImage : FrameworkElement
{
    public static readonly DependencyProperty SeriesProperty = Register(nameof(Series), typeof(IEnumerable<ISeries>));
    public static readonly DependencyProperty XAxesProperty = Register(nameof(XAxes), typeof(IEnumerable<ICartesianAxis>));
    public static readonly DependencyProperty YAxesProperty = Register(nameof(YAxes), typeof(IEnumerable<ICartesianAxis>));

    /// <summary>
    /// One chart per element, so the series and axes stay bound to a single chart across redraws.
    /// </summary>
    private readonly SKCartesianChart _chart = new() { Background = SKColors.Transparent };
    private ImageSource? _image;

    public ChartImage() => SizeChanged += (_, _) => Draw();

    public IEnumerable<ISeries>? Series { get => (IEnumerable<ISeries>?)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
    public IEnumerable<ICartesianAxis>? XAxes { get => (IEnumerable<ICartesianAxis>?)GetValue(XAxesProperty); set => SetValue(XAxesProperty, value); }
    public IEnumerable<ICartesianAxis>? YAxes { get => (IEnumerable<ICartesianAxis>?)GetValue(YAxesProperty); set => SetValue(YAxesProperty, value); }

    private static DependencyProperty Register(string name, Type type) => DependencyProperty.Register(
        name, type, typeof(ChartImage), new PropertyMetadata(null, (d, _) => ((ChartImage)d).Draw()));

    /// <summary>
    /// Nothing is drawn before layout has given the element an area or while there are no series.
    /// </summary>
    private void Draw()
    {
        int width = (int)ActualWidth, height = (int)ActualHeight;
        if (width <= 0 || height <= 0 || Series is null)
        {
            _image = null;
            InvalidateVisual();
            return;
        }

        _chart.Width = width;
        _chart.Height = height;
        _chart.Series = Series;
        _chart.XAxes = XAxes ?? [];
        _chart.YAxes = YAxes ?? [];
        using var png = new MemoryStream();
        _chart.SaveImage(png, SKEncodedImageFormat.Png, 100);
        png.Position = 0;
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = png;
        bitmap.EndInit();
        bitmap.Freeze();
        _image = bitmap;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_image is not null)
        {
            dc.DrawImage(_image, new Rect(RenderSize));
        }
    }
}
