using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using DiskGuard.Core.Decoding;
using DiskGuard.Core.Models;

namespace DiskGuard.Core.Database;

/// <summary>
/// One attribute identifier in the catalog.
/// </summary>
public sealed record AttributeDefinition(
    byte Id,
    string Key,
    RawFormat Format,
    AttributeRole Role);

/// <summary>
/// A vendor profile with its attribute overrides.
/// </summary>
public sealed record VendorProfile(
    string Id,
    string Vendor,
    MediaKind? Media,
    IReadOnlyDictionary<byte, AttributeDefinition> Overrides);

/// <summary>
/// The annotations attached to one attribute.
/// </summary>
public sealed record AttributeText(
    string Name,
    string What,
    string Critical,
    string Action);

/// <summary>
/// The S.M.A.R.T. attribute catalog: generic definitions by id, vendor profiles that override them
/// for matching models, and the texts for every key in English and German. All of it is read from
/// the embedded attributes.json and attribute-texts.json.
/// </summary>
public sealed class AttributeDatabase
{
    /// <summary>The key of the definition an unknown id resolves to.</summary>
    public const string UnknownKey = "unknown_attribute";

    private static readonly Lazy<AttributeDatabase> DefaultInstance = new(CreateDefault);

    private readonly Dictionary<byte, AttributeDefinition> _generic = [];
    private readonly List<(Regex Match, VendorProfile Profile)> _profiles = [];
    private readonly Dictionary<string, Dictionary<string, AttributeText>> _texts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The shared catalog with the embedded data loaded.</summary>
    public static AttributeDatabase Default => DefaultInstance.Value;

    /// <summary>
    /// The first vendor profile whose model pattern matches and whose media kind, when it names
    /// one, equals the drive's; null when none does.
    /// </summary>
    public VendorProfile? FindProfile(string? model, MediaKind media)
    {
        if (string.IsNullOrWhiteSpace(model))
        {
            return null;
        }

        string trimmed = model.Trim();
        return _profiles.FirstOrDefault(p =>
            (p.Profile.Media is null || p.Profile.Media == media) && p.Match.IsMatch(trimmed)).Profile;
    }

    /// <summary>
    /// The profile's override for the id, else the generic definition, else a vendor-specific
    /// definition shown as raw hex. Never null.
    /// </summary>
    public AttributeDefinition Resolve(byte id, VendorProfile? profile)
    {
        if (profile is not null && profile.Overrides.TryGetValue(id, out var own))
        {
            return own;
        }

        return _generic.TryGetValue(id, out var def) ? def : new AttributeDefinition(id, UnknownKey, RawFormat.Raw, AttributeRole.None);
    }

    /// <summary>
    /// The texts of a key in the culture's language, falling back to English, and to the
    /// unknown-attribute texts for a key the catalog does not hold.
    /// </summary>
    public AttributeText GetText(string key, CultureInfo culture)
    {
        if (!_texts.TryGetValue(culture.TwoLetterISOLanguageName, out var texts))
        {
            texts = _texts["en"];
        }

        return texts.TryGetValue(key, out var text) ? text
            : _texts["en"].TryGetValue(key, out text) ? text
            : texts[UnknownKey];
    }

    private static AttributeDatabase CreateDefault()
    {
        var db = new AttributeDatabase();
        using (var doc = Open("attributes.json"))
        {
            foreach (var a in doc.RootElement.GetProperty("attributes").EnumerateArray())
            {
                var def = ReadDefinition(a);
                db._generic[def.Id] = def;
            }

            foreach (var p in doc.RootElement.GetProperty("profiles").EnumerateArray())
            {
                var overrides = p.GetProperty("overrides").EnumerateArray().Select(ReadDefinition).ToDictionary(d => d.Id);
                MediaKind? media = p.TryGetProperty("media", out var m) ? Enum.Parse<MediaKind>(m.GetString()!) : null;
                var profile = new VendorProfile(p.GetProperty("id").GetString()!, p.GetProperty("vendor").GetString()!, media, overrides);
                var regex = new Regex(p.GetProperty("match").GetString()!,
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                db._profiles.Add((regex, profile));
            }
        }

        using (var doc = Open("attribute-texts.json"))
        {
            foreach (var language in doc.RootElement.EnumerateObject())
            {
                db._texts[language.Name] = language.Value.EnumerateObject().ToDictionary(
                    t => t.Name,
                    t => new AttributeText(
                        t.Value.GetProperty("name").GetString()!,
                        t.Value.GetProperty("what").GetString()!,
                        t.Value.GetProperty("critical").GetString()!,
                        t.Value.GetProperty("action").GetString()!));
            }
        }

        return db;
    }

    private static AttributeDefinition ReadDefinition(JsonElement e) => new(
        e.GetProperty("id").GetByte(),
        e.GetProperty("key").GetString()!,
        Enum.Parse<RawFormat>(e.GetProperty("format").GetString()!),
        e.TryGetProperty("role", out var role) ? Enum.Parse<AttributeRole>(role.GetString()!) : AttributeRole.None);

    private static JsonDocument Open(string name)
    {
        using Stream stream = typeof(AttributeDatabase).Assembly
            .GetManifestResourceStream("DiskGuard.Core.Database." + name)
            ?? throw new InvalidOperationException($"Embedded {name} not found.");
        return JsonDocument.Parse(stream);
    }
}
