/*
 * Turns numbers from the drive analysis into display strings. Unit labels and fallback texts come
 * from the ITextSource, and the unit for large data amounts comes from Units. ReportBuilder uses
 * one instance for a whole report. The Technical flag changes only how decoded values without a
 * dedicated layout are shown. Several methods return null for missing input, so the writers can
 * print their dash.
 */
using DiskGuard.Core.Models;
using DiskGuard.Core.Smart.Decoding;

namespace DiskGuard.Reporting;

/// <summary>
/// Alle Einheitenformate: Kapazität, Datenmengen, Temperatur, dekodierte Rohwerte
/// und Hex-Rohwerte. Texte kommen über <see cref="ITextSource"/>.
/// </summary>
public sealed partial class Formatter
{
    public Formatter(ITextSource text, Units units, bool technical = false)
    {
        Text = text;
        Units = units;
        Technical = technical;
    }

    /// <summary>Technische Sicht: erweiterte Anzeige dekodierter Werte.</summary>
    public bool Technical { get; }

    public ITextSource Text { get; }
    public Units Units { get; }

    /// <summary>Kapazität mit allen drei Sichten: 4 TB · 3,73 TiB · 4.000.787.030.016 Bytes.</summary>
    public string Capacity(long bytes)
    {
        // Zero or negative sizes count as unknown.
        if (bytes <= 0)
            return Text["Format_UnknownCapacity"];
        string human, iec, exact;
        // The decimal threshold picks the tier for both views, so a disk of 1,000,204,886,016
        // bytes reads as TB and then as 0.91 TiB, below one binary unit.
        if (bytes >= (long)UnitConvention.Tb)
        {
            human = $"{bytes / UnitConvention.Tb:N0} TB";
            iec = $"{bytes / UnitConvention.Tib:N2} TiB";
        }
        else if (bytes >= (long)UnitConvention.Gb)
        {
            human = $"{bytes / UnitConvention.Gb:N0} GB";
            iec = $"{bytes / UnitConvention.Gib:N2} GiB";
        }
        else if (bytes >= (long)UnitConvention.Mb)
        {
            human = $"{bytes / UnitConvention.Mb:N0} MB";
            iec = $"{bytes / UnitConvention.Mib:N2} MiB";
        }
        else
        {
            // Below one megabyte, all three parts are the same byte text.
            human = $"{Text.Format("Format_Bytes", bytes)}";
            iec = Text.Format("Format_Bytes", bytes);
        }
        // The exact byte count is always the third part, formatted by the text source in its
        // culture.
        exact = Text.Format("Format_Bytes", bytes);
        return $"{human} · {iec} · {exact}";
    }

    /// <summary>Kapazität kompakt für Tabellen (ohne exakte Bytes-Zeile).</summary>
    public string CapacityCompact(long bytes)
        => bytes <= 0 ? Text["Format_UnknownCapacity"]
            : bytes >= (long)UnitConvention.Tb ? $"{bytes / UnitConvention.Tb:N0} TB"
            : $"{bytes / UnitConvention.Gb:N0} GB";

    /// <summary>Datenmenge im gewählten Einheitensystem: 6.778,49 GB.</summary>
    public string? DataAmount(ulong? bytes)
        => bytes is not { } b ? null
            : $"{Units.LargeValue((double)b / UnitConvention.Gb).Number} {Text[$"Unit_{Units.LargeValue((double)b / UnitConvention.Gb).Unit}"]}";

    /// <summary>Mittelwert GB → TB mit zwei Kommastellen.</summary>
    public string ProductionMeanTb(double gb) => $"{gb / 1000d:N2} TB";

    /// <summary>Temperatur in ganzen Grad.</summary>
    public string Temperature(int? celsius)
        => celsius is not { } c ? Text["Format_Unknown"] : $"{c} °C";

