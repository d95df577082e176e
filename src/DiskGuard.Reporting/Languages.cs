/*
 * The languages the string catalog holds, and how a requested language code becomes a culture:
 * a supported code is taken as it is; null, "auto" or any other code falls back to the system's
 * UI language, the one the process started with, when that is supported, else to English.
 */
using System.Globalization;

namespace DiskGuard.Reporting;

/// <summary>Supported user interface languages.</summary>
public static class Languages
{
    /// <summary>The reviewed languages, English first as the fallback.</summary>
    public static readonly IReadOnlyList<string> Supported = ["en", "de"];

    /// <summary>The UI culture the process started with, before a chosen language replaced it.</summary>
    private static readonly CultureInfo SystemUICulture = CultureInfo.CurrentUICulture;

    /// <summary>The culture for a language code; never throws.</summary>
    public static CultureInfo Resolve(string? code)
    {
        string? wanted = Supported.FirstOrDefault(s => string.Equals(s, code, StringComparison.OrdinalIgnoreCase))
            ?? Supported.FirstOrDefault(s => s == SystemUICulture.TwoLetterISOLanguageName);
        return CultureInfo.GetCultureInfo(wanted ?? Supported[0]);
    }
}
