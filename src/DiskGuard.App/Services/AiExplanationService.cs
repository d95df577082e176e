/*
 * Optional plain-language explanation of one drive's health by a language model. BuildPayloadData
 * collects exactly what is sent, with no serial number, so the details page can show it before the
 * user asks. ExplainAsync posts it as a chat-completions request to the endpoint, model and API
 * key in the settings and returns the model's answer or an error text. The key is stored encrypted
 * for the current Windows user (Protect) and decrypted only for the request.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DiskGuard.App.Localization;
using DiskGuard.App.ViewModels;
using DiskGuard.Data;
using Microsoft.Extensions.Logging;

namespace DiskGuard.App.Services;

/// <summary>Explains a drive's S.M.A.R.T. state through an OpenAI-compatible chat endpoint.</summary>
public sealed class AiExplanationService(SettingsStore settings, ILogger<AiExplanationService> logger)
{
    /// <summary>Ties the protected key to this program, beside the Windows user.</summary>
    private static readonly byte[] Entropy = "DiskGuardAI.AiApiKey"u8.ToArray();

    /// <summary>Encrypts an API key for the current Windows user; empty stays empty.</summary>
    public static string Protect(string key) => key.Length == 0
        ? ""
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), Entropy, DataProtectionScope.CurrentUser));

    private static string Unprotect(string stored) => stored.Length == 0
        ? ""
        : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser));

    /// <summary>The drive facts that are sent: identity without serial, health, metrics and every attribute row.</summary>
    public static JsonObject BuildPayloadData(DriveViewModel d)
    {
        var m = d.Analysis.Metrics;
        return new JsonObject
        {
            ["model"] = d.Model,
            ["firmware"] = d.Drive.DisplayFirmware,
            ["capacity"] = d.CapacityText,
            ["interface"] = d.BusText,
            ["media"] = d.Drive.Media.ToString(),
            ["status"] = d.Health.Status.ToString(),
            ["score"] = d.Score,
            ["temperatureCelsius"] = m.TemperatureCelsius,
            ["powerOnHours"] = m.PowerOnHours,
            ["powerCycles"] = m.PowerCycles,
            ["lifeRemainingPercent"] = m.LifeRemainingPercent,
            ["hostWritten"] = m.HostBytesWritten is { } w ? w.ToString() : null,
            ["factors"] = new JsonArray(d.Factors.Select(f => (JsonNode?)JsonValue.Create($"{f.PenaltyText} {f.Text}")).ToArray()),
            ["attributes"] = new JsonArray(d.Rows.Select(r => (JsonNode?)new JsonObject
            {
                ["id"] = r.Id,
                ["name"] = r.Name,
                ["current"] = r.Row.Current,
                ["worst"] = r.Row.Worst,
                ["threshold"] = r.Row.Threshold,
                ["raw"] = r.Row.Raw.ToString(),
                ["value"] = r.DecodedText,
                ["severity"] = r.Row.Severity.ToString(),
            }).ToArray()),
        };
    }

    /// <summary>Asks the configured model; returns its answer, or null and an error text.</summary>
    public async Task<(string? Answer, string? Error)> ExplainAsync(DriveViewModel drive, CancellationToken ct)
    {
        var s = settings.Current;
        var l = LocalizationManager.Instance;
        if (!s.AiEnabled || !Http.IsValidUrl(s.AiEndpoint, out var url))
        {
            return (null, l["Ai_NotConfigured"]);
        }

        var request = new JsonObject
        {
            ["model"] = s.AiModel,
            ["messages"] = new JsonArray(
                new JsonObject { ["role"] = "system", ["content"] = l["Ai_Prompt"] },
                new JsonObject { ["role"] = "user", ["content"] = BuildPayloadData(drive).ToJsonString() }),
        };
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(request) };
            var key = Unprotect(s.AiApiKeyProtected);
            if (key.Length > 0)
            {
                message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(90));
            using var response = await Http.Client.SendAsync(message, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return (null, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
            }

            var reply = await response.Content.ReadFromJsonAsync<JsonObject>(timeout.Token).ConfigureAwait(false);
            var answer = reply?["choices"]?[0]?["message"]?["content"]?.GetValue<string>();
            return string.IsNullOrWhiteSpace(answer) ? (null, l["Ai_EmptyAnswer"]) : (answer.Trim(), null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
                                         or InvalidOperationException or CryptographicException or FormatException)
        {
            logger.LogWarning(ex, "AI explanation failed");
            return (null, ex.Message);
        }
    }
}
