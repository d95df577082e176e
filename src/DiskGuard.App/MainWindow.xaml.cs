/*
 * Main window that binds to the main view model and turns its events into visual and sound
 * effects. It shows a boot-log animation on load and whenever the terminal theme is picked, adding
 * drives to it as they appear. Benchmark records and benchmark starts trigger effects, and the
 * dashboard summary is passed to the effects service. The title bar follows the theme's dark flag.
 * Closing hides the window to the tray when allowed; an actual close quits the whole app.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DiskGuard.App.Controls;
using DiskGuard.App.ViewModels;
using DiskGuard.Data;
using Microsoft.Extensions.DependencyInjection;
using DiskGuard.App.Services;
using DiskGuard.App.Localization;

namespace DiskGuard.App;

public partial class MainWindow : System.Windows.Window
{
    /// <summary>
    /// Desktop Window Manager attribute id for the immersive dark title bar; value 1 selects dark
    /// and 0 selects light.
    /// </summary>
    private const int DwmwaUseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    private readonly MainViewModel _vm;
    private readonly EffectsService _effects;
    private readonly SettingsStore _settings;
    private readonly TrayService _tray;
    /// <summary>
    /// Indexes of drives already written to the boot log, so each drive is announced once even as
    /// the list changes.
    /// </summary>
    private readonly HashSet<int> _bootDrives = [];

    public MainWindow(MainViewModel viewModel, ThemeService theme, EffectsService effects,
        SettingsStore settings, TrayService tray)
    {
        InitializeComponent();
        DataContext = viewModel;
        _vm = viewModel;
        _settings = settings;
        _tray = tray;
        _effects = effects;
        effects.AttachWindow(this);

        // A window handle exists only after SourceInitialized; earlier theme changes hit the
        // zero-handle early return.
        SourceInitialized += (_, _) => ApplyTitleBarTheme();
        theme.ThemeChanged += (_, _) =>
        {
            ApplyTitleBarTheme();
            // The IsLoaded check stops a theme applied before the window loads from starting a
            // second sequence on top of the Loaded one.
            if (theme.CurrentTheme == "PhosphorTerminal" && IsLoaded)
            {
                StartBootSequence();
            }
        };

        Loaded += (_, _) => StartBootSequence();
        PreviewKeyDown += (_, e) =>
        {
            // Any key skips the boot animation, and the key press is swallowed so it does not
            // reach other controls.
            if (Boot.IsVisible)
            {
                Boot.Finish();
                e.Handled = true;
            }
        };

        // Game-style hooks: a new benchmark record, a starting benchmark and the dashboard
        // summary feed the effects.
        viewModel.Benchmark.NewRecord += (_, mbps) =>
        {
            var l = LocalizationManager.Instance;
            LevelUp.Show(l["Pixel_LevelUp"],
                l.Format("Pixel_NewRecord", mbps.ToString("N0", l.Culture)));
            if (effects["LevelUp"])
            {
                DiskGuard.App.Controls.Chiptune.LevelUp();
            }
        };
        viewModel.Benchmark.PropertyChanged += (_, e) =>
        {
            // The sound plays only on the change to running, and only when the DamageNumbers
            // effect is enabled.
            if (e.PropertyName == nameof(viewModel.Benchmark.IsRunning) && viewModel.Benchmark.IsRunning
                && effects["DamageNumbers"])
            {
                DiskGuard.App.Controls.Chiptune.BossAppears();
            }
        };
        viewModel.Dashboard.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(viewModel.Dashboard.SummaryKey))
            {
                effects.StatusKey = viewModel.Dashboard.SummaryKey;
            }
        };
        viewModel.Drives.CollectionChanged += (_, _) =>
        {
            if (Boot.IsVisible)
            {
                // Late drives (network, spin-up) join the boot log instead of vanishing unannounced.
                AppendBootDrives();
            }
        };
    }

    // A fake POST: memory check, SMART census, then one line per
    // detected drive. Started at launch and whenever the terminal theme is
    // selected; skipped when the effect or animations are disabled.
    private void StartBootSequence()
    {
        // Both the per-effect flag and the global animation switch must allow it.
        if (!_effects["BootSequence"] || !EffectsService.AnimationsAllowed)
        {
            return;
        }

        var l = LocalizationManager.Instance;
        // Cleared so that a restarted sequence lists every drive again.
        _bootDrives.Clear();
        Boot.Start([
            $"DISKGUARD BIOS v{AppInfo.Version}",
            "(C) 2026 CHRISTIAN TALVIBEX",
            "",
            l["Boot_Memory"],
            l["Boot_Smart"],
            l["Boot_Scanning"],
            l["Boot_Ready"],
            ]);
        AppendBootDrives();
    }

    private void AppendBootDrives()
    {
        var l = LocalizationManager.Instance;
        // HashSet.Add returns false for an index already logged, so the filter both skips
        // duplicates and records new ones as the loop enumerates.
        foreach (var d in _vm.Drives.Where(d => _bootDrives.Add(d.Index)))
        {
            Boot.Append(l.Format("Boot_Drive", d.Index, d.Model.ToUpperInvariant(),
                d.StatusText.ToUpperInvariant()));
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The X button: hide instead of closing while close-to-tray is enabled,
        // so monitoring and the tray icon stay alive. Real shutdown (tray "Exit") bypasses this.
        if (System.Windows.Application.Current is App { IsExiting: false } && _settings.Current.CloseToTray
            && _tray.IsVisible)
        {
            // Hiding also requires a visible tray icon; otherwise the hidden window could not be
            // restored.
            e.Cancel = true;
            Hide();
            if (!_settings.Current.TrayHintShown)
            {
                _tray.ShowBalloon(DiskGuard.App.Localization.LocalizationManager.Instance["App_Title"],
                    DiskGuard.App.Localization.LocalizationManager.Instance["Tray_StillRunning"]);
                // The hint is shown once; the flag is persisted through the settings store.
                _settings.Update(s => s with { TrayHintShown = true });
            }

            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(System.EventArgs e)
    {
        base.OnClosed(e);
        // A close that was not started by ExitApplication, for example with close-to-tray off,
        // shuts down the whole app, including the tray.
        if (System.Windows.Application.Current is App { IsExiting: false } app)
        {
            app.ExitApplication();
        }
    }

    private void ApplyTitleBarTheme()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd == 0)
        {
            return;
        }

        // A missing resource or any value other than true gives the light title bar.
        var dark = TryFindResource("Theme.IsDark") is true ? 1 : 0;
        DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));
    }
}
