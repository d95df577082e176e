/*
 * The notification-area icon. Initialize creates it with its menu (show, refresh, exit) once the
 * App has its window; a double click shows the window too. Update turns the latest snapshots into
 * the tooltip: the worst status among the drives. Balloons carry alerts, the update notice and
 * the hint that the app keeps running. The menu texts follow the language. Dispose removes the
 * icon, so none lingers after exit.
 */
using System.Windows.Forms;
using DiskGuard.App.Localization;
using DiskGuard.Core.Assessment;

namespace DiskGuard.App.Services;

/// <summary>Tray icon with menu, health tooltip and balloons.</summary>
public sealed class TrayService : IDisposable
{
    /// <summary>Windows cuts tray tooltips at 127 characters.</summary>
    private const int MaxTooltip = 127;

    private NotifyIcon? _icon;
    private IReadOnlyList<DriveSnapshot> _snapshots = [];

    /// <summary>True while the icon is in the notification area.</summary>
    public bool IsVisible => _icon?.Visible == true;

    public void Initialize(Action show, Action refresh, Action exit)
    {
        var l = LocalizationManager.Instance;
        var menu = new ContextMenuStrip();
        var showItem = menu.Items.Add(l["Tray_Show"], null, (_, _) => show());
        var refreshItem = menu.Items.Add(l["Tray_Refresh"], null, (_, _) => refresh());
        menu.Items.Add(new ToolStripSeparator());
        var exitItem = menu.Items.Add(l["Tray_Exit"], null, (_, _) => exit());

        using var stream = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/DiskGuardAI;component/Assets/diskguard.ico", UriKind.Absolute)).Stream;
        _icon = new NotifyIcon
        {
            Icon = new System.Drawing.Icon(stream),
            ContextMenuStrip = menu,
            Text = l["App_Title"],
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => show();

        l.CultureChanged += (_, _) =>
        {
            showItem.Text = l["Tray_Show"];
            refreshItem.Text = l["Tray_Refresh"];
            exitItem.Text = l["Tray_Exit"];
            Update(_snapshots);
        };
    }

    /// <summary>Shows the worst drive status of the latest scan in the tooltip.</summary>
    public void Update(IReadOnlyList<DriveSnapshot> snapshots)
    {
        _snapshots = snapshots;
        if (_icon is null)
        {
            return;
        }

        var l = LocalizationManager.Instance;
        var text = snapshots.Count == 0
            ? l["App_Title"]
            : $"{l["App_Title"]} · {l[$"Status_{snapshots.Max(s => s.Health.Status)}"]}";
        // Unknown sorts lowest, so it shows only when no drive has a status.
        _icon.Text = text.Length > MaxTooltip ? text[..MaxTooltip] : text;
    }

    public void ShowBalloon(string title, string body) =>
        _icon?.ShowBalloonTip(5000, title, body, ToolTipIcon.Info);

    public void Dispose()
    {
        if (_icon is null)
        {
            return;
        }

        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Icon?.Dispose();
        _icon.Dispose();
        _icon = null;
    }
}
