/*
 * Turns numbers from the drive analysis into display strings. Unit labels and fallback texts come
 * from the ITextSource, and the unit for large data amounts comes from Units. ReportBuilder uses
 * one instance for a whole report. The Technical flag changes only how decoded values without a
 * dedicated layout are shown. Several methods return null for missing input, so the writers can
 * print their dash.
 */
using DiskGuard.Core.Models;
using DiskGuard.Core.Decoding;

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
            human = Text.Format("Format_Bytes", bytes);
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
    public string? DataAmount(UInt128? bytes)
        => bytes is not { } b ? null
            : $"{Units.LargeValue((double)b / UnitConvention.Gb).Number} {Text[$"Unit_{Units.LargeValue((double)b / UnitConvention.Gb).Unit}"]}";

    /// <summary>Mittelwert GB → TB mit zwei Kommastellen.</summary>
    public string ProductionMeanTb(double gb) => $"{gb / 1000d:N2} TB";

    /// <summary>Temperatur in ganzen Grad, in der gewählten Einheit.</summary>
    public string Temperature(int? celsius)
        => celsius is not { } c ? Text["Format_Unknown"]
            : Units.Fahrenheit ? $"{Math.Round(c * 9 / 5d + 32)} °F" : $"{c} °C";

    /// <summary>Dekodierter Rohwert als kompakter Anzeigetext.</summary>
    public string? Decoded(DecodedValue? d)
    {
        // Without a decoded value there is nothing to show.
        if (d is not { } x)
            return null;
        // Each kind has its own layout; temperatures follow the chosen unit and byte counts take
        // the largest decimal tier. Flags and vendor-specific values have no readable layout: with
        // Technical set they show the raw number in hex, otherwise nothing, since the raw column
        // already holds it. Interpolated numbers follow the current culture.
        return x.Kind switch
        {
            DecodedKind.Temperature => Temperature(x.TemperatureCelsius),
            DecodedKind.Percent => $"{x.Number} %",
            DecodedKind.Hours => $"{x.Number:N0} {Text["Unit_Hours"]}",
            DecodedKind.Minutes => $"{x.Number:N0} {Text["Unit_Minutes"]}",
            DecodedKind.Count => $"{x.Number:N0}",
            DecodedKind.Bytes => BytesText((double)x.Bytes),
            DecodedKind.Composite => $"{x.ErrorCount:N0} / {x.OperationCount:N0}",
            DecodedKind.Packed16 => x.Fields is { } f ? string.Join(" / ", f) : null,
            _ when Technical => $"0x{x.Number:X}",
            _ => null,
        };
    }

    /// <summary>
    /// Chooses the largest decimal tier the value reaches and shows two decimals; anything below a
    /// gigabyte is shown in MB.
    /// </summary>
    private string BytesText(double b)
        => b >= UnitConvention.Tb ? $"{b / UnitConvention.Tb:N2} TB"
            : b >= UnitConvention.Gb ? $"{b / UnitConvention.Gb:N2} GB"
            : $"{b / UnitConvention.Mb:N2} MB";

    /// <summary>Hex-Rohwert für die technische Sicht.</summary>
    public static string Hex(UInt128 raw, int width) => width <= 4 ? $"0x{raw:X}" : $"0x{raw:X12}";
}