    /// <summary>Dekodierter Rohwert als kompakter Anzeigetext.</summary>
    public string? Decoded(DecodedValue? d)
    {
        // Without a decoded value there is nothing to show.
        if (d is not { } x)
            return null;
        // Each listed kind has its own layout, and the Plain kinds show the decoder's text, or
        // null when it is empty. Kinds not listed fall to the last two arms: with Technical set
        // they show the technical text (null if empty), otherwise the plain text. Interpolated
        // numbers follow the current culture, e.g. Voltage 12050 → "12.050 V" under invariant
        // formatting.
        return x.Kind switch
        {
            DecodedValueKind.Temperature => Temperature((int?)x.Number),
            DecodedValueKind.Percent => x.Number is { } pc ? $"{pc} %" : null,
            DecodedValueKind.Hours => $"{x.Number:N0} {Text["Unit_Hours"]}",
            DecodedValueKind.Count or DecodedValueKind.Raw => x.Number is { } rw ? $"{rw:N0}" : null,
            DecodedValueKind.Cycles => x.Number is { } cy ? $"{cy:N0} {Text["Unit_Cycles"]}" : null,

            DecodedValueKind.Voltage => x.Number is { } v ? $"{v / 1000d:N3} V" : null,
            DecodedValueKind.Power => x.Number is { } p ? $"{p} W" : null,
            DecodedValueKind.PowerCycles => Pair(x.Number, x.Note, "{0:N0} ↂ, {1}"),
            DecodedValueKind.Duration => x.Number is { } dur ? $"{dur.Hours:N0} h {dur.Minutes:00} min" : null,
            DecodedValueKind.ShortDrive => x.Text,
            DecodedValueKind.ErrorCounter => Pair(x.Number, x.Note, "{0:N0} × {1}"),
            DecodedValueKind.Bytes => x.Number is { } bt ? BytesText(bt) : null,
            DecodedValueKind.GigaBytes => x.Number is { } g ? $"{g:N0} GB" : null,
            DecodedValueKind.Encoded => x.Text,
            DecodedValueKind.RelativeTime => x.Text,
            DecodedValueKind.PerHourCount => x.Number is { } ph ? $"{ph:N0} / h" : null,
            DecodedValueKind.Text => x.Text,
            DecodedValueKind.Id => x.Text is { Length: > 0 } idx ? $"{Text["Format_Id"]} 0x{idx}" : null,

            DecodedValueKind.PowerWatts => Plain(x),
            DecodedValueKind.KiloRpm => Plain(x),
            DecodedValueKind.BytePercent => Plain(x),
            DecodedValueKind.MillisecondThousands => Plain(x),
            DecodedValueKind.BytesPerSector => Plain(x),
            DecodedValueKind.Milliseconds => Plain(x),
            DecodedValueKind.Microseconds => Plain(x),
            DecodedValueKind.Milliamperes => Plain(x),
            DecodedValueKind.SignedCentidegrees => Plain(x),
            DecodedValueKind.MilliampereSeconds => Plain(x),

            _ when Technical => string.IsNullOrEmpty(x.Technical) ? null : x.Technical,
            _ => x.Text,
        };

        // With a note, both placeholders are filled. Without one, only the text before the first
        // comma is used, so "{0:N0} ↂ, {1}" with 5 and no note gives "5 ↂ". A null provider
        // formats with the current culture.
        static string? Pair(ulong? number, string? note, string format)
            => number is not { } n ? null
                : string.IsNullOrEmpty(note) ? string.Format(null, format.Split(',')[0], n) : string.Format(null, format, n, note);
    }

    /// <summary>
    /// Empty text counts as missing.
    /// </summary>
    private string? Plain(DecodedValue x) => string.IsNullOrEmpty(x.Text) ? null : x.Text;

    /// <summary>
    /// Chooses the largest decimal tier the value reaches and shows two decimals; anything below a
    /// gigabyte is shown in MB.
    /// </summary>
    private string BytesText(ulong b)
        => b >= UnitConvention.Tb ? $"{b / UnitConvention.Tb:N2} TB"
            : b >= UnitConvention.Gb ? $"{b / UnitConvention.Gb:N2} GB"
            : $"{b / UnitConvention.Mb:N2} MB";

    /// <summary>Hex-Rohwert für die technische Sicht.</summary>
    public static string Hex(ulong raw, int width) => width <= 4 ? $"0x{raw:X}" : $"0x{raw:X12}";
}
