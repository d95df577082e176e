/*
 * An ITextSource over a .resx string catalog. Texts are looked up in the given culture, with the
 * resource manager's own fallback to the neutral (English) texts; a key missing everywhere shows
 * as the key itself, so a gap is visible instead of fatal.
 */
using System.Globalization;
using System.Resources;

namespace DiskGuard.Reporting;

/// <summary>Texts from a resource catalog in one culture.</summary>
public sealed class ResourceTextSource : ITextSource
{
    private readonly ResourceManager _resources;

    public ResourceTextSource(ResourceManager resources, CultureInfo culture)
    {
        _resources = resources;
        Culture = culture;
    }

    public CultureInfo Culture { get; }

    public string this[string key] => _resources.GetString(key, Culture) ?? key;

    public string Format(string key, params object?[] args) => string.Format(Culture, this[key], args);
}
