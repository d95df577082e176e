/*
 * View model for the tools page: it mirrors the main view's drive list into two selectable option
 * lists, one for the primary drive and one for the comparison drive, and every selection change
 * rebuilds the comparison rows and re-reads the self-test state. Reports are built from all drives
 * in the main list. Self-test reads run on the thread pool, and a 5-second timer keeps polling
 * only while the drive reports a test running. The surface scan fills a shared map in place and
 * reports progress back on the UI thread. A 500 ms timer bumps a revision counter so the view
 * redraws the map.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiskGuard.App.Localization;
using DiskGuard.App.Services;
using DiskGuard.Core.Database;
using DiskGuard.Core.Smart;
using DiskGuard.Hardware;
using DiskGuard.Reporting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace DiskGuard.App.ViewModels;

/// <summary>
/// Tools page: drive comparison, report export (HTML/JSON/text), health certificate (PDF),
/// S.M.A.R.T. self-tests and surface scan. Shares its drive list with the main view.
/// </summary>
public sealed partial class ToolsViewModel : ObservableObject
{
    /// <summary>
    /// Source of the drive list; this view model only reads `Drives` and never adds or removes
    /// entries.
    /// </summary>
    private readonly MainViewModel _main;
    private readonly CertificateService _certificates;
    private readonly SelfTestService _selfTests;
    private readonly ValueFormatter _formatter;
    private readonly AttributeDatabase _db;
    private readonly ILogger<ToolsViewModel> _logger;

    /// <summary>
    /// Each drive appears in both lists, wrapped with a getter for the current choice and the
    /// matching select callback; both lists are rebuilt from scratch whenever the main list
    /// changes.
    /// </summary>
    public ObservableCollection<DriveOption> DrivesA { get; } = new();
    public ObservableCollection<DriveOption> DrivesB { get; } = new();

    [ObservableProperty]
    public partial DriveViewModel? Selected { get; private set; }

    [ObservableProperty]
    public partial DriveViewModel? CompareWith { get; private set; }

    [ObservableProperty]
    public partial string? ReportMessage { get; private set; }

    [ObservableProperty]
    public partial string? SelfTestStatus { get; private set; }

    // "Info"/"Good"/"Caution"/"Critical"/"Unknown" — resolved by the pill colouring in XAML.
    [ObservableProperty]
    public partial string SelfTestKey { get; private set; } = "Info";

    public ObservableCollection<SelfTestLogItem> SelfTestLog { get; } = new();

    // Surface scan.
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(StartScanCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelScanCommand))]
    public partial bool IsScanning { get; private set; }

    /// <summary>
    /// Same instance the scanner writes into during a scan; cleared when the primary drive changes
    /// so an old map is not shown for a new drive.
    /// </summary>
    [ObservableProperty]
    public partial SurfaceMap? Map { get; private set; }

    /// <summary>
    /// SurfaceMap is constantly changing data with the same object. The view should use
    /// this so it can be redrawn lightly via a timer rather than on every block.
    /// </summary>
    [ObservableProperty]
    public partial int MapRevision { get; private set; }

    [ObservableProperty]
    public partial string? ScanStatus { get; private set; }

    [ObservableProperty]
    public partial double ScanPercent { get; private set; }

    [ObservableProperty]
    public partial string? ScanSummary { get; private set; }

    /// <summary>
    /// Empty array, never null, when there is no drive pair to compare.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<CompareRow> Compare { get; private set; } = Array.Empty<CompareRow>();

    // Polls the self-test state while a test runs; the map timer triggers redraws during a scan.
    private readonly DispatcherTimer _selfTestTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Each tick only increments `MapRevision`; it runs only between the start and end of a scan.
    /// </summary>
    private readonly DispatcherTimer _mapTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Non-null only while a scan runs: created in `StartScanAsync`, then disposed and cleared in
    /// its finally block.
    /// </summary>
    private CancellationTokenSource? _scanCts;

    public ToolsViewModel(
        MainViewModel main,
        CertificateService certificates,
        SelfTestService selfTests,
        ValueFormatter formatter,
        AttributeDatabase db,
        ILogger<ToolsViewModel> logger)
    {
        _main = main;
        _certificates = certificates;
        _selfTests = selfTests;
        _formatter = formatter;
        _db = db;
        _logger = logger;

        // Any change to the main list, whatever its kind, triggers a full rebuild of both option
        // lists and the selections.
        _main.Drives.CollectionChanged += (_, _) => Rebuild();
        // The refresh task is started but not awaited by the timer.
        _selfTestTimer.Tick += (_, _) => RefreshSelfTestAsync();
        _mapTimer.Tick += (_, _) => MapRevision++;

        // Labels and self-test texts are formatted when built, so a language switch has to rebuild
        // them.
        LocalizationManager.Instance.CultureChanged += (_, _) =>
        {
            BuildCompare();
            RefreshSelfTestAsync();
        };
    }

    /// <summary>True when the selected drive is an SSD.</summary>
    public bool SelectedIsSsd =>
        Selected?.IsSsd ?? false;

    private void Rebuild()
    {
        // Keys are captured before the lists are cleared so the current choices survive a refresh
        // of the drive list.
        var selectedKey = Selected?.Key;
        var compareKey = CompareWith?.Key;

        DrivesA.Clear();
        DrivesB.Clear();
        foreach (var d in _main.Drives)
        {
            DrivesA.Add(new DriveOption(d, () => Selected, SelectA));
            DrivesB.Add(new DriveOption(d, () => CompareWith, SelectB));
        }

        // Falls back to the first drive when the old key is gone, except during a scan, which keeps
        // its drive; becomes null only when the list is empty. A new drive drops the old scan results.
        Selected = _main.Drives.FirstOrDefault(d => d.Key == selectedKey) ?? (IsScanning ? Selected : _main.Drives.FirstOrDefault());
        if (Selected?.Key != selectedKey)
        {
            Map = null;
            ScanStatus = null;
            ScanSummary = null;
        }
        // Prefers the remembered comparison drive unless it is now the primary, then any other
        // drive, then the primary itself, so a single drive is compared with itself. Example:
        // drives X and Y, Selected X, old compare key X gives Y.
        CompareWith = _main.Drives.FirstOrDefault(d => d.Key == compareKey && d.Key != Selected?.Key)
            ?? _main.Drives.FirstOrDefault(d => d != Selected)
            ?? Selected;

        NotifyOptions();
        BuildCompare();
        RefreshSelfTestAsync();
    }

    private void SelectA(DriveViewModel d)
    {
        // The running scan targets the selected drive's index and the map belongs to it, so the
        // primary drive is locked while `IsScanning` is true.
        if (IsScanning)
        {
            NotifyOptions(); // No switching during a scan: put the radio buttons back.
            return;
        }

        Selected = d;
        // Scan results of the previous drive are dropped so they are not shown against the new
        // one.
        Map = null;
        ScanStatus = null;
        ScanSummary = null;
        NotifyOptions();
        BuildCompare();
        RefreshSelfTestAsync();
    }

    private void SelectB(DriveViewModel d)
    {
        // No scan check here: the comparison drive does not affect the scan.
        CompareWith = d;
        NotifyOptions();
        BuildCompare();
    }

    // Notify every property that depends on "selected drive" and controls whose CanExecute follows it.
    private void NotifyOptions()
    {
        // Options in both lists are notified because either selection may have moved.
        foreach (var o in DrivesA.Concat(DrivesB))
        {
            o.Notify();
        }

        OnPropertyChanged(nameof(SelectedIsSsd));
        // These commands depend on `Selected`, so their enabled state is re-evaluated after each
        // selection change.
        CreateCertificateCommand.NotifyCanExecuteChanged();
        StartScanCommand.NotifyCanExecuteChanged();
        StartShortTestCommand.NotifyCanExecuteChanged();
        StartExtendedTestCommand.NotifyCanExecuteChanged();
        AbortTestCommand.NotifyCanExecuteChanged();
    }

    private ReportDocument BuildReport()
    {
        var formatter = _formatter.Current;
        // Covers every drive in the main list, not only the selected pair, with the formatter and
        // timestamp current at build time.
        var inputs = _main.Drives.Select(d => new DriveReportInput(
            d.Drive,
            d.Analysis,
            d.Health,
            d.Snapshot.Findings));

        return ReportBuilder.Build(inputs, formatter, _db, AppInfo.Version, DateTimeOffset.Now);
    }

    [RelayCommand]
    private void ExportHtml() => Export("html", doc => ReportWriters.ToHtml(doc, LocalizationManager.Instance));

    [RelayCommand]
    private void ExportJson() => Export("json", ReportWriters.ToJson);

    // Filters and file names are localized too — the saved report should also match the current language.
    private void Export(string extension, Func<ReportDocument, string> write)
    {
        var loc = LocalizationManager.Instance;
        // The proposed name carries the time to the minute, so two exports in the same minute
        // propose the same name.
        var dialog = new SaveFileDialog
        {
            FileName = $"DiskGuardAI-{loc["Report_FilePrefix"]}-{DateTime.Now:yyyyMMdd-HHmm}.{extension}",
            Filter = extension == "html"
                ? $"{loc["Report_HtmlFilter"]} (*.html)|*.html"
                : $"{loc["Report_JsonFilter"]} (*.json)|*.json",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        // `ShowDialog` returns a nullable bool; cancel or close returns without setting a message.
        if (dialog.ShowDialog(System.Windows.Application.Current?.MainWindow) != true)
        {
            return;
        }

        try
        {
            // The report is built only after the user has chosen a file; `UTF8Encoding(false)`
            // writes the file without a byte-order mark.
            File.WriteAllText(dialog.FileName, write(BuildReport()), new System.Text.UTF8Encoding(false));
            ReportMessage = loc.Format("Report_Saved", dialog.FileName);

            if (extension == "html")
            {
                AppInfo.OpenFile(dialog.FileName); // An HTML report is best when viewed right away.
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ReportMessage = loc.Format("Report_Failed", ex.Message);
        }
    }

    [RelayCommand]
    private void CopyText()
    {
        var loc = LocalizationManager.Instance;
        try
        {
            // Clipboard failures surface as `COMException` and are shown as a message rather than
            // thrown.
            System.Windows.Clipboard.SetText(ReportWriters.ToText(BuildReport(), loc));
            ReportMessage = loc["Report_Copied"];
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            ReportMessage = loc.Format("Report_Failed", ex.Message);
        }
    }

    // Drive Health Certificate (PDF).
    private bool HasSelection() =>
        Selected is not null;

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void CreateCertificate()
    {
        var loc = LocalizationManager.Instance;
        // `Selected` is non-null here because the command's CanExecute is `HasSelection`.
        var d = Selected!;
        // Characters that are invalid in file names, and spaces, become underscores, e.g. "ABC
        // 1/2" gives "ABC_1_2".
        var safeModel = string.Concat(
            d.Model.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == ' ' ? '_' : ch));

        var dialog = new SaveFileDialog
        {
            FileName = $"{loc["Cert_FilePrefix"]}-{safeModel}-{DateTime.Now:yyyyMMdd}.pdf",
            Filter = $"{loc["Cert_PdfFilter"]} (*.pdf)|*.pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        if (dialog.ShowDialog(System.Windows.Application.Current?.MainWindow) != true)
        {
            return;
        }

        try
        {
            // The PDF is opened only if creation succeeded; a failure leaves the file unopened and
            // shows a message.
            _certificates.Create(d, dialog.FileName);
            AppInfo.OpenFile(dialog.FileName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _logger.LogError(ex, "Certificate failed");
            ReportMessage = loc.Format("Cert_Failed", ex.Message);
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task StartShortTest() => RunSelfTest(SelfTestAction.Short);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task StartExtendedTest() => RunSelfTest(SelfTestAction.Extended);

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task AbortTest() => RunSelfTest(SelfTestAction.Abort);

    [RelayCommand]
    private Task RefreshSelfTest() => RefreshSelfTestAsync();

    private async Task RunSelfTest(SelfTestAction action)
    {
        var loc = LocalizationManager.Instance;
        var drive = Selected!;
        // The drive call runs on the thread pool and returns a success flag plus an error text
        // used only on failure.
        var (ok, error) = await Task.Run(() => _selfTests.Start(drive.Index, action));
        if (!ok)
        {
            SelfTestStatus = loc.Format("SelfTest_StartFailed", error);
            SelfTestKey = "Caution";
            return;
        }

        // The refresh after the delay starts the polling timer if the drive now reports a running
        // test.
        await Task.Delay(1500); // Give the drive a moment to start, then refresh.
        await RefreshSelfTestAsync();
    }

    public async Task RefreshSelfTestAsync()
    {
        var loc = LocalizationManager.Instance;
        // Captured before the await so a result for a drive that is no longer selected can be
        // recognised and dropped.
        var drive = Selected;

        if (drive is null)
        {
            SelfTestStatus = null;
            SelfTestLog.Clear();
            return;
        }

        // The S.M.A.R.T. read runs off the UI thread.
        var state = await Task.Run(() => _selfTests.Read(drive.Index));
        if (drive != Selected)
        {
            return; // While waiting, the selection has been changed.
        }

        SelfTestLog.Clear();
        foreach (var entry in state.Log)
        {
            // Tone per entry: Passed gives Good; Aborted (by the host) or InProgress give
            // Info; any other result gives Critical. The LBA line appears only when the entry has
            // a failing LBA.
            SelfTestLog.Add(new SelfTestLogItem(
                loc.Format("SelfTest_AtHours", entry.PowerOnHours.ToString("N0", loc.Culture)),
                loc[$"SelfTestKind_{entry.Kind}"],
                loc[$"SelfTestResult_{entry.Result}"],
                entry.Result == SelfTestResult.Passed ? "Good"
                : entry.Result is SelfTestResult.Aborted or SelfTestResult.InProgress ? "Info"
                : "Critical",
                entry.FailingLba is { } lba ? loc.Format("SelfTest_Lba", lba.ToString("N0", loc.Culture)) : null));
        }

        (string Text, string Key) fallback = state switch
        {
            { Supported: true, Running: true } => (loc.Format("SelfTest_Running", state.PercentComplete ?? 0), "Info"),
            { Supported: true } => state.Log.Count == 0
                ? (loc["SelfTest_NoLog"], "Info")
                : (loc["SelfTest_Idle"], "Good"),
            _ => (state.Error is null ? loc["SelfTest_NotSupported"] : loc["SelfTest_NotSupported"] + " (" + state.Error + ")", "Unknown")
        };

        // A running test shows its percent, or 0 when unknown. A supported drive with an empty log
        // shows NoLog with Info, and one with a log shows Idle with Good. Otherwise it shows
        // NotSupported with Unknown, with any error appended in parentheses.
        SelfTestStatus = fallback.Text;
        SelfTestKey = fallback.Key;

        // During a diagnostic run, add periodic polling; otherwise stop to reduce access to S.M.A.R.T.
        if (state.Running && !_selfTestTimer.IsEnabled)
        {
            // From here the timer calls the refresh every 5 seconds until a read reports the test
            // is no longer running.
            _selfTestTimer.Start();
        }
        else if (!state.Running && _selfTestTimer.IsEnabled)
        {
            _selfTestTimer.Stop();
        }
    }

    /// <summary>
    /// Blocks a second scan and a scan without a drive.
    /// </summary>
    private bool CanScan() =>
        !IsScanning && Selected is not null;

    [RelayCommand(CanExecute = nameof(CanScan))]
    private async Task StartScanAsync()
    {
        var loc = LocalizationManager.Instance;
        var drive = Selected!;

        // The last argument makes Cancel the default button, so pressing Enter does not start the
        // scan.
        var confirm = System.Windows.MessageBox.Show(
            loc.Format("Scan_ConfirmText", drive.Model, drive.CapacityText),
            loc["Scan_ConfirmTitle"],
            System.Windows.MessageBoxButton.OKCancel,
            System.Windows.MessageBoxImage.Information,
            System.Windows.MessageBoxResult.Cancel);
        if (confirm != System.Windows.MessageBoxResult.OK)
        {
            return;
        }

        // A fresh map for every scan, assigned before scanning so the view can draw blocks as they
        // arrive.
        var map = new SurfaceMap(2400);
        Map = map;
        // The attributes on `IsScanning` re-evaluate the Start and Cancel commands.
        IsScanning = true;
        ScanSummary = null;
        ScanPercent = 0;
        ScanStatus = loc["Scan_Starting"];
        _scanCts = new CancellationTokenSource();

        _mapTimer.Start();

        // `Progress` is created on the UI thread, so its callback runs there. The percent is
        // rounded to one decimal, e.g. 0.12345 gives 12.3. The remaining time uses h:mm:ss from
        // one hour up (1:05:30), m:ss below that (4:07), and a dash when unknown.
        var progress = new Progress<SurfaceScanProgress>(p =>
        {
            ScanPercent = Math.Round(p.Fraction * 100, 1);
            ScanStatus = loc.Format(
                "Scan_Progress",
                ScanPercent.ToString("0.0", loc.Culture),
                p.MegabytesPerSecond.ToString("N0", loc.Culture),
                p.Remaining is { } eta
                    ? (eta.TotalHours >= 1 ? eta.ToString(@"h\:mm\:ss", loc.Culture) : eta.ToString(@"m\:ss", loc.Culture))
                    : "–",
                p.ErrorBlocks,
                p.SlowBlocks);
        });

        try
        {
            // A new scanner per run; cancellation comes through `_scanCts`.
            var result = await new SurfaceScanner().RunAsync(drive.Index, map, progress, _scanCts.Token);

            // Error takes priority over cancellation, which takes priority over completion; a
            // completed scan picks the errors text when any block failed.
            ScanSummary = result switch
            {
                { Error: not null } r => loc.Format("Scan_Error", r.Error!),
                { Cancelled: true } r => loc.Format("Scan_Cancelled", _formatter.DataAmountShort(r.BytesRead), r.ErrorBlocks, r.SlowBlocks),
                var r => loc.Format(r.ErrorBlocks > 0 ? "Scan_DoneErrors" : "Scan_Done", r.Duration.ToString(@"h\:mm\:ss", loc.Culture), r.ErrorBlocks, r.SlowBlocks)
            };
            _logger.LogInformation("Surface scan disk {Disk}: {Summary}", drive.Index, ScanSummary);
        }
        finally
        {
            // Runs even if the scanner throws. The last increment forces one final redraw after
            // the timer has stopped.
            _mapTimer.Stop();
            MapRevision++;
            IsScanning = false;
            ScanStatus = null;
            // Cleared so `CancelScan` does nothing once the scan has ended.
            _scanCts.Dispose();
            _scanCts = null;
        }
    }

    private bool CanCancelScan() => IsScanning;

    [RelayCommand(CanExecute = nameof(CanCancelScan))]
    private void CancelScan() => _scanCts?.Cancel();

    // Rebuild side-by-side comparison — labels come from the current culture.
    private void BuildCompare()
    {
        var loc = LocalizationManager.Instance;
        // Either side missing gives an empty table.
        if (Selected is not { } d || CompareWith is not { } other)
        {
            Compare = Array.Empty<CompareRow>();
            return;
        }

        // Looks up an info row by its localized label text in both info columns, and returns an em
        // dash when the row is absent.
        string Info(DriveViewModel drv, string key) =>
            drv.InfoLeft.Concat(drv.InfoRight).FirstOrDefault(i => i.Label == loc[key])?.Value ?? "—";

        // Findings of one drive summarised in a single line.
        string ConfigSummary(DriveViewModel drv) =>
            drv.Findings.Count == 0
                ? loc["Compare_NoFindings"]
                : loc.Format("Compare_FindingCount", drv.Findings.Count);

        // Fixed order of thirteen rows; each row pairs one localized label with the primary and
        // comparison values.
        Compare = new[]
        {
            new CompareRow(loc["Info_Model"], d.Model, other.Model),
            new CompareRow(loc["Details_Health"], $"{d.StatusText} · {d.ScoreText}", $"{other.StatusText} · {other.ScoreText}"),
            new CompareRow(loc["Info_Capacity"], d.CapacityText, other.CapacityText),
            new CompareRow(loc["Info_Interface"], d.BusText, other.BusText),
            new CompareRow(loc["Info_TransferMode"], Info(d, "Info_TransferMode"), Info(other, "Info_TransferMode")),
            new CompareRow(loc["Info_Firmware"], Info(d, "Info_Firmware"), Info(other, "Info_Firmware")),
            new CompareRow(loc["Details_Temperature"], d.TemperatureText, other.TemperatureText),
            new CompareRow(loc["Info_PowerOnHours"], Info(d, "Info_PowerOnHours"), Info(other, "Info_PowerOnHours")),
            new CompareRow(loc["Info_PowerCycles"], Info(d, "Info_PowerCycles"), Info(other, "Info_PowerCycles")),
            new CompareRow(loc["Info_HostWrites"], Info(d, "Info_HostWrites"), Info(other, "Info_HostWrites")),
            new CompareRow(loc["Info_LifeRemaining"], d.LifeText, other.LifeText),
            new CompareRow(loc["Life_Title"], LifetimeHeadline(d), LifetimeHeadline(other)),
            new CompareRow(loc["Config_Title"], ConfigSummary(d), ConfigSummary(other)),
        };
    }

    /// <summary>
    /// Reads the drive's own `LifetimeHeadline` unchanged.
    /// </summary>
    internal static string LifetimeHeadline(DriveViewModel d) => d.LifetimeHeadline;
}
