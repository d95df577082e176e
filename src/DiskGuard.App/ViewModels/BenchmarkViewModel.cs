/*
 * Drives the benchmark page: it turns every drive letter of the main view model's drives into a
 * selectable target, binds test size, run count and data mode to the settings store, and on Start
 * confirms with the user and runs the engine with a temperature probe that aborts at the drive's
 * critical limit. Progress reports arrive on the UI thread and fill the live properties. A
 * completed run is saved, the per-disk history is reloaded, and the result is shown with its
 * change against the next older stored run and a plausibility verdict; aborts and errors become a
 * message with a severity key. Changes to settings, the drive list or the culture recompute the
 * info line and reload history, and Shown is the only thing Share sends.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiskGuard.App.Localization;
using DiskGuard.App.Services;
using DiskGuard.Benchmark;
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Benchmark;
using DiskGuard.Core.Database;
using DiskGuard.Core.Models;
using DiskGuard.Data;
using DiskGuard.Hardware;
using Microsoft.Data.Sqlite;

namespace DiskGuard.App.ViewModels;

/// <summary>Runs, shows and stores a disk benchmark.
/// The per-disk history is reloaded whenever the selected volume changes.</summary>
public sealed partial class BenchmarkViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly IDriveService _drives;
    private readonly HistoryStore _store;
    private readonly SettingsStore _settings;
    private readonly AttributeDatabase _db;
    private readonly ValueFormatter _formatter;
    private readonly ILogger<BenchmarkViewModel> _logger;
    /// <summary>
    /// Non-null only while a run is in progress; the finally block of StartAsync disposes and
    /// clears it, so Cancel afterwards does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// One entry per drive letter, so a disk with two lettered volumes appears twice; rebuilt
    /// whenever the main drive list changes.
    /// </summary>
    public ObservableCollection<BenchmarkTarget> Targets { get; } = [];

    /// <summary>Product line with the version, as shown in the status bar.</summary>
    public LocText ProductText { get; } = new("StatusBar_Product", AppInfo.Version);
    public ObservableCollection<BenchmarkHistoryItem> History { get; } = [];

    public BenchmarkViewModel(MainViewModel main, IDriveService drives, HistoryStore store,
        SettingsStore settings, AttributeDatabase db, ValueFormatter formatter,
        ILogger<BenchmarkViewModel> logger)
    {
        _main = main;
        _drives = drives;
        _store = store;
        _settings = settings;
        _db = db;
        _formatter = formatter;
        _logger = logger;

        // Sizes of 1024 MiB and above get the GiB label with integer division (1024 becomes 1
        // GiB); smaller ones keep the MiB label. Each option reads its checked state from the
        // current settings rather than storing it.
        FileSizes = [.. AppSettings.BenchmarkFileSizeOptions.Select(m => new ChoiceOption(
            m >= 1024
                ? new LocText("Bench_SizeGiB", m / 1024)
                : new LocText("Bench_SizeMiB", m),
            () => _settings.Current.BenchmarkFileSizeMiB == m,
            () => _settings.Update(s => s with { BenchmarkFileSizeMiB = m })))];
        RunOptions = [.. AppSettings.BenchmarkRunOptions.Select(n => new ChoiceOption(
            new LocText("Bench_RunsValue", n),
            () => _settings.Current.BenchmarkRuns == n,
            () => _settings.Update(s => s with { BenchmarkRuns = n })))];

        // The options, RandomData and ZeroData read settings live, so they must be re-notified
        // here; UpdateInfo recomputes the write volume and the space warning, which gates Start.
        _settings.Changed += (_, _) =>
        {
            foreach (var option in FileSizes.Concat(RunOptions)) option.Notify();
            OnPropertyChanged(nameof(RandomData));
            OnPropertyChanged(nameof(ZeroData));
            UpdateInfo();
        };
        _main.Drives.CollectionChanged += (_, _) => RebuildTargets();
        LocalizationManager.Instance.CultureChanged += (_, _) => Refresh();

        // No result exists yet, so every row is built from the shared empty cell.
        Rows = BuildRows(null, null);
    }

    /// <summary>Selectable test sizes (labels are resources); only effective with the next start.</summary>
    public IReadOnlyList<ChoiceOption> FileSizes { get; }
    public IReadOnlyList<ChoiceOption> RunOptions { get; }

    [ObservableProperty]
    public partial BenchmarkTarget? Target { get; private set; }

    /// <summary>
    /// Start, Cancel and Share all depend on this flag, so each change re-queries their CanExecute.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(StartCommand), nameof(CancelCommand), nameof(ShareCommand))]
    public partial bool IsRunning { get; private set; }

    /// <summary>
    /// BossHp is derived, so it is announced together with every progress change.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BossHp))]
    public partial double ProgressPercent { get; private set; }

    /// <summary>Boss health bar: the run drains towards zero and is won at 100 %.</summary>
    public double BossHp => 100.0 - ProgressPercent;
    [ObservableProperty] public partial string? PhaseText { get; private set; } = "";
    [ObservableProperty] public partial string? LiveSpeed { get; private set; }
    /// <summary>Same speed numerically, for the speedometer needle.</summary>
    [ObservableProperty] public partial double? LiveMBps { get; private set; }
    [ObservableProperty] public partial string? LiveTemperature { get; private set; }
    /// <summary>Informational status line: up to this much data is written in the worst case.</summary>
    [ObservableProperty] public partial string? WriteInfo { get; private set; } = "";
    [ObservableProperty] public partial string? SpaceWarning { get; private set; }

    /// <summary>Status message of the last run; MessageKey selects its severity style.</summary>
    [ObservableProperty] public partial string? MessageText { get; private set; }
    [ObservableProperty] public partial string MessageKey { get; private set; } = "Info";

    [ObservableProperty] public partial IReadOnlyList<BenchmarkRow> Rows { get; private set; }
    [ObservableProperty] public partial string? ResultTitle { get; private set; }
    [ObservableProperty] public partial string? PlausibilitySummary { get; private set; }
    [ObservableProperty] public partial string PlausibilityKey { get; private set; } = "Info";
    [ObservableProperty] public partial IReadOnlyList<string> PlausibilityCauses { get; private set; } = [];

    /// <summary>The result currently on screen: a fresh run or a stored history entry. Share sends this, nothing else.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ShareCommand))]
    public partial BenchmarkRecord? Shown { get; private set; }

    public event EventHandler<BenchmarkRecord>? ShareRequested;

    public string ShareSubtitle => Shown is not null && Target is not null
        ? $"{Target.Drive.Model} · {Target.Drive.CapacityText} · {ValueFormatter.LinkLabel(Target.Drive.Drive.Identity?.Link)}"
        : "";

    /// <summary>
    /// The subtitle is computed, so it must be re-announced whenever the shown record changes.
    /// </summary>
    partial void OnShownChanged(BenchmarkRecord? value) => OnPropertyChanged(nameof(ShareSubtitle));

    /// <summary>The image is a plain artefact for support mail. Its filename stays invariant too, otherwise a Turkish path would
    /// have to be typed on English help forums.</summary>
    public static string FormatInvariantFileName(BenchmarkRecord r) =>
        $"DiskGuardAI-Benchmark-{r.Volume.TrimEnd(':')}-{r.Timestamp.LocalDateTime.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture)}.png";

    [ObservableProperty]
    public partial BenchmarkHistoryItem? SelectedHistory { get; set; }

    partial void OnSelectedHistoryChanged(BenchmarkHistoryItem? value)
    {
        // While a run is active, picking a history entry does not replace the live display.
        if (value is not null && !IsRunning) Show(value.Record);
    }

    public bool RandomData
    {
        get => !_settings.Current.BenchmarkZeroData;
        // Only a true value acts, as with a radio pair: the unchecking of one button is ignored
        // and the other button's setter writes the new mode.
        set { if (value) _settings.Update(s => s with { BenchmarkZeroData = false }); }
    }

    public bool ZeroData
    {
        get => _settings.Current.BenchmarkZeroData;
        set { if (value) _settings.Update(s => s with { BenchmarkZeroData = true }); }
    }

    /// <summary>
    /// The cast to long happens before the shift; 4096 MiB shifted as an int would overflow,
    /// whereas as a long it gives 4,294,967,296 bytes.
    /// </summary>
    private long FileSizeBytes => (long)_settings.Current.BenchmarkFileSizeMiB << 20;

    private void RebuildTargets()
    {
        // The previous root is kept so the same volume stays selected after the rebuild.
        var previous = Target?.Root;
        Targets.Clear();
        foreach (var drive in _main.Drives)
            foreach (var volume in drive.Drive.Volumes)
                foreach (var letter in volume.DriveLetters)
                    Targets.Add(new BenchmarkTarget(drive, volume, letter, SelectTarget, t => t == Target));

        // Falls back to the first target when the old root is gone; with no targets at all, Target
        // keeps its old value.
        var target = Targets.FirstOrDefault(t => t.Root == previous) ?? Targets.FirstOrDefault();
        if (target is not null) SelectTarget(target);
    }

    private void SelectTarget(BenchmarkTarget target)
    {
        Target = target;
        // Each target decides its selection by comparing itself with Target, so all of them must
        // re-read after the change.
        foreach (var t in Targets) t.Notify();
        UpdateInfo();
        LoadHistory();
        StartCommand.NotifyCanExecuteChanged();
    }

    private void UpdateInfo()
    {
        var l = LocalizationManager.Instance;
        if (Target is null)
        {
            WriteInfo = l["Bench_NoTarget"];
            SpaceWarning = null;
            return;
        }

        // The worst-case amount written depends on both the file size and the run count and is
        // shown before the user starts.
        var maxBytes = BenchmarkStatistics.MaxBytesWritten(FileSizeBytes, _settings.Current.BenchmarkRuns);
        WriteInfo = l.Format(
            Target.Drive.IsSsd ? "Bench_WriteInfoSsd" : "Bench_WriteInfo",
            _formatter.DataAmountShort(maxBytes), Target.Letter);

        var free = DiskGuard.Benchmark.BenchmarkEngine.FreeBytes(Target.Root);
        var required = BenchmarkStatistics.RequiredFreeBytes(FileSizeBytes);
        // The warning appears only for a non-negative free value below the requirement; a negative
        // result from FreeBytes produces no warning and leaves Start enabled.
        SpaceWarning = free >= 0 && free < required
            ? l.Format("Bench_NotEnoughSpace", _formatter.DataAmountShort(required), _formatter.DataAmountShort(free))
            : null;
        StartCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A space warning blocks Start, so a too-large size setting disables the command until it is
    /// changed.
    /// </summary>
    private bool CanStart() => !IsRunning && Target is not null && SpaceWarning is null;

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        var l = LocalizationManager.Instance;
        // CanStart has already ensured a target, so the null-forgiving access holds.
        var target = Target!;

        var maxBytes = BenchmarkStatistics.MaxBytesWritten(FileSizeBytes, _settings.Current.BenchmarkRuns);
        // Cancel is the default button, and any answer other than OK returns before any state has
        // been touched.
        if (MessageBox.Show(
            l.Format("Bench_ConfirmText", target.Letter, target.Drive.Model, _formatter.DataAmountShort(maxBytes))
            + (target.Drive.IsSsd ? "\n\n" + l["Bench_ConfirmSsd"] : ""),
            l["Bench_ConfirmTitle"], MessageBoxButton.OKCancel, MessageBoxImage.Information, MessageBoxResult.Cancel) != MessageBoxResult.OK)
        {
            return;
        }

        var drive = target.Drive.Drive;
        // Limits and the NVMe throttle count are taken before the run so that afterwards a higher
        // count shows throttling during this run.
        var (warningC, criticalC) = TemperatureLimits(target.Drive);
        var throttleBaseline = ThrottleCount(drive);

        // A fresh source for each run; Cancel signals it and the finally block disposes it.
        _cts = new CancellationTokenSource();
        IsRunning = true;
        MessageText = null;
        LiveSpeed = null;
        LiveMBps = null;
        LiveTemperature = null;
        ProgressPercent = 0;
        PhaseText = l["Bench_Preparing"];

        // The probe rescans and analyses the drive on every call. For a non-USB SSD the limits are
        // (70, 75), so the engine aborts at 75 °C.
        var options = new BenchmarkOptions(target.Root, FileSizeBytes, _settings.Current.BenchmarkRuns,
            _settings.Current.BenchmarkZeroData)
        {
            TemperatureProbe = () => ReadTemperature(drive.Index),
            AbortTemperatureCelsius = criticalC
        };
        // Progress<T> captures the synchronization context when it is created, here the UI thread,
        // so OnProgress can set bound properties directly.
        var progress = new Progress<BenchmarkProgress>(OnProgress);

        try
        {
            _logger.LogInformation("Benchmark started on {Volume} ({Model}), {Size} MiB × {Runs}",
                target.Letter, drive.DisplayModel, FileSizeBytes >> 20, options.Runs);
            var outcome = await new DiskGuard.Benchmark.BenchmarkEngine().RunAsync(options, progress, _cts.Token);
            _logger.LogInformation("Benchmark finished: {Abort} {Error}", outcome.Abort, outcome.Error);

            // Only a run that finished without an abort is stored and shown; anything else only
            // sets the message.
            if (outcome.Abort == BenchmarkAbortReason.None)
            {
                var record = new BenchmarkRecord
                {
                    DriveKey = drive.HistoryKey,
                    Model = drive.DisplayModel,
                    Volume = target.Letter,
                    Timestamp = DateTimeOffset.Now,
                    FileSizeBytes = FileSizeBytes,
                    Runs = options.Runs,
                    ZeroData = options.ZeroData,
                    MaxTemperatureCelsius = outcome.MaxTemperatureCelsius,
                    Results = outcome.Results
                };
                // A failed save is logged, and the record keeps its default Id but is still shown.
                try
                {
                    record = record with { Id = _store.SaveBenchmark(record) };
                }
                catch (Exception ex) when (ex is SqliteException or IOException)
                {
                    _logger.LogError(ex, "Could not store benchmark");
                }

                // A null rescan counts as zero throttle events, so the run is then not flagged as
                // throttled.
                var throttled = ThrottleCount(_drives.ScanDrive(drive.Index)) > throttleBaseline;
                // The best value is taken from the history before it is reloaded, so the new run
                // is compared only with older runs; an empty history gives 0, so a first run with
                // any sequential read counts as a record.
                var bestRead = History.Select(h => SeqRead(h.Record)).DefaultIfEmpty(0).Max();
                var read = SeqRead(record);
                // IsRunning is still true here, so LoadHistory does not show anything itself; the
                // explicit Show below passes the measured warning limit and throttle flag, and its
                // comparison already sees the reloaded history.
                LoadHistory();
                if (read > bestRead) NewRecord?.Invoke(this, read);
                Show(record, warningC, throttled);
                MessageText = null;
            }
            else
            {
                // Temperature aborts are Critical and quote the peak reading, cancellation is only
                // Info, and every other reason becomes Caution with the engine's error text.
                var (text, key) = outcome.Abort switch
                {
                    BenchmarkAbortReason.TemperatureCritical =>
                        (l.Format("Bench_AbortTemperature", _formatter.Temperature(outcome.MaxTemperatureCelsius)), "Critical"),
                    BenchmarkAbortReason.Cancelled => (l["Bench_AbortCancelled"], "Info"),
                    _ => (l.Format("Bench_AbortError", outcome.Error), "Caution")
                };
                MessageText = text;
                MessageKey = key;
            }
        }
        catch (InsufficientSpaceException ex)
        {
            // The engine's required and available byte counts are reported in the same format as
            // the pre-start space warning.
            MessageText = l.Format("Bench_NotEnoughSpace", _formatter.DataAmountShort(ex.Required), _formatter.DataAmountShort(ex.Available));
            MessageKey = "Caution";
        }
        catch (Exception ex) when (ex is IOException or ArgumentOutOfRangeException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Benchmark failed");
            MessageText = l.Format("Bench_AbortError", ex.Message);
            MessageKey = "Caution";
        }
        finally
        {
            // Resetting the flag re-enables Start and Share, and UpdateInfo re-reads free space so
            // the Start state matches the disk after the run.
            IsRunning = false;
            PhaseText = "";
            _cts.Dispose();
            _cts = null;
            UpdateInfo();
        }
    }

    /// <summary>Sequential read is the number most buyers compare between flash sticks.</summary>
    private static double SeqRead(BenchmarkRecord r) =>
        r.Find(BenchmarkKind.Seq1MQ8T1, IoDirection.Read)?.Median.MegabytesPerSecond ?? 0;

    /// <summary>Raised after a run that set a new sequential-read record.</summary>
    public event EventHandler<double>? NewRecord;

    private bool CanCancel() => IsRunning;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => _cts?.Cancel();

    private void OnProgress(BenchmarkProgress p)
    {
        var l = LocalizationManager.Instance;
        // Fraction runs from 0 to 1; 0.4567 becomes 45.7 %, which makes BossHp 54.3.
        ProgressPercent = Math.Round(p.Fraction * 100, 1);
        // The test label is used only when the report carries both a kind and a direction;
        // otherwise any non-preparing phase reads as finishing.
        PhaseText = p.Phase switch
        {
            BenchmarkPhase.Preparing =>
                l.Format("Bench_PreparingPercent", ProgressPercent.ToString("0", l.Culture)),
            BenchmarkPhase.Test when p.Kind is { } kind && p.Direction is { } direction =>
                l.Format("Bench_RunningTest", BenchmarkSpec.Of(kind).Label, l[$"Bench_{direction}"], p.Run, p.Runs),
            _ => l["Bench_Finishing"]
        };
        LiveSpeed = p.CurrentMBps is { } v ? Speed(v) : null;
        LiveMBps = p.CurrentMBps;
        // A report without a temperature keeps the last reading on screen instead of blanking it.
        LiveTemperature = p.TemperatureCelsius is { } t
            ? _formatter.Temperature(t)
            : LiveTemperature;
    }

    private int? ReadTemperature(int diskNumber)
    {
        // A drive that can no longer be found yields null, so the probe reports no temperature.
        var current = _drives.ScanDrive(diskNumber);
        return current is null
            ? null
            : SmartAnalyzer.Analyze(current.Smart, current.DisplayModel, current.Media, _db).Metrics.TemperatureCelsius;
    }

    /// <summary>NVMe reports throttling entries in the health log; used to tell whether a low reading was the drive's own doing.</summary>
    private static long ThrottleCount(PhysicalDrive? d)
    {
        var nvme = d?.Smart?.Nvme;
        // The first count is widened to long before adding, so the sum is done in long arithmetic;
        // a drive without NVMe data counts as zero.
        return nvme is null ? 0 : (long)nvme.ThermalTransitionCount1 + nvme.ThermalTransitionCount2;
    }

    private static (int Warning, int Critical) TemperatureLimits(DriveViewModel d)
    {
        var m = d.Analysis.Metrics;
        // USB drives use their own reported thresholds with 70/85 as fallbacks; other SSDs use
        // fixed 70/75 and all other drives 50/60.
        return d.Drive.Bus == BusKind.Usb
            ? (m.WarningTemperatureCelsius ?? 70, m.CriticalTemperatureCelsius ?? 85)
            : d.IsSsd ? (70, 75) : (50, 60);
    }

    private void LoadHistory()
    {
        // The list is cleared first, so a failed load leaves an empty history instead of stale
        // entries.
        History.Clear();
        if (Target is null) return;
        try
        {
            var l = LocalizationManager.Instance;
            // At most 50 records for this disk are loaded; the newest-first order is what lets
            // Show find the immediately older run with FirstOrDefault.
            foreach (var r in _store.LoadBenchmarks(Target.Drive.Key, 50))
                History.Add(new BenchmarkHistoryItem(r,
                    r.Timestamp.LocalDateTime.ToString("g", l.Culture),
                    r.Volume,
                    r.Find(BenchmarkKind.Seq1MQ8T1, IoDirection.Read) is { } rd ? Speed(rd.Median.MegabytesPerSecond) : "—",
                    r.Find(BenchmarkKind.Seq1MQ8T1, IoDirection.Write) is { } wr ? Speed(wr.Median.MegabytesPerSecond) : "—"));
        }
        catch (Exception ex) when (ex is SqliteException or IOException)
        {
            _logger.LogError(ex, "Could not load benchmark history");
        }

        // Show the newest stored result right away.
        if (!IsRunning) Show(History.FirstOrDefault()?.Record);
    }

    private void Show(BenchmarkRecord? record, int? warningC = null, bool throttled = false)
    {
        Shown = record;
        var l = LocalizationManager.Instance;
        // The most recent stored run older than the one shown is the baseline for the change
        // column; the oldest record therefore has no baseline.
        var previous = record is null
            ? null
            : History.Select(h => h.Record).FirstOrDefault(r => r.Timestamp < record.Timestamp);
        Rows = BuildRows(record, previous);
        ResultTitle = record is null
            ? null
            : l.Format("Bench_ResultTitle", record.Timestamp.LocalDateTime.ToString("g", l.Culture), record.Volume,
                _formatter.DataAmountShort(record.FileSizeBytes), record.Runs,
                l[record.ZeroData ? "Bench_DataZeros" : "Bench_DataRandom"]);

        // The plausibility check needs the target drive and volume, so without them only the table
        // and title are updated.
        if (record is null || Target is null)
        {
            PlausibilitySummary = null;
            PlausibilityCauses = [];
            return;
        }

        var drive = Target.Drive;
        var conditions = new DiskGuard.Core.Benchmark.BenchmarkConditions
        {
            MaxTemperatureCelsius = record.MaxTemperatureCelsius,
            WarningTemperatureCelsius = warningC ?? TemperatureLimits(drive).Warning,
            ThrottlingReported = throttled,
            VolumeUsedPercent = Target.Volume.UsedPercent
        };
        var result = DiskGuard.Core.Benchmark.PlausibilityChecker.Check(drive.Drive, record, conditions);
        // Without a known expectation no verdict is shown, only a neutral note.
        if (result.Basis == ExpectationBasis.None)
        {
            PlausibilitySummary = l["Bench_PlausibilityUnknown"];
            PlausibilityKey = "Info";
            PlausibilityCauses = [];
            return;
        }

        // Link-based bases name the interface and its maximum speed, while rotational and the
        // remaining basis use a fixed reference text.
        var basis = result.Basis switch
        {
            ExpectationBasis.PcieLink or ExpectationBasis.SataLink
                => l.Format("Bench_ReferenceLink", result.InterfaceLabel, Speed(result.InterfaceMaxMBps ?? 0)),
            ExpectationBasis.HardDisk => l["Bench_ReferenceHdd"],
            _ => l["Bench_ReferenceUsb"]
        };
        PlausibilitySummary = l.Format(result.IsBelowExpectation ? "Bench_PlausibilityBelow" : "Bench_PlausibilityOk",
            Speed(result.MeasuredMBps), basis, Speed(result.ExpectedMinimumMBps ?? 0));
        PlausibilityKey = result.IsBelowExpectation ? "Watch" : "Good";
        PlausibilityCauses = result.Causes.Select(c => l[$"Cause_{c}"]).ToList();
    }

    private List<BenchmarkRow> BuildRows(BenchmarkRecord? record, BenchmarkRecord? previous)
    {
        var l = LocalizationManager.Instance;
        return BenchmarkSpec.All.Select(s => new BenchmarkRow(s.Label,
            Cell(s.Kind, IoDirection.Read), Cell(s.Kind, IoDirection.Write))).ToList();

        BenchmarkCell Cell(BenchmarkKind kind, IoDirection dir)
        {
            var current = record?.Find(kind, dir);
            // A test without any runs shows the shared empty cell.
            if (current is null || current.Runs is [] or null) return EmptyCell;

            var m = current.Median;
            var old = previous?.Find(kind, dir);
            // The baseline is the older run's median speed, taken only if that test has at least
            // one run; otherwise the change is unknown.
            double? baseline = old is { Runs: [_, ..] } ? old.Median.MegabytesPerSecond : null;
            var change = BenchmarkStatistics.ChangePercent(m.MegabytesPerSecond, baseline);
            // The format gives "+3.2 %" for 3.24, "−7.5 %" with a true minus sign for −7.5, and
            // "±0.0 %" for zero.
            var changeText = change is { } c ? string.Format(l.Culture, "{0:+0.0;−0.0;±0.0} %", c) : null;

            // ≥ −5 % within normal variance, −5…−20 % watch, darker beyond.
            var changeKey = change is not { } pct ? "Unknown" : pct >= -5 ? "Good" : pct >= -20 ? "Watch" : "Caution";
            // Speeds of 100 MB/s or more drop the decimal, so 523.4 shows as 523 and 42.37 as
            // 42.4.
            return new BenchmarkCell(
                m.MegabytesPerSecond.ToString(m.MegabytesPerSecond >= 100 ? "N0" : "N1", l.Culture),
                l.Format("Bench_Iops", m.Iops.ToString("N0", l.Culture)),
                l.Format("Bench_Latency", Micro(m.AverageLatencyMicroseconds), Micro(m.P99LatencyMicroseconds)),
                changeText,
                changeKey);
        }
    }

    /// <summary>
    /// 850 µs stays in microseconds, while 1500 µs becomes "1.5 ms".
    /// </summary>
    private static string Micro(double us) => us >= 1000
        ? string.Format(LocalizationManager.Instance.Culture, "{0:N1} ms", us / 1000)
        : string.Format(LocalizationManager.Instance.Culture, "{0:N0} µs", us);

    /// <summary>
    /// One shared instance serves every missing cell.
    /// </summary>
    private static readonly BenchmarkCell EmptyCell = new("—", "", "", null, "Unknown");

    /// <summary>
    /// Same threshold as the table: 523.4 becomes "523 MB/s", 42.37 becomes "42.4 MB/s".
    /// </summary>
    private static string Speed(double mbps) => string.Format(LocalizationManager.Instance.Culture,
        mbps >= 100 ? "{0:N0} MB/s" : "{0:N1} MB/s", mbps);

    /// <summary>
    /// After a culture change the info line and history are formatted again, and when no run is
    /// active LoadHistory's Show also rebuilds the rows and verdict.
    /// </summary>
    private void Refresh()
    {
        UpdateInfo();
        LoadHistory();
    }

    /// <summary>
    /// Sharing is blocked while a run is active, so the image never shows a result that is about to
    /// be replaced.
    /// </summary>
    private bool CanShare() => Shown is not null && !IsRunning;

    [RelayCommand(CanExecute = nameof(CanShare))]
    private void Share() => ShareRequested?.Invoke(this, Shown!);
}
