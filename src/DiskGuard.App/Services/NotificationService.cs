/*
 * Shows user messages as Windows toasts under one fixed application identity, and hands the title
 * and body to the Fallback delegate whenever building or showing a toast throws. Show calls
 * Register first. Register writes a 128-pixel icon file under the local data directory, records a
 * display name and icon path for the identity in the current user's registry, and binds the
 * process to that identity. The _registered flag is set only after all of this succeeds, so a
 * failed registration is merely logged and retried on the next Show. The notifications setting
 * suppresses messages unless force is passed.
 */
using System.IO;
using System.Security;
using DiskGuard.Data;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace DiskGuard.App.Services;

/// <summary>
/// Messages through the integrated system messaging system. Unpackaged
/// Win32 software still needs a stable toast identity; without one Windows can
/// return success while the notification never appears. The tray balloon
/// remains the deterministic fallback when toast creation is unavailable.
/// </summary>
public sealed partial class NotificationService
{
    /// <summary>
    /// The registry key, the process binding and CreateToastNotifier all use this one constant, so
    /// the three always name the same identity.
    /// </summary>
    public const string AppUserModelId = "NorriDor.DiskGuardAI";

    private readonly SettingsStore _settings;
    private readonly AppPaths _paths;
    private readonly ILogger<NotificationService> _logger;
    private bool _registered;

    public NotificationService(SettingsStore settings, AppPaths paths, ILogger<NotificationService> logger)
    {
        _settings = settings;
        _paths = paths;
        _logger = logger;
    }

    /// <summary>Fired when a toast could not be delivered; the UI subscribes
    /// with the tray balloon so the user still sees the message.</summary>
    public Action<string, string>? Fallback { get; set; }

    [System.Runtime.InteropServices.LibraryImport("shell32.dll", StringMarshalling = System.Runtime.InteropServices.StringMarshalling.Utf16)]
    private static partial int SetCurrentProcessExplicitAppUserModelID(string appId);

    public void Register()
    {
        if (_registered)
            return;
        try
        {
            var iconPath = Path.Combine(_paths.LocalDirectory, "notification-icon.png");
            // The icon is saved as a file because the registry IconUri value holds a path, not
            // image data.
            File.WriteAllBytes(iconPath, AppIcon.PngFrame(128));
            using var key = Registry.CurrentUser.CreateSubKey(@$"Software\Classes\AppUserModelId\{AppUserModelId}");
            key.SetValue("DisplayName", "DiskGuard AI");
            key.SetValue("IconUri", iconPath);
            // Binding the process comes after the file and registry steps. An exception in either
            // of those leaves the process unbound and the flag false.
            SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
            _registered = true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            _logger.LogWarning(ex, "Could not register notification identity");
        }
    }

    public void Show(string title, string body, bool force = false)
    {
        // Passing force shows the message even when notifications are disabled in settings.
        if (!force && !_settings.Current.NotificationsEnabled)
            return;
        try
        {
            Register();
            var xml = new Windows.Data.Xml.Dom.XmlDocument();
            // SecurityElement.Escape turns characters such as < and & into entities. A title like
            // "C: < 5% free" therefore keeps the XML well formed instead of making LoadXml throw.
            xml.LoadXml($"""
                <toast>
                  <visual>
                    <binding template="ToastGeneric">
                      <text>{SecurityElement.Escape(title)}</text>
                      <text>{SecurityElement.Escape(body)}</text>
                    </binding>
                  </visual>
                </toast>
                """);
            Windows.UI.Notifications.ToastNotificationManager.CreateToastNotifier(AppUserModelId)
                .Show(new Windows.UI.Notifications.ToastNotification(xml));
            _logger.LogInformation("Notification shown: {Title}", title);
        }
        catch (Exception ex)
        {
            // Any exception, including from Register's unfiltered paths or the Windows toast APIs,
            // routes here. Fallback is null-checked because no handler may be attached.
            _logger.LogWarning(ex, "Toast failed, using tray balloon");
            Fallback?.Invoke(title, body);
        }
    }
}
