/*
 * Charts one drive's stored samples from the last RangeDays days as three LiveCharts views:
 * temperature with flagged outliers and a monthly trend, bytes written per day as columns, and the
 * health score. Changing Drive or RangeDays calls Reload. Reload reads the unit settings, loads
 * the points from the history store and hands them to BuildCharts. BuildCharts assigns fresh
 * series and axis arrays rather than editing the old ones. Colors are looked up in the WPF
 * application's resources on every build.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DiskGuard.App.Localization;
using DiskGuard.Core.Health;
using DiskGuard.Data;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;
using Microsoft.Extensions.Logging;

namespace DiskGuard.App.ViewModels;

/// <summary>
/// History tab: temperature, daily workload and health score over 7/30/90/365 days, plus a
/// trend line with outlier detection. LiveCharts2 with SkiaSharp.
/// </summary>
public sealed partial class HistoryViewModel : ObservableObject
{
    private readonly HistoryStore _store;
    private readonly SettingsStore _settings;
    private readonly ILogger<HistoryViewModel> _logger;

    public HistoryViewModel(HistoryStore store, SettingsStore settings, ILogger<HistoryViewModel> logger)
    {
        _store = store;
        _settings = settings;
        _logger = logger;
    }

    [ObservableProperty] public partial DriveViewModel? Drive { get; set; }
    [ObservableProperty] public partial int RangeDays { get; set; } = 30;
    [ObservableProperty] public partial bool HasData { get; private set; }
    [ObservableProperty] public partial string SampleText { get; private set; } = "";
    [ObservableProperty] public partial string? TrendText { get; private set; }
    [ObservableProperty] public partial string? OutlierText { get; private set; }
    [ObservableProperty] public partial string TemperatureTitle { get; private set; } = "";
    [ObservableProperty] public partial string WrittenTitle { get; private set; } = "";

    [ObservableProperty] public partial ISeries[] TemperatureSeries { get; private set; } = [];
    [ObservableProperty] public partial ISeries[] WrittenSeries { get; private set; } = [];
    [ObservableProperty] public partial ISeries[] ScoreSeries { get; private set; } = [];
    [ObservableProperty] public partial Axis[] TemperatureX { get; private set; } = [];
    [ObservableProperty] public partial Axis[] TemperatureY { get; private set; } = [];
    [ObservableProperty] public partial Axis[] WrittenX { get; private set; } = [];
    [ObservableProperty] public partial Axis[] WrittenY { get; private set; } = [];
    [ObservableProperty] public partial Axis[] ScoreX { get; private set; } = [];
    [ObservableProperty] public partial Axis[] ScoreY { get; private set; } = [];

    /// <summary>The range buttons bind to these; setting one picks that range.</summary>
    public bool Range7
    {
        get => RangeDays == 7;
        // Writing false is ignored, so clearing a button never changes the range; only the button
        // that gets checked picks one.
        set { if (value) RangeDays = 7; }
    }

    public bool Range30
    {
        get => RangeDays == 30;
        set { if (value) RangeDays = 30; }
    }

    public bool Range90
    {
        get => RangeDays == 90;
        set { if (value) RangeDays = 90; }
    }

    public bool Range365
    {
        get => RangeDays == 365;
        set { if (value) RangeDays = 365; }
    }

    partial void OnDriveChanged(DriveViewModel? value) => Reload();

    /// <summary>
    /// Range7 to Range365 are computed from RangeDays, so all four are raised here for the buttons
    /// to resync before the charts rebuild.
    /// </summary>
    partial void OnRangeDaysChanged(int value)
    {
        OnPropertyChanged(nameof(Range7));
        OnPropertyChanged(nameof(Range30));
        OnPropertyChanged(nameof(Range90));
        OnPropertyChanged(nameof(Range365));
        Reload();
    }

    public void Reload()
    {
        var l = LocalizationManager.Instance;
        // Units are read from the settings on every reload, so a unit change shows after the next
        // Drive or range change or an explicit Reload call.
        bool fahrenheit = _settings.Current.TemperatureUnit == TemperatureUnit.Fahrenheit;
        bool binary = _settings.Current.CapacityUnit == CapacityUnit.Binary;

        TemperatureTitle = l["History_Temperature"] + " (" + (fahrenheit ? "°F" : "°C") + ")";
        WrittenTitle = l["History_WrittenPerDay"] + " (" + (binary ? "GiB" : "GB") + ")";

        IReadOnlyList<HistoryPoint> points = [];
        if (Drive is not null)
        {
            try
            {
                // The cutoff is RangeDays back from the current local time, for example 30 days
                // before now with the default range.
                points = _store.LoadPoints(Drive.Key, DateTimeOffset.Now.AddDays(-RangeDays));
            }
            catch (Exception ex)
            {
                // A failed load is logged and leaves points empty, so HasData turns false and
                // every chart is rebuilt empty instead of keeping the previous drive's data.
                _logger.LogError(ex, "Could not load history");
            }
        }

        HasData = points.Count > 0;
        // The count gets group separators in the UI culture, for example 12,345 in an English
        // culture.
        SampleText = l.Format("History_Samples", points.Count.ToString("N0", l.Culture));

        BuildCharts(points, fahrenheit, binary, l);
    }

    private void BuildCharts(IReadOnlyList<HistoryPoint> points, bool fahrenheit,
        bool binary, LocalizationManager l)
    {
        var text = Paint("Color.TextSecondary");
        var grid = Paint("Color.Border");
        var temperatureColor = ColorOf("Color.Accent");
        var writeColor = ColorOf("Color.Info");
        var scoreColor = ColorOf("Color.Good");
        var outlierColor = ColorOf("Color.Caution");

        // ─── Temperature ────────────────────────────────────────────────────
        var temps = points.Where(p => p.TemperatureCelsius is not null).ToList();
        // Only samples with a temperature are charted, and tempValues stays index-aligned with
        // temps; both series below rely on that alignment.
        var tempValues = temps.Select(p => ToDisplayTemp(p.TemperatureCelsius!.Value, fahrenheit)).ToList();
        // Outliers returns indices, which are used against temps and tempValues alike to place
        // each marker at its sample's time and display value; detection runs on display units.
        var outliers = TrendAnalyzer.Outliers(tempValues, 3.5);

        TemperatureSeries =
        [
            new LineSeries<DateTimePoint>
            {
                // Point markers are drawn only below 40 samples; larger sets show a bare line.
                Name = l["History_Temperature"],
                Values = temps.Select((p, i) => new DateTimePoint(p.Timestamp.LocalDateTime, tempValues[i])).ToList(),
                GeometrySize = temps.Count < 40 ? 6 : 0,
                LineSmoothness = 0,
                Fill = null,
                Stroke = new SolidColorPaint(temperatureColor, 2),
                GeometryStroke = new SolidColorPaint(temperatureColor, 2),
                GeometryFill = new SolidColorPaint(temperatureColor),
            },
            new ScatterSeries<DateTimePoint>
            {
                Name = l["History_Outlier"],
                Values = outliers.Select(i => new DateTimePoint(temps[i].Timestamp.LocalDateTime, tempValues[i])).ToList(),
                GeometrySize = 12,
                Fill = new SolidColorPaint(outlierColor),
                Stroke = null,
            },
        ];

        // The fit runs on Celsius values with Slope taken per day, so times 30 gives the change
        // per 30 days. For Fahrenheit only the 9/5 factor applies, because a difference has no
        // offset. For example, slope 0.05 gives +1.5 °C or +2.7 °F.
        var fit = TrendAnalyzer.FitOverDays(temps, p => p.TemperatureCelsius);
        // Text appears only when the fit's Count is at least 3 and the samples span a full day;
        // the format prints a plus sign for positive values, a minus sign for negative ones and no
        // sign for zero.
        TrendText = fit is not null && fit.Count >= 3 && temps.Count > 0
            && (temps[^1].Timestamp - temps[0].Timestamp).TotalDays >= 1
            ? l.Format("History_TempTrend",
                string.Format(l.Culture, "{0:+0.0;−0.0;0.0} {1}",
                    fit.Slope * 30 * (fahrenheit ? 9.0 / 5.0 : 1), fahrenheit ? "°F" : "°C"))
            : null;

        OutlierText = outliers.Count > 0 ? l.Format("History_Outliers", outliers.Count) : null;

        TemperatureX = [TimeAxis(l, text)];
        TemperatureY = [ValueAxis(l, text, grid)];

        // ─── Daily workload ─────────────────────────────────────────────────
        double unit = binary ? 1024.0 * 1024 * 1024 : 1e9;
        // Bytes become GB (1e9) or GiB (1024³), rounded to two places. For example, 2,500,000,000
        // bytes shows as 2.5 GB or 2.33 GiB. Each day's column sits at midnight of that day.
        var days = HistoryStore.PerDay(points, p => p.HostWrittenBytes);

        WrittenSeries =
        [
            new ColumnSeries<DateTimePoint>
            {
                Name = l["History_WrittenPerDay"],
                Values = days.Select(d => new DateTimePoint(d.Day.ToDateTime(TimeOnly.MinValue),
                    Math.Round(d.Bytes / unit, 2))).ToList(),
                Fill = new SolidColorPaint(writeColor),
                MaxBarWidth = 26,
            },
        ];
        WrittenX = [TimeAxis(l, text)];
        // Pinning the minimum at zero makes column heights compare from a common base.
        WrittenY = [ValueAxis(l, text, grid, min: 0)];

        // ─── Health score over time ─────────────────────────────────────────
        var scored = points.Where(p => p.HealthScore is not null).ToList();
        // Only samples with a score are charted, using the same 40-sample marker rule as the
        // temperature line.
        ScoreSeries =
        [
            new LineSeries<DateTimePoint>
            {
                Name = l["History_Score"],
                Values = scored.Select(p => new DateTimePoint(p.Timestamp.LocalDateTime, p.HealthScore!.Value)).ToList(),
                GeometrySize = scored.Count < 40 ? 6 : 0,
                LineSmoothness = 0,
                Fill = null,
                Stroke = new SolidColorPaint(scoreColor, 2),
                GeometryStroke = new SolidColorPaint(scoreColor, 2),
                GeometryFill = new SolidColorPaint(scoreColor),
            },
        ];
        ScoreX = [TimeAxis(l, text)];
        // The score axis is fixed to 0–100, so the line's height does not rescale between drives
        // or ranges.
        ScoreY = [ValueAxis(l, text, grid, min: 0, max: 100)];
    }

    /// <summary>
    /// For example, 40 °C gives 40 × 9/5 + 32 = 104 °F; without Fahrenheit the Celsius value passes
    /// through unchanged.
    /// </summary>
    private static double ToDisplayTemp(int celsius, bool fahrenheit)
        => fahrenheit ? celsius * 9.0 / 5.0 + 32 : celsius;

    /// <summary>
    /// Labels read RangeDays when the axis is built: seven days or fewer show weekday and day,
    /// longer ranges show day and month. The one-day MinStep keeps ticks at least a day apart,
    /// matching the daily columns.
    /// </summary>
    private Axis TimeAxis(LocalizationManager l, SolidColorPaint text)
        => new DateTimeAxis(TimeSpan.FromDays(1), d => d.ToString(RangeDays <= 7 ? "ddd d." : "d. MMM", l.Culture))
        {
            LabelsPaint = text,
            SeparatorsPaint = null,
            TextSize = 12,
            MinStep = TimeSpan.FromDays(1).Ticks,
        };

    /// <summary>
    /// A null limit leaves that end to the chart's own scaling; labels show at most one decimal in
    /// the UI culture.
    /// </summary>
    private static Axis ValueAxis(LocalizationManager l, SolidColorPaint text, SolidColorPaint grid,
        double? min = null, double? max = null)
        => new()
        {
            LabelsPaint = text,
            SeparatorsPaint = grid,
            TextSize = 12,
            MinLimit = min,
            MaxLimit = max,
            Labeler = v => v.ToString("0.#", l.Culture),
        };

    private static SkiaSharp.SKColor ColorOf(string key)
    {
        // Gray is used when there is no running application or the key does not resolve to a
        // Color, so a missing theme key still yields a paint.
        var color = System.Windows.Application.Current?.TryFindResource(key) is System.Windows.Media.Color c
            ? c
            : System.Windows.Media.Colors.Gray;
        // WPF and SkiaSharp colors both use 8-bit channels, so the copy keeps alpha and needs no
        // scaling.
        return new SkiaSharp.SKColor(color.R, color.G, color.B, color.A);
    }

    private static SolidColorPaint Paint(string key)
    {
        // These paints serve axis labels and separators, drawn at a thickness of 1.
        return new SolidColorPaint(ColorOf(key)) { StrokeThickness = 1 };
    }
}
