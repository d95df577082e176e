/*
 * Starts the tray application and wires its services together. A named mutex limits it to one
 * instance, and a named auto-reset event lets later launches ask the running instance to show its
 * window. A background thread relays those requests to the UI dispatcher. Startup order matters:
 * language and theme are applied before the window exists, tray and alert handlers are attached
 * before monitoring begins, and monitoring starts only after the first refresh finishes. Every
 * service is a singleton from one host. OnExit tears down the tray, host, event and mutex, then
 * flushes the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DiskGuard.App.ViewModels;
using DiskGuard.Core.Database;
using DiskGuard.Data;
using DiskGuard.Hardware;
using DiskGuard.Hardware.Smart;
using DiskGuard.App.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using System.Windows.Threading;

namespace DiskGuard.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Both names carry the Local\ prefix, so the single-instance rule and the show request apply
    /// only within the current session.
    /// </summary>
    private const string InstanceMutexName = @"Local\DiskGuardAI.SingleInstance";
    private const string ShowEventName = @"Local\DiskGuardAI.ShowWindow";

    /// <summary>
    /// Built in OnStartup and disposed in OnExit; stays null when this launch was a duplicate that
    /// shut down early.
    /// </summary>
    private IHost? _host;
    private System.Threading.Mutex? _instanceMutex;
    /// <summary>
    /// Keys combine exception type and message, so each distinct error gets a dialog at most once
    /// per run.
    /// </summary>
    private readonly HashSet<string> _shownErrors = [];
    /// <summary>
    /// MessageBox pumps messages, so another dispatcher exception can arrive while a dialog is
    /// open; this flag keeps dialogs from stacking.
    /// </summary>
    private bool _errorDialogOpen;
    private System.Threading.EventWaitHandle? _showEvent;

    /// <summary>
    /// The window's close handler and the listener thread read this to tell a real quit from
    /// hide-to-tray.
    /// </summary>
    public bool IsExiting { get; private set; }

    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        // Requests initial ownership; isNew is false when the mutex already exists, meaning
        // another instance holds it.
        _instanceMutex = new System.Threading.Mutex(true, InstanceMutexName, out var isNew);
        if (!isNew)
        {
            // If the running instance has not yet created the event, the show request is dropped
            // and this launch still exits.
            if (System.Threading.EventWaitHandle.TryOpenExisting(ShowEventName, out var existing))
            {
                existing.Set();
                existing.Dispose();
            }

            // OnExit still runs here and tries to release a mutex this process never acquired,
            // which is why it catches ApplicationException.
            Shutdown();
            return;
        }

        var paths = new AppPaths();
        paths.EnsureCreated();

        // Files roll daily and also at 10 MB, keeping the 14 newest; the date goes after the
        // hyphen in the file name.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(paths.LogDirectory, "diskguard-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 10 * 1024 * 1024,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 14,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
        Log.Information("DiskGuard AI {Version} starting (portable: {Portable})", AppInfo.Version, paths.IsPortable);

        // UI-thread exceptions are handled and the app survives; exceptions on other threads can
        // only be logged.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log.Fatal(args.ExceptionObject as Exception, "Unhandled exception");

        _host = BuildHost(paths);
        var services = _host.Services;

        var settings = services.GetRequiredService<SettingsStore>();
        var themeService = services.GetRequiredService<ThemeService>();
        var localization = Localization.LocalizationManager.Instance;
        // Applied once without animation here, then reapplied from the Changed handler on every
        // later settings change.
        localization.SetLanguage(settings.Current.Language);
        themeService.Apply(settings.Current.Theme);
        settings.Changed += (_, s) =>
        {
            Localization.LocalizationManager.Instance.SetLanguage(s.Language);
            themeService.Apply(s.Theme);
        };

        var monitor = services.GetRequiredService<DriveMonitor>();
        var tray = services.GetRequiredService<TrayService>();
        var notifications = services.GetRequiredService<NotificationService>();
        var main = services.GetRequiredService<MainViewModel>();
        var window = services.GetRequiredService<MainWindow>();
        // Assigning Application.MainWindow is what lets ShowMainWindow find this window later.
        MainWindow = window;

        // The fallback shows a tray balloon, posted through the dispatcher so the tray is only
        // touched on the UI thread.
        notifications.Fallback = (title, body) => Dispatcher.BeginInvoke(() => tray.ShowBalloon(title, body));
        notifications.Register();
        // The test button passes force: true, unlike the alert path below, which calls Show
        // without it.
        services.GetRequiredService<SettingsViewModel>().SendTestNotification =
            () => notifications.Show(Localization.LocalizationManager.Instance["Notification_Test_Title"],
                Localization.LocalizationManager.Instance["Notification_Test_Body"], force: true);

        // The tray's refresh action discards the command's task, so the menu never waits for a
        // refresh to finish.
        tray.Initialize(ShowMainWindow, () => _ = main.RefreshCommand.ExecuteAsync(null), ExitApplication);
        // Snapshots are handed to the tray through the dispatcher, keeping tray updates on the UI
        // thread.
        monitor.Updated += (_, snapshots) => Dispatcher.BeginInvoke(() => tray.Update(snapshots));
        monitor.Alert += (_, alert) =>
        {
            // Formatter and attribute database are resolved per alert; as singletons they are the
            // same instances every time.
            var (title, body) = AlertText(alert,
                services.GetRequiredService<ValueFormatter>(),
                services.GetRequiredService<AttributeDatabase>());
            notifications.Show(title, body);
            // The webhook task is not awaited, so a slow endpoint does not delay the alert
            // handler.
            _ = services.GetRequiredService<WebhookService>().OnAlertAsync(alert, title, body);
        };

        // A second launch signals the first and exits instead of starting another instance.
        _showEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, ShowEventName);
        // Because the event auto-resets, each Set releases exactly one WaitOne. ExitApplication
        // sets IsExiting and then the event, so the loop returns. As a background thread it never
        // blocks process exit.
        new System.Threading.Thread(() =>
        {
            while (_showEvent.WaitOne())
            {
                if (IsExiting)
                {
                    return;
                }

                Dispatcher.BeginInvoke(ShowMainWindow);
            }
        }) { IsBackground = true, Name = "ShowWindowListener" }.Start();

        // With --tray the window stays hidden and only the tray icon appears.
        if (!Array.Exists(e.Args, a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase)))
        {
            window.Show();
        }

        // Both tasks are discarded, so exceptions inside them are not observed here.
        _ = StartMonitoringAsync(main, monitor);
        _ = CheckForUpdateAsync(services.GetRequiredService<UpdateCheckService>(), tray);
    }

    private async Task CheckForUpdateAsync(UpdateCheckService updates, TrayService tray)
    {
        var update = await updates.CheckAsync();
        // A null result means no update is available, and nothing is shown.
        if (update is null)
        {
            return;
        }

        var localization = Localization.LocalizationManager.Instance;
        // Awaiting the dispatcher operation completes this method only after the balloon call has
        // run on the UI thread.
        await Dispatcher.BeginInvoke(() => tray.ShowBalloon(localization["Update_Title"],
            localization.Format("Update_Available", update.Version)));
    }

    private static async Task StartMonitoringAsync(MainViewModel main, DriveMonitor monitor)
    {
        // The first refresh completes before periodic monitoring starts.
        await main.RefreshCommand.ExecuteAsync(null);
        monitor.Start();
    }

    private static IHost BuildHost(AppPaths paths)
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        // Default providers are cleared so host logging goes only through Serilog, which
        // AddSerilog binds to the static Log.Logger configured earlier.
        builder.Logging.ClearProviders();
        builder.Services.AddSerilog();

        builder.Services.AddSingleton(paths);
        builder.Services.AddSingleton<SettingsStore>();
        builder.Services.AddSingleton<HistoryStore>();
        builder.Services.AddSingleton(AttributeDatabase.Default);

        // All seven are registered under one interface and resolve together as an
        // IEnumerable<ISmartProvider> in this order.
        builder.Services.AddSingleton<ISmartProvider, NvmeSmartProvider>();
        builder.Services.AddSingleton<ISmartProvider, AtaSmartProvider>();
        builder.Services.AddSingleton<ISmartProvider, SatSmartProvider>();
        builder.Services.AddSingleton<ISmartProvider, RealtekNvmeBridgeProvider>();
        builder.Services.AddSingleton<ISmartProvider, AsmediaNvmeBridgeProvider>();
        builder.Services.AddSingleton<ISmartProvider, JMicronAtaBridgeProvider>();
        builder.Services.AddSingleton<ISmartProvider, WmiSmartProvider>();
        builder.Services.AddSingleton<IDriveService, DriveService>();
        builder.Services.AddSingleton<DriveMonitor>();
        builder.Services.AddSingleton<ThemeService>();
        builder.Services.AddSingleton<EffectsService>();
        builder.Services.AddSingleton<ValueFormatter>();
        builder.Services.AddSingleton<NotificationService>();
        builder.Services.AddSingleton<TrayService>();
        builder.Services.AddSingleton<CertificateService>();
        builder.Services.AddSingleton<SelfTestService>();
        builder.Services.AddSingleton<WebhookService>();
        builder.Services.AddSingleton<AiExplanationService>();
        builder.Services.AddSingleton<UpdateCheckService>();

        // Registering the window as a singleton means one MainWindow lives for the whole process
        // and is hidden rather than recreated.
        builder.Services.AddSingleton<DetailsViewModel>();
        builder.Services.AddSingleton<HistoryViewModel>();
        builder.Services.AddSingleton<SettingsViewModel>();
        builder.Services.AddSingleton<AboutViewModel>();
        builder.Services.AddSingleton<MainViewModel>();
        builder.Services.AddSingleton<MainWindow>();

        return builder.Build();
    }

    private static (string title, string body) AlertText(Core.Health.DriveAlert a, ValueFormatter formatter, AttributeDatabase db)
    {
        var lz = Localization.LocalizationManager.Instance;
        // For model "X" with letters "C:" this yields "X (C:)"; without letters it is just "X".
        var drive = a.DriveLetters is null ? a.Model : $"{a.Model} ({a.DriveLetters})";
        // Status values map to resource keys such as Status_{To}. Missing attribute id or key
        // become empty strings. Any kind other than the first two is formatted as a temperature
        // alert.
        return a.Kind switch
        {
            Core.Health.AlertKind.StatusWorsened =>
                (lz.Format("Alert_StatusWorsened_Title", drive, lz[$"Status_{a.To}"]),
                    lz.Format("Alert_StatusWorsened_Body", drive, lz[$"Status_{a.To}"], lz[$"Status_{a.From}"])),
            Core.Health.AlertKind.NewErrors =>
                (lz.Format("Alert_NewErrors_Title", drive),
                    lz.Format("Alert_NewErrors_Body", drive, a.AttributeId ?? "",
                        a.AttributeKey is null ? "" : db.GetText(a.AttributeKey, lz.Culture).Name, a.Delta)),
            _ => (lz.Format("Alert_TemperatureHigh_Title", drive, formatter.Temperature(a.Celsius)),
                lz.Format("Alert_TemperatureHigh_Body", drive, formatter.Temperature(a.Celsius),
                    formatter.Temperature(a.LimitCelsius))),
        };
    }

    /// <summary>
    /// Does nothing when no main window has been set.
    /// </summary>
    public void ShowMainWindow()
    {
        if (MainWindow is not { } window)
        {
            return;
        }

        if (!window.IsVisible)
        {
            window.Show();
        }

        if (window.WindowState == System.Windows.WindowState.Minimized)
        {
            window.WindowState = System.Windows.WindowState.Normal;
        }

        window.Activate();
        // Setting Topmost on and then off raises the window above others without leaving it pinned
        // on top.
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    /// <summary>Really quits (tray "Exit"); the main window hides to tray on close instead.</summary>
    public void ExitApplication()
    {
        // IsExiting is set before Shutdown so that OnClosing does not cancel the close into a
        // hide. Setting the event wakes the listener thread, which then sees IsExiting and
        // returns.
        IsExiting = true;
        _showEvent?.Set();
        Shutdown();
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        Log.Information("DiskGuard AI exiting");
        IsExiting = true;
        // The tray is disposed explicitly, ahead of the host.
        _host?.Services.GetService<TrayService>()?.Dispose();
        _host?.Dispose();
        _showEvent?.Dispose();
        if (_instanceMutex is not null)
        {
            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex.
                _instanceMutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Not owned (e.g. the second instance exiting early).
            }

            _instanceMutex.Dispose();
        }

        // Flushed last so the exit message and any teardown logging reach the file.
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>Never let a crash fade silently: show a friendly error and keep the app alive.</summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Unhandled UI exception");
        // Marking the exception handled keeps the dispatcher and the app running.
        e.Handled = true;

        // For example, "System.InvalidOperationException|Sequence contains no elements".
        var key = e.Exception.GetType().FullName + "|" + e.Exception.Message;
        if (_errorDialogOpen || !_shownErrors.Add(key))
        {
            return;
        }

        _errorDialogOpen = true;
        try
        {
            System.Windows.MessageBox.Show(
                Localization.LocalizationManager.Instance.Format("Error_Unexpected", e.Exception.Message),
                Localization.LocalizationManager.Instance["App_Title"],
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            _errorDialogOpen = false;
        }
    }
}
