/*
 * The App's one HTTP client, shared by the update check, the webhook and the AI explanation, and
 * the rule for which addresses from the settings are usable at all.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;

namespace DiskGuard.App;

/// <summary>Shared HTTP client and URL validation for the addresses the user configures.</summary>
public static class Http
{
    /// <summary>
    /// One client for the whole process; callers set their own timeouts through cancellation.
    /// </summary>
    public static HttpClient Client { get; } = CreateClient();

    /// <summary>True for an absolute http or https address; <paramref name="url"/> is then that address.</summary>
    public static bool IsValidUrl(string? text, [NotNullWhen(true)] out Uri? url)
    {
        if (Uri.TryCreate(text?.Trim(), UriKind.Absolute, out var parsed)
            && (parsed.Scheme == Uri.UriSchemeHttp || parsed.Scheme == Uri.UriSchemeHttps))
        {
            url = parsed;
            return true;
        }

        url = null;
        return false;
    }

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("DiskGuardAI/" + AppInfo.Version);
        return client;
    }
}
