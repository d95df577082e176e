/*
 * Runs a background loop that reads every physical drive at the configured interval, analyses its
 * S.M.A.R.T. data, evaluates health and configuration, stores a history sample and any alert
 * events, and publishes the results. Start launches the loop, WakeUp cuts its current wait short
 * so timing and the monitoring switch are re-read, and ScanAsync lets other callers scan on
 * demand. A single-permit semaphore makes the loop and manual calls take turns, so only one scan
 * runs at a time. Alert is raised from inside the scan on a pool thread and Updated after it, and
 * neither is marshalled to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Database;
using DiskGuard.Core.Health;
using DiskGuard.Core.Models;
using DiskGuard.Data;
using DiskGuard.Hardware;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DiskGuard.App.Services;

/// <summary>The result of one scan for one drive.</summary>
public sealed record DriveSnapshot(
    PhysicalDrive Drive,
    SmartAnalysis Analysis,
    HealthResult Health,
    IReadOnlyList<ConfigFinding> Findings,
    DateTimeOffset Timestamp);

/// <summary>
/// SMART reading and health evaluation for all physical drives.
/// Scans run on a background thread; results are stored in the history database.
/// </summary>
public sealed class DriveMonitor : IDisposable
{
    /// <summary>
    /// History loaded per drive for evaluation and alerts covers the last 120 days; samples older
    /// than 730 days are pruned.
    /// </summary>
    private static readonly TimeSpan HistoryWindow = TimeSpan.FromDays(120);
    private static readonly TimeSpan Retention = TimeSpan.FromDays(730);

    private readonly IDriveService _drives;
    private readonly HistoryStore _history;
    private readonly SettingsStore _settings;
    private readonly AttributeDatabase _db;
    private readonly ILogger<DriveMonitor> _logger;

    /// <summary>
    /// One permit, so a manual scan waits for a background scan (or the reverse) instead of
    /// overlapping it.
    /// </summary>
    private readonly SemaphoreSlim _scanLock = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Replaced on every WakeUp; each wait links to whichever source is current when the wait
    /// starts.
    /// </summary>
    private CancellationTokenSource _wake = new();
    private Task? _loop;
    /// <summary>
    /// MinValue makes the first scan of a process always prune.
    /// </summary>
    private DateTimeOffset _lastPrune = DateTimeOffset.MinValue;

    public event EventHandler<IReadOnlyList<DriveSnapshot>>? Updated;
    public event EventHandler<DriveAlert>? Alert;
    public event EventHandler? ScanStarted;

    public IReadOnlyList<DriveSnapshot> Current { get; private set; } = [];
    public DateTimeOffset? LastScan { get; private set; }
    public bool IsElevated => _drives.IsElevated;

    public DriveMonitor(IDriveService drives, HistoryStore history, SettingsStore settings, AttributeDatabase db, ILogger<DriveMonitor> logger)
    {
        _drives = drives; _history = history; _settings = settings; _db = db; _logger = logger;
        // A settings change ends the current wait, so a new interval or monitoring switch applies
        // without sitting out the old delay.
        _settings.Changed += (_, _) => WakeUp();
    }

    /// <summary>
    /// A second call keeps the loop already running.
    /// </summary>
    public void Start() => _loop ??= Task.Run(() => LoopAsync(_stop.Token));

    public void WakeUp()
    {
        // The fresh source is swapped in before the old one is cancelled, so the loop's next wait
        // links to a token not yet cancelled; a wait that still grabbed the old, disposed source
        // throws ObjectDisposedException, which the loop treats like a wake.
        CancellationTokenSource old = Interlocked.Exchange(ref _wake, new CancellationTokenSource());
        old.Cancel();
        old.Dispose();
    }

    private async Task LoopAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            // The interval is at least one minute, so a setting of 0 still means one minute.
            TimeSpan interval = TimeSpan.FromMinutes(Math.Max(1, _settings.Current.MonitoringIntervalMinutes));
            // Before any scan LastScan is null and this comes out as about one full interval, so
            // the loop's first scan waits that long. Example: last scan at 10:00, interval 15
            // minutes, now 10:05 gives 10 minutes; at 10:20 the value is negative and the scan
            // runs at once.
            TimeSpan untilDue = (LastScan ?? DateTimeOffset.Now) + interval - DateTimeOffset.Now;

            if (untilDue > TimeSpan.Zero)
            {
                try
                {
                    using CancellationTokenSource due = CancellationTokenSource.CreateLinkedTokenSource(stop, _wake.Token);
                    await Task.Delay(untilDue, due.Token).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException && !stop.IsCancellationRequested)
                {
                    continue; // woken up by settings change, or its source already replaced — recalculate
                }
                catch (OperationCanceledException)
                {
                    // Only the stop token is left as a cause here, so the loop ends.
                    break;
                }
            }

            // With monitoring off nothing is scanned; the loop sleeps one interval and then reads
            // the settings again, or earlier on a WakeUp.
            if (!_settings.Current.MonitoringEnabled)
            {
                try
                {
                    // Check settings again in due time even without a scan.
                    using CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(stop, _wake.Token);
                    await Task.Delay(interval, idle.Token).ConfigureAwait(false);
                    continue;
                }
                catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException && !stop.IsCancellationRequested)
                {
                    continue;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            try
            {
                // Only the stop token is passed, so a WakeUp during a scan does not interrupt it.
                await ScanAsync(stop).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break; // application is shutting down
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Background scan failed");
                // Setting LastScan makes the next attempt wait a full interval instead of retrying
                // at once.
                LastScan = DateTimeOffset.Now; // do not retry in a hot loop when drives cannot be read
            }
        }
    }

    public async Task<IReadOnlyList<DriveSnapshot>> ScanAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation while waiting for the lock throws before ScanStarted is raised.
        await _scanLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ScanStarted?.Invoke(this, EventArgs.Empty);
            // The blocking drive reads and database work run on a pool thread, off the caller's
            // thread.
            List<DriveSnapshot> snapshots = await Task.Run(() => ScanCore(cancellationToken), cancellationToken).ConfigureAwait(false);
            // Current and LastScan are set before Updated, so handlers that read them see this
            // scan.
            Current = snapshots;
            LastScan = DateTimeOffset.Now;
            Updated?.Invoke(this, snapshots);
            return snapshots;
        }
        finally
        {
            _scanLock.Release();
        }
    }

    private List<DriveSnapshot> ScanCore(CancellationToken ct)
    {
        // One timestamp stamps every snapshot, sample and event of this scan.
        DateTimeOffset now = DateTimeOffset.Now;
        List<DriveSnapshot> snapshots = [];
        AppSettings settings = _settings.Current;
        AlertLimits limits = new(settings.TemperatureAlertHddCelsius, settings.TemperatureAlertSsdCelsius);

        foreach (PhysicalDrive drive in _drives.Scan(ct))
        {
            SmartAnalysis analysis = SmartAnalyzer.Analyze(drive.Smart, drive.DisplayModel, drive.Media, _db);
            string key = drive.HistoryKey;
            // A failed load yields HistoryContext.Empty, so the drive is still evaluated, only
            // without history.
            HistoryContext history = SafeLoadContext(key);

            HealthResult health = HealthEngine.Evaluate(drive.Smart, analysis, drive.Media, drive.DisplayModel, history);
            IReadOnlyList<ConfigFinding> findings = ConfigurationChecker.Check(drive);

            snapshots.Add(new DriveSnapshot(drive, analysis, health, findings, now));

            // Drives without readable health data get no samples, events or alerts.
            if (health.Status == HealthStatus.Unknown)
            {
                continue;
            }

            // Starting empty means a failure inside Evaluate raises no alerts, while a failure
            // later in Record or RecordEvent still raises the alerts already evaluated.
            IReadOnlyList<DriveAlert> alerts = [];
            try
            {
                // The evaluator gets the last stored event of each kind for this drive through the
                // callback, read from the history store on demand.
                alerts = AlertEvaluator.Evaluate(drive, health, analysis.Metrics, history, limits, now,
                    kind => _history.LastEvent(key, kind));

                Record(drive, analysis.Metrics, health, now);
                foreach (DriveAlert alert in alerts)
                {
                    _history.RecordEvent(key, alert.EventKey, alert.Kind.ToString(), now);
                }
            }
            catch (Exception exception) when (exception is SqliteException or IOException or UnauthorizedAccessException)
            {
                _logger.LogError(exception, "Could not store history for {Model}", drive.DisplayModel);
            }

            foreach (DriveAlert alert in alerts)
            {
                _logger.LogWarning("Alert {Kind} for {Model}", alert.Kind, drive.DisplayModel);
                Alert?.Invoke(this, alert);
            }
        }

        // Pruning runs at most once a day per monitor; _lastPrune is set before trying, so a
        // failed prune waits a day too.
        if (now - _lastPrune > TimeSpan.FromDays(1))
        {
            _lastPrune = now;
            try { _history.Prune(Retention); }
            catch (Exception exception) when (exception is SqliteException or IOException)
            {
                _logger.LogWarning(exception, "History pruning failed");
            }
        }

        return snapshots;
    }

    private HistoryContext SafeLoadContext(string key)
    {
        try { return _history.LoadContext(key, HistoryWindow); }
        catch (Exception exception) when (exception is SqliteException or IOException or UnauthorizedAccessException)
        {
            _logger.LogError(exception, "Could not load history");
            return HistoryContext.Empty;
        }
    }

    private void Record(PhysicalDrive drive, DriveMetrics m, HealthResult health, DateTimeOffset now)
    {
        DriveSample sample = new(now)
        {
            TemperatureCelsius = m.TemperatureCelsius,
            HostWrittenBytes = m.HostBytesWritten is { } written ? (double)written : null,
            HostReadBytes = m.HostBytesRead is { } read ? (double)read : null,
            WearUsedPercent = m.LifeRemainingPercent is { } life ? 100 - life : null,
            PowerOnHours = m.PowerOnHours,
            PowerCycles = m.PowerCycles,
            HealthScore = health.Score,
            Status = health.Status,
        };

        _history.RecordSample(drive.HistoryKey, drive.DisplayModel, sample, health.Counters);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _wake.Cancel();
        // The loop gets up to two seconds to finish; the sources are disposed afterwards either
        // way.
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        _stop.Dispose();
        _wake.Dispose();
        // A scan still running releases the lock later, so the lock is disposed only when free.
        if (_scanLock.Wait(0))
        {
            _scanLock.Dispose();
        }
    }
}
