/*
 * Shows each drive as a sphere orbiting a glowing centre, one flattened ring per drive. A
 * one-second timer turns cumulative read+write byte counters into per-drive MB/s. Advance turns
 * that rate into accumulated angles, and OnRender places the spheres from those angles. The
 * dictionaries are keyed by drive Index, not list position. Polling runs only while the element is
 * visible and Fx reports running.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DiskGuard.App.ViewModels;
using DiskGuard.Hardware;

namespace DiskGuard.App.Controls;

/// <summary>Orbit view: drives circle the centre on concentric rings, larger drives drawn as larger
/// spheres; angular speed tracks live I/O throughput (slow plod at idle).</summary>
public sealed class OrbitView : EffectElement
{
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Dictionary<int, (ulong Bytes, DateTime At)> _last = new();
    private readonly Dictionary<int, double> _mbps = new();
    private readonly Dictionary<int, double> _angle = new();

    public static readonly DependencyProperty DrivesProperty =
        DependencyProperty.Register(nameof(Drives), typeof(IEnumerable), typeof(OrbitView),
            new PropertyMetadata(null, OnDrivesChanged));

    public OrbitView()
    {
        EffectId = "Orbits";
        _poll.Tick += (_, _) => Poll();
        IsVisibleChanged += (_, _) => UpdatePolling();
        Unloaded += (_, _) => _poll.Stop();
    }

    public IEnumerable? Drives
    {
        get => (IEnumerable?)GetValue(DrivesProperty);
        set => SetValue(DrivesProperty, value);
    }

    protected override bool Animated => true;

    /// <summary>
    /// Builds a fresh list on every access, skipping items that are not DriveViewModel.
    /// </summary>
    private IReadOnlyList<DriveViewModel> List => Drives?.OfType<DriveViewModel>().ToList() ?? [];

    /// <summary>
    /// Moves the CollectionChanged handler from the old collection to the new one, so additions and
    /// removals repaint.
    /// </summary>
    private static void OnDrivesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var v = (OrbitView)d;
        if (e.OldValue is INotifyCollectionChanged old)
        {
            old.CollectionChanged -= v.OnCollectionChanged;
        }

        if (e.NewValue is INotifyCollectionChanged now)
        {
            now.CollectionChanged += v.OnCollectionChanged;
        }

        v.InvalidateVisual();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    protected override void OnThemeOrStateChanged() => UpdatePolling();

    private void UpdatePolling()
    {
        if (IsVisible && (Fx?.IsRunning ?? false))
        {
            _poll.Start();
        }
        else
        {
            _poll.Stop();
        }
    }

    private void Poll()
    {
        foreach (var d in List)
        {
            // A null result from Query skips the drive and leaves its rate and baseline unchanged.
            if (DiskActivity.Query(d.Index) is not var (read, written))
            {
                continue;
            }

            var bytes = read + written;
            var now = DateTime.UtcNow;
            // The first sample only sets a baseline. If the counter went backwards, the old rate
            // is kept and only the baseline resets. For example, 50,000,000 more bytes after 1 s
            // gives 50 MB/s, and the 0.1 s floor limits division by tiny intervals.
            if (_last.TryGetValue(d.Index, out var prev) && bytes >= prev.Bytes)
            {
                _mbps[d.Index] = (bytes - prev.Bytes) / 1e6 / Math.Max(0.1, (now - prev.At).TotalSeconds);
            }

            _last[d.Index] = (bytes, now);
        }
    }

    /// <summary>Radians per second for a drive currently doing the given MB/s of I/O.</summary>
    public static double AngularSpeed(double megabytesPerSecond) => 0.08 + 0.5 * Math.Log10(1 + Math.Max(0, megabytesPerSecond));

    protected override bool Advance(double dt)
    {
        foreach (var d in List)
        {
            // Unseen drives start at Index × 1.7 rad so they don't line up. Speed is 0.08 +
            // 0.5·log10(1 + MB/s): idle gives 0.08 rad/s (about 78 s per lap), 9 MB/s gives 0.58
            // and 99 MB/s gives 1.08.
            _angle[d.Index] = _angle.GetValueOrDefault(d.Index, d.Index * 1.7) +
                              AngularSpeed(_mbps.GetValueOrDefault(d.Index)) * dt;
        }

        return true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        var drives = List;
        if (w <= 0 || h <= 0)
        {
            return;
        }

        var centre = new Point(w / 2, h / 2);
        var accent = ThemeColor("Accent", Colors.Cyan);
        var glow = new RadialGradientBrush(Alpha(accent, 0.9), Alpha(accent, 0));
        dc.DrawEllipse(glow, null, centre, 22, 22);
        dc.DrawEllipse(Frozen(accent), null, centre, 6, 6);

        var ring = new Pen(Frozen(Alpha(accent, 0.25)), 1) { DashStyle = new DashStyle([4, 6], 0) };
        var maxR = w / 2 - 60;
        var text = ThemeBrush("Brush.Text");
        var secondary = ThemeBrush("Brush.TextSecondary");
        for (var i = 0; i < drives.Count; i++)
        {
            var d = drives[i];
            // Rings are spaced evenly by list position. With w = 800, maxR is 340 and three drives
            // get radii 113, 227 and 340. The vertical semi-axis is 0.36 of the radius, capped 24
            // dp inside half the height.
            var r = maxR * (i + 1) / drives.Count;
            var ey = Math.Min(h / 2 - 24, r * 0.36);
            dc.DrawEllipse(null, ring, centre, r, ey);

            var a = _angle.GetValueOrDefault(d.Index, d.Index * 1.7);
            var p = new Point(centre.X + r * Math.Cos(a), centre.Y + ey * Math.Sin(a));
            var capacityGb = d.Drive.CapacityBytes / 1e9;
            // Sphere radius grows with the log of capacity in GB, from 6 (1 GB or less) to 18
            // (30,000 GB or more); 1,000 GB gives about 14.
            var rr = 6 + 12 * Math.Clamp(Math.Log10(Math.Max(1, capacityGb)) / Math.Log10(30000), 0, 1);
            var c = ThemeColor(d.StatusKey, Colors.Gray);
            // The highlight raises each channel of the status colour by 80, capped at 255, and
            // sits toward the upper left.
            var sphere = new RadialGradientBrush(
                Color.FromRgb((byte)Math.Min(255, c.R + 80), (byte)Math.Min(255, c.G + 80), (byte)Math.Min(255, c.B + 80)), c)
            { GradientOrigin = new Point(0.3, 0.3) };
            dc.DrawEllipse(sphere, null, p, rr, rr);

            var label = Text(d.ChipLabel, "Font.Display", 11, text, FontWeights.SemiBold);
            dc.DrawText(label, new Point(p.X - label.Width / 2, p.Y + rr + 2));
            var sub = Text(d.StatusText, "Font.Body", 10, secondary);
            dc.DrawText(sub, new Point(p.X - sub.Width / 2, p.Y + rr + 2 + label.Height));
        }
    }
}
