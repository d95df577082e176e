/*
 * Passes alerts on to a webhook: a JSON POST to the address in the settings, for chat tools and
 * home automation. OnAlertAsync sends only when webhooks are switched on; SendAsync is also the
 * settings page's test. Every outcome comes back as a flag and an error text, never as an
 * exception, so an unreachable endpoint cannot disturb the alert path.
 */
using System.Net.Http;
using System.Net.Http.Json;
using DiskGuard.App.Localization;
using DiskGuard.Core.Health;
using DiskGuard.Data;
using Microsoft.Extensions.Logging;

namespace DiskGuard.App.Services;

/// <summary>Sends alerts as JSON to the configured webhook URL.</summary>
public sealed class WebhookService(SettingsStore settings, ILogger<WebhookService> logger)
{
    /// <summary>Forwards one alert when webhooks are enabled; failures are logged.</summary>
    public async Task OnAlertAsync(DriveAlert alert, string title, string body)
    {
        if (!settings.Current.WebhookEnabled)
        {
            return;
        }

        var (ok, error) = await SendAsync(alert.Kind.ToString(), title, body).ConfigureAwait(false);
        if (!ok)
        {
            logger.LogWarning("Webhook for {Kind} failed: {Error}", alert.Kind, error);
        }
    }

    /// <summary>Posts one message; returns whether the endpoint accepted it, and why not.</summary>
    public async Task<(bool Ok, string Error)> SendAsync(string kind, string title, string body)
    {
        if (!Http.IsValidUrl(settings.Current.WebhookUrl, out var url))
        {
            return (false, LocalizationManager.Instance["Webhook_InvalidUrl"]);
        }

        var payload = new
        {
            @event = kind,
            title,
            body,
            machine = Environment.MachineName,
            version = AppInfo.Version,
            time = DateTimeOffset.Now,
        };
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var response = await Http.Client.PostAsJsonAsync(url, payload, timeout.Token).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? (true, "")
                : (false, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (false, ex.Message);
        }
    }
}
