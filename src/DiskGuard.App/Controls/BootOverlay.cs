/*
 * Types text out on its own 16 ms Render-priority timer. Start loads the lines and restarts a
 * stopwatch, Step converts elapsed time into a count of revealed characters, and OnRender walks
 * the lines spending that budget. Finish, reached by timeout or a click, stops the timer,
 * collapses the element and raises Finished.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace DiskGuard.App.Controls;

// Boot console overlay: lines typewrite one after another like a terminal.
// A click skips the remaining lines.
public sealed class BootOverlay : FrameworkElement
{
    public event EventHandler? Finished;

    private const double CharsPerSecond = 160;
    private const double HoldSeconds = 0.7;

    private int _chars;
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly Stopwatch _clock = new();
    private readonly List<string> _lines = [];

    public BootOverlay()
    {
        Visibility = Visibility.Collapsed;
        Focusable = false;
        _timer.Tick += (_, _) => Step();
        MouseDown += (_, _) => Finish();
    }

    public void Start(IEnumerable<string> lines)
    {
        _lines.Clear();
        _lines.AddRange(lines);
        _chars = 0;
        _clock.Restart();
        Visibility = Visibility.Visible;
        _timer.Start();
    }

    /// <summary>
    /// Inserts before the final line so that line stays last. Appending after Start lengthens the
    /// total and pushes back the finish time.
    /// </summary>
    public void Append(string line) => _lines.Insert(Math.Max(0, _lines.Count - 1), line);

    public void Finish()
    {
        _timer.Stop();
        Visibility = Visibility.Collapsed;
        Finished?.Invoke(this, EventArgs.Empty);
    }

    private void Step()
    {
        // Each line costs its length plus one for the break. For the lines "abc" and "de" the
        // total is 6, typing ends after 0.0375 s and Finish fires at 0.7375 s.
        var total = _lines.Sum(l => l.Length + 1);
        var seconds = _clock.Elapsed.TotalSeconds;
        // Counting from the stopwatch rather than from ticks keeps the typing speed steady when
        // ticks arrive late.
        _chars = Math.Min(total, (int)(seconds * CharsPerSecond));
        if (seconds > total / CharsPerSecond + HoldSeconds)
        {
            Finish();
            return;
        }

        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(TryFindResource("Brush.Background") as Brush ?? Brushes.Black, null,
            new Rect(0, 0, ActualWidth, ActualHeight));
        var brush = TryFindResource("Brush.Text") as Brush ?? Brushes.LimeGreen;
        var typeface = new Typeface(TryFindResource("Font.Mono") as FontFamily ?? new FontFamily("Consolas"),
            FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var y = 40.0;
        var remaining = _chars;
        foreach (var line in _lines)
        {
            if (remaining <= 0)
            {
                break;
            }

            var shown = line[..Math.Min(line.Length, remaining)];
            remaining -= line.Length + 1;
            // A non-positive remainder marks the line being typed, which gets the block cursor.
            // With _chars = 5, "abc" shows whole and "de" shows "d█".
            var ft = new FormattedText(shown + (remaining <= 0 ? "█" : ""),
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 20, brush, dpi);
            dc.DrawText(ft, new Point(48, y));
            y += ft.Height + 4;
        }
    }
}
