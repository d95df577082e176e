/*
 * Maps a single attribute's Severity and a drive's overall HealthStatus onto one shared set of
 * colour keys and icon-font glyphs, so a row and a drive with the same verdict look alike. The row
 * view model uses the Severity overloads.
 */
using DiskGuard.Core.Assessment;

namespace DiskGuard.App.ViewModels;

/// <summary>
/// The looks a status may take: a key for its colour and an icon-font glyph.
/// </summary>
public static class StatusVisuals
{
    /// <summary>
    /// The glyphs are shared by both mappings. HealthStatus has no Info case, so GlyphInfo is
    /// reached only through Severity.
    /// </summary>
    public const string GlyphGood     = "\uE930";
    public const string GlyphInfo     = "\uE946";
    public const string GlyphWatch    = "\uE890";
    public const string GlyphCaution  = "\uE7BA";
    public const string GlyphCritical = "\uE783";
    public const string GlyphUnknown  = "\uE9CE";

    /// <summary>
    /// The key is the member's own name. Any value not listed, including numbers outside the named
    /// members, falls back to "Unknown", and the glyph mapping below does the same.
    /// </summary>
    public static string Key(Severity s) => s switch
    {
        Severity.Ok       => "Good",
        Severity.Info     => "Info",
        Severity.Watch    => "Watch",
        Severity.Caution  => "Caution",
        Severity.Critical => "Critical",
        _                 => "Unknown",
    };

    public static string Glyph(Severity s) => s switch
    {
        Severity.Ok       => GlyphGood,
        Severity.Info     => GlyphInfo,
        Severity.Watch    => GlyphWatch,
        Severity.Caution  => GlyphCaution,
        Severity.Critical => GlyphCritical,
        _                 => GlyphUnknown,
    };

    /// <summary>The key for a drive's overall health status.</summary>
    public static string Key(HealthStatus s) => s switch
    {
        HealthStatus.Good     => "Good",
        HealthStatus.Watch    => "Watch",
        HealthStatus.Caution  => "Caution",
        HealthStatus.Critical => "Critical",
        _                     => "Unknown",
    };

    /// <inheritdoc cref="Glyph(Severity)"/>
    public static string Glyph(HealthStatus s) => s switch
    {
        HealthStatus.Good     => GlyphGood,
        HealthStatus.Watch    => GlyphWatch,
        HealthStatus.Caution  => GlyphCaution,
        HealthStatus.Critical => GlyphCritical,
        _                     => GlyphUnknown,
    };
}
