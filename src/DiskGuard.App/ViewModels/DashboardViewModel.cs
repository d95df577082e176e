/*
 * Turns the drive list and last-scan time held by MainViewModel, plus the current settings, into
 * four dashboard strings: a health summary with a status key, the last-check text and the
 * monitoring text. Nothing updates on its own, so Refresh must be called again after drives, the
 * last scan or the settings change.
 */
using DiskGuard.App.Localization;
using DiskGuard.App.Services;
using DiskGuard.Core.Assessment;
using DiskGuard.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DiskGuard.App.ViewModels;

public sealed partial class DashboardViewModel : ObservableObject
{
    private readonly SettingsStore _settings;

    public DashboardViewModel(MainViewModel main, SettingsStore settings)
    {
        _settings = settings;
        Main = main;
        Summary = "";
        SummaryKey = "Unknown";
        LastCheckText = "";
        MonitoringText = "";
    }

    public MainViewModel Main { get; }

    [ObservableProperty] public partial string Summary { get; private set; }
    [ObservableProperty] public partial string SummaryKey { get; private set; }
    [ObservableProperty] public partial string LastCheckText { get; private set; }
    [ObservableProperty] public partial string MonitoringText { get; private set; }

    public void Refresh()
    {
        var loc = LocalizationManager.Instance;
        var drives = Main.Drives;

        var attention = drives.Count(d => d.NeedsAttention);
        var unknown = drives.Count(d => d.Health.Status == HealthStatus.Unknown);
        // Drives that neither need attention nor are Unknown; for example 5 drives with 1 needing
        // attention and 1 Unknown leave 3 good.
        var good = drives.Count - attention - unknown;

        (string text, string key) summary = drives.Count == 0
            ? (loc["Dashboard_SummaryNone"], "Unknown")
            : attention > 0
                ? (loc.Format("Dashboard_SummaryAttention", attention, drives.Count),
                    drives.Max(d => d.Health.Status) switch
                    {
                        HealthStatus.Critical => "Critical",
                        HealthStatus.Caution => "Caution",
                        _ => "Watch"
                    })
                : unknown == 0
                    ? (loc.Format("Dashboard_SummaryAllGood", drives.Count), "Good")
                    : (loc.Format("Dashboard_SummaryPartlyUnknown", good, unknown),
                        good > 0 ? "Good" : "Unknown");

        // The first matching case wins. No drives gives key Unknown. If any drive needs attention,
        // the highest HealthStatus value across all drives maps to Critical, Caution or else
        // Watch. Otherwise the key is Good when nothing is Unknown. With some Unknown drives it is
        // Good only if a good drive remains, so 2 good and 1 unknown give the PartlyUnknown text
        // with key Good.
        Summary = summary.text;
        SummaryKey = summary.key;

        // Converted to local time and formatted with the localization culture's short "g"
        // date-time pattern; empty until a scan has happened.
        LastCheckText = Main.LastScan is { } t
            ? loc.Format("Dashboard_LastCheck", t.LocalDateTime.ToString("g", loc.Culture))
            : "";

        MonitoringText = _settings.Current.MonitoringEnabled
            ? loc.Format("Dashboard_Monitoring", _settings.Current.MonitoringIntervalMinutes)
            : loc["Dashboard_MonitoringOff"];
    }
}
