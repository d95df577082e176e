/*
 * Code-behind for the benchmark view. Besides loading its XAML it answers the view model's
 * ShareRequested: the result card, as it stands on screen, is rendered to a PNG and saved under the
 * invariant file name the view model proposes, in a folder the user picks.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DiskGuard.App.Localization;
using DiskGuard.App.ViewModels;
using DiskGuard.Core.Benchmark;
using Microsoft.Win32;

namespace DiskGuard.App.Views;

public partial class BenchmarkView : UserControl
{
    /// <summary>
    /// The view model whose ShareRequested this view answers while it is on screen.
    /// </summary>
    private BenchmarkViewModel? _vm;

    public BenchmarkView()
    {
        InitializeComponent();
        // Only a loaded view answers, since the card is drawn only then; the tabs create and drop
        // this view as they switch, and a dropped one lets go of the view model.
        Loaded += (_, _) =>
        {
            _vm = DataContext as BenchmarkViewModel;
            if (_vm is not null)
            {
                _vm.ShareRequested += OnShareRequested;
            }
        };
        Unloaded += (_, _) =>
        {
            if (_vm is not null)
            {
                _vm.ShareRequested -= OnShareRequested;
            }

            _vm = null;
        };
    }

    /// <summary>Saves the shown result as an image for a support mail or a forum post.</summary>
    private void OnShareRequested(object? sender, BenchmarkRecord record)
    {
        var loc = LocalizationManager.Instance;
        var dialog = new SaveFileDialog
        {
            FileName = BenchmarkViewModel.FormatInvariantFileName(record),
            Filter = $"{loc["Bench_PngFilter"]} (*.png)|*.png",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        // Drawn through a brush so the card's own margin and position on the page do not shift it
        // inside the image; the bitmap has the screen's pixel density.
        var size = new Size(ShareCard.ActualWidth, ShareCard.ActualHeight);
        var dpi = VisualTreeHelper.GetDpi(ShareCard);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(new VisualBrush(ShareCard), null, new Rect(size));
        }

        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width * dpi.DpiScaleX),
            (int)Math.Ceiling(size.Height * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        try
        {
            using var file = File.Create(dialog.FileName);
            encoder.Save(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(e.Message, loc["App_Title"], MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
