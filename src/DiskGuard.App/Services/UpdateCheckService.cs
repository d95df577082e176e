/*
 * Decides whether a newer release exists by reading a JSON descriptor with "version" and "url"
 * fields from the configured update address and comparing it with the running version. CheckAsync
 * reads the current settings on every call, so changing the opt-in or the address takes effect on
 * the next check. Every outcome other than a strictly newer remote version ends as null, including
 * a disabled check, an unusable address, a timeout or a malformed reply.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using DiskGuard.App.ViewModels;
using DiskGuard.Data;
using Microsoft.Extensions.Logging;

namespace DiskGuard.App.Services;

/// <summary>
/// Opt-in manual update check: fetches only a static version descriptor from
/// the configured update URL. Without opt-in no network request is issued,
/// and a placeholder URL on an ".invalid" host is treated as having no
/// update source.
/// </summary>
public sealed class UpdateCheckService
{
    public sealed record UpdateInfo(string Version, string Url);

    private readonly SettingsStore _settings;
    private readonly ILogger<UpdateCheckService> _logger;

    public UpdateCheckService(SettingsStore settings, ILogger<UpdateCheckService> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <summary>Returns update info, or null when already up to date or any
    /// failure occurs.</summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        var settings = _settings.Current;
        // Both guards run before any request. With the opt-in off, an address that fails
        // validation, or a host such as updates.example.invalid, the method returns without
        // touching the network.
        if (!settings.UpdateCheckEnabled || !Http.IsValidUrl(settings.UpdateUrl, out var url)
            // Placeholder defaults (.invalid) count as "no update source".
            || url.Host.EndsWith(".invalid", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            // Linking to the caller's token keeps caller cancellation working while adding the
            // ten-second cap. Either one surfaces as TaskCanceledException, which the filter below
            // absorbs.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            var json = await Http.Client.GetFromJsonAsync<JsonObject>(url, timeout.Token).ConfigureAwait(false);
            var version = json?["version"]?.GetValue<string>();
            var downloadUrl = json?["url"]?.GetValue<string>();
            // Comparison uses System.Version ordering, so a remote "1.10.0" beats a local "1.9.0".
            // An equal version, either string failing to parse, or a missing url falls through to null.
            if (version is not null && downloadUrl is not null && Version.TryParse(version, out var remote)
                && Version.TryParse(AppInfo.Version, out var local) && remote > local)
            {
                _logger.LogInformation("Update available: {Version}", version);
                return new UpdateInfo(version, downloadUrl);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                         or System.Text.Json.JsonException or InvalidOperationException)
        {
            // A "version" or "url" value that is not a JSON string makes GetValue throw
            // InvalidOperationException, which is logged here like a network failure.
            _logger.LogInformation(ex, "Update check failed");
        }
        return null;
    }
}
