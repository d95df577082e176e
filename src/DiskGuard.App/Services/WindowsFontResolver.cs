using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Fonts;

namespace DiskGuard.App.Services;

/// <summary>
/// Lets PDFsharp find the matching Windows fonts in all weights and styles,
/// falling back to Segoe UI and Arial.
/// </summary>
internal sealed class WindowsFontResolver : IFontResolver
{
    private static readonly string FontDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

    // family → (regular, bold, italic, bold italic) file names
    private static readonly Dictionary<string, (string R, string B, string I, string Bi)> Families =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Segoe UI"] = ("segoeui.ttf", "segoeuib.ttf", "segoeuii.ttf", "segoeuiz.ttf"),
            ["Arial"] = ("arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf"),
        };

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        foreach (string family in new[] { familyName, "Segoe UI", "Arial" })
        {
            if (!Families.TryGetValue(family, out (string R, string B, string I, string Bi) files))
            {
                continue;
            }

            string file = bold
                ? (italic ? files.Bi : files.B)
                : (italic ? files.I : files.R);

            if (File.Exists(Path.Combine(FontDir, file)))
            {
                return new FontResolverInfo(file);
            }
        }

        return null;
    }

    public byte[]? GetFont(string faceName)
    {
        string path = Path.Combine(FontDir, faceName);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }
}
