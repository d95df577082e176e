/*
 * The window's view model: the drive list, the drive shown, and one view model per page. Scans go
 * through DriveMonitor, whether the refresh button, the tray or the monitoring loop starts them;
 * every finished scan arrives through Updated and is applied on the UI thread, keeping the shown
 * drive by its key. A change of settings or language re-formats every text the drives and pages
 * hold. The pages that need this object (dashboard, benchmark, tools) are built here; the others
 * come from the host.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiskGuard.App.Localization;
using DiskGuard.App.Services;
using DiskGuard.Core.Database;
using DiskGuard.Data;
using DiskGuard.Hardware;
using Microsoft.Extensions.Logging;

namespace DiskGuard.App.ViewModels;

/// <summary>Drives, selection and pages of the main window.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly DriveMonitor _monitor;
    private readonly SettingsStore _settings;
    private readonly ValueFormatter _formatter;
    private readonly AttributeDatabase _db;
    private readonly ILogger<MainViewModel> _logger;
    private readonly DriveList _drives = new();

    public MainViewModel(DriveMonitor monitor, SettingsStore settings, ValueFormatter formatter,
        AttributeDatabase db, IDriveService driveService, HistoryStore history,
        CertificateService certificates, SelfTestService selfTests,
        DetailsViewModel details, HistoryViewModel historyPage, SettingsViewModel settingsPage,
        AboutViewModel about, ILoggerFactory loggers)
    {
        _monitor = monitor;
        _settings = settings;
        _formatter = formatter;
        _db = db;
        _logger = loggers.CreateLogger<MainViewModel>();
        Details = details;
        History = historyPage;
        Settings = settingsPage;
        About = about;

        // Subscribed before the pages below, so the drives carry the new texts before those pages
        // rebuild theirs from them.
        LocalizationManager.Instance.CultureChanged += (_, _) => RefreshTexts();
        settings.Changed += (_, _) => RefreshTexts();

        Dashboard = new DashboardViewModel(this, settings);
        Benchmark = new BenchmarkViewModel(this, driveService, history, settings, db, formatter,
            loggers.CreateLogger<BenchmarkViewModel>());
        Tools = new ToolsViewModel(this, certificates, selfTests, formatter, db,
            loggers.CreateLogger<ToolsViewModel>());

        monitor.Updated += (_, snapshots) =>
            Application.Current?.Dispatcher.BeginInvoke(() => Apply(snapshots));
        Dashboard.Refresh();
    }

    /// <summary>The drives of the last scan, in scan order.</summary>
    public ObservableCollection<DriveViewModel> Drives => _drives;

    /// <summary>The drive menu: one checkable entry per drive.</summary>
    public ObservableCollection<DriveOption> DriveOptions { get; } = [];

    /// <summary>The drive the details and history pages show.</summary>
    [ObservableProperty]
    public partial DriveViewModel? SelectedDrive { get; set; }

    public DateTimeOffset? LastScan => _monitor.LastScan;

    public DashboardViewModel Dashboard { get; }
    public DetailsViewModel Details { get; }
    public HistoryViewModel History { get; }
    public BenchmarkViewModel Benchmark { get; }
    public ToolsViewModel Tools { get; }
    public SettingsViewModel Settings { get; }
    public AboutViewModel About { get; }

    partial void OnSelectedDriveChanged(DriveViewModel? value)
    {
        Details.Drive = value;
        History.Drive = value;
        foreach (var option in DriveOptions)
        {
            option.Notify();
        }
    }

    /// <summary>Scans all drives now; the result arrives through the monitor's Updated event.</summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        try
        {
            await _monitor.ScanAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The monitoring loop logs and carries on in the same way.
            _logger.LogError(ex, "Scan failed");
        }
    }

    private void Apply(IReadOnlyList<DriveSnapshot> snapshots)
    {
        var selectedKey = SelectedDrive?.Key;
        _drives.ReplaceAll(snapshots.Select(s => new DriveViewModel(s, _formatter, _settings, _db)));

        DriveOptions.Clear();
        foreach (var drive in Drives)
        {
            DriveOptions.Add(new DriveOption(drive, () => SelectedDrive, d => SelectedDrive = d));
        }

        SelectedDrive = Drives.FirstOrDefault(d => d.Key == selectedKey) ?? Drives.FirstOrDefault();
        OnPropertyChanged(nameof(LastScan));
        Dashboard.Refresh();
    }

    private void RefreshTexts()
    {
        foreach (var drive in Drives)
        {
            drive.Refresh();
        }

        Dashboard.Refresh();
        History.Reload();
    }

    /// <summary>Replaces all drives with one Reset, so the pages rebuild once per scan, not per drive.</summary>
    private sealed class DriveList : ObservableCollection<DriveViewModel>
    {
        public void ReplaceAll(IEnumerable<DriveViewModel> drives)
        {
            Items.Clear();
            foreach (var drive in drives)
            {
                Items.Add(drive);
            }

            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
