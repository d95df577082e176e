/*
 * Matches drive model strings to warranty TBW ratings. The shared instance is built lazily from
 * the embedded JSON table through Load. Load compiles each entry's pattern into a case-insensitive
 * regex with a timeout and puts the whole batch ahead of any earlier entries. Find then scans that
 * list in order and returns the first entry whose regex matches the trimmed model, so tables
 * loaded later take precedence over earlier ones.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DiskGuard.Core.Health;

/// <summary>
/// The drive endurance database: warranty TBW ratings matched against the model string.
/// </summary>
/// <remarks>
/// <para>
/// Patterns are case-insensitive regular expressions on the model's trimmed string. Entries are
/// tried in order and the FIRST match wins, so a specific generation is stated before any shorter
/// pattern that would also match it. Every pattern carries a 100 ms match timeout so a hostile
/// overlay file cannot stall the scan.
/// </para>
/// <para><see cref="Load"/> is additive: loaded entries are placed before the existing ones.</para>
/// </remarks>
public sealed class TbwDatabase
{
    // Each regex is bounded by a 100 ms match timeout so a pathological pattern supplied by a local
    // overlay file cannot stall a scan; the patterns are also case-insensitive and invariant-culture.
    private readonly List<(Regex Match, TbwEntry Entry)> _entries = [];

    /// <summary>
    /// Lazy&lt;T&gt; runs CreateDefault once, on first access to Default, and its default mode is
    /// thread-safe; if the factory throws, the same exception is rethrown on every later access.
    /// </summary>
    private static readonly Lazy<TbwDatabase> DefaultInstance = new(CreateDefault);

    /// <summary>The shared database with the embedded ratings loaded.</summary>
    public static TbwDatabase Default => DefaultInstance.Value;

    /// <summary>The number of loaded entries.</summary>
    public int Count => _entries.Count;

    /// <summary>
    /// Loads a ratings file — the embedded kind: <c>{ "entries": [ { "match": "regex",
    /// "family": "name", "tbw": 600 }, ... ] }</c> — and inserts its entries before the existing
    /// ones, so an authoritative later table states a specific generation first.
    /// </summary>
    public void Load(Stream json)
    {
        // Comments and trailing commas are accepted. Malformed JSON throws here, before any entry
        // is touched.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });

        // Entries are gathered in a separate list, so a failure partway through (a missing
        // property, a wrong type or an invalid pattern) leaves _entries unchanged.
        var loaded = new List<(Regex, TbwEntry)>();
        foreach (JsonElement element in doc.RootElement.GetProperty("entries").EnumerateArray())
        {
            // GetProperty throws when "match" is absent. The InvalidDataException covers a "match"
            // whose value is JSON null.
            string pattern = element.GetProperty("match").GetString()
                ?? throw new InvalidDataException("TBW entry without 'match'.");
            // "tbw" must be a JSON number that fits in an int, otherwise this throws.
            int tbw = element.GetProperty("tbw").GetInt32();
            // "family" is optional; when it is missing or null it becomes an empty string.
            string family = element.TryGetProperty("family", out var f) ? f.GetString() ?? "" : "";
            // An invalid pattern throws ArgumentException at construction, which aborts the whole
            // load.
            var regex = new Regex(
                pattern,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100));
            loaded.Add((regex, new TbwEntry(family, tbw)));
        }

        // This keeps the file's own order and places the whole batch in front. For example,
        // existing [A, B] plus loaded [C, D] gives [C, D, A, B].
        _entries.InsertRange(0, loaded);
    }

    /// <summary>
    /// Finds the entry matching a SMART model string, or <c>null</c> when none does. Entries are
    /// tried in order and the first match wins — list an exact model before any family pattern that
    /// would also match it.
    /// </summary>
    public TbwEntry? Find(string model)
    {
        // A null, empty or whitespace model returns null without running any regex.
        if (string.IsNullOrWhiteSpace(model))
            return null;

        string trimmed = model.Trim();
        // When nothing matches, FirstOrDefault yields the default tuple, whose Entry is null. A
        // match that exceeds the 100 ms timeout throws RegexMatchTimeoutException out of Find.
        return _entries.FirstOrDefault(e => e.Match.IsMatch(trimmed)).Entry;
    }

    private static TbwDatabase CreateDefault()
    {
        // The resource name must equal the embedded resource's manifest name, otherwise
        // InvalidOperationException is thrown.
        var db = new TbwDatabase();
        using Stream stream = typeof(TbwDatabase).Assembly
            .GetManifestResourceStream("DiskGuard.Core.Database.tbw.json")
            ?? throw new InvalidOperationException("Embedded tbw.json not found.");
        // The database starts empty here, so the embedded table's order is exactly the file's
        // order.
        db.Load(stream);
        return db;
    }

}
