/*
 * Supplies every localized string the formatter and writers use: an indexer for plain keys, Format
 * for keys with placeholders, and Culture, which callers also pass to number and date formatting.
 */
using System.Globalization;

namespace DiskGuard.Reporting;

/// <summary>
/// Woher Schlüsseltexte kommen und wie sie sich formatieren. Die Schnittstelle liegt
/// hier, damit Formatter und Berichte nichts vom Textkatalog des Hauptprojekts wissen müssen.
/// </summary>
public interface ITextSource
{
    CultureInfo Culture { get; }

    /// <summary>Der Text eines Schlüssels in der gewählten Sprache.</summary>
    string this[string key] { get; }

    /// <summary>
    /// Text mit Platzhaltern, die über die <see cref="Culture"/> formatiert werden,
    /// z. B. <c>t.Format("Format_Bytes", bytes)</c>.
    /// </summary>
    string Format(string key, params object?[] args);
}
