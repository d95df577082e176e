/*
 * The App's formatting: Reporting's Formatter over the units the settings choose and the App's
 * text source. Current is built anew from the settings on every call, so a unit change shows on
 * the next refresh without any bookkeeping. The members below are the ones pages need beyond the
 * report: compact amounts, counts, hours, offsets, percentages and the raw-value column in the
 * chosen format. A missing value prints as a dash.
 */
using System.Globalization;
using DiskGuard.App.Localization;
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Decoding;
using DiskGuard.Core.Models;
using DiskGuard.Data;
using DiskGuard.Reporting;

namespace DiskGuard.App.Services;

/// <summary>Display texts for values, in the units and language the user chose.</summary>
public sealed class ValueFormatter(SettingsStore settings)
{
    private const string Missing = "—";

    /// <summary>The report formatter for the current settings and language.</summary>
    public Formatter Current
    {
        get
        {
            var s = settings.Current;
            return new Formatter(LocalizationManager.Instance, new Units(
                s.TemperatureUnit == TemperatureUnit.Fahrenheit,
                s.CapacityUnit == CapacityUnit.Binary,
                s.MaskSerialNumbers));
        }
    }

    private static CultureInfo Culture => LocalizationManager.Instance.Culture;

    private bool Binary => settings.Current.CapacityUnit == CapacityUnit.Binary;

    public string Temperature(int? celsius) => Current.Temperature(celsius);

    public string Capacity(long bytes) => Current.Capacity(bytes);

    public string Bus(BusKind bus) => Current.Bus(bus);

    public string DataAmount(UInt128? bytes) => Current.DataAmount(bytes) ?? Missing;

    public string? Decoded(DecodedValue? value) => Current.Decoded(value);

    /// <summary>Amount in the largest whole unit, at most one decimal: "4 GiB", "1.5 TB".</summary>
    public string DataAmountShort(double bytes)
    {
        double step = Binary ? 1024 : 1000;
        string[] units = Binary ? ["B", "KiB", "MiB", "GiB", "TiB", "PiB"] : ["B", "KB", "MB", "GB", "TB", "PB"];
        var i = 0;
        for (; i < units.Length - 1 && Math.Abs(bytes) >= step; i++)
        {
            bytes /= step;
        }

        return string.Format(Culture, "{0:0.#} {1}", bytes, units[i]);
    }

    /// <summary>A partition offset in the largest unit that divides it exactly, so alignment shows.</summary>
    public string Offset(long bytes) =>
        bytes > 0 && bytes % (1024 * 1024) == 0 ? string.Format(Culture, "{0:N0} MiB", bytes / (1024 * 1024))
        : bytes > 0 && bytes % 1024 == 0 ? string.Format(Culture, "{0:N0} KiB", bytes / 1024)
        : LocalizationManager.Instance.Format("Format_Bytes", bytes);

    public string Percent(int? percent) => percent is { } p ? string.Format(Culture, "{0} %", p) : Missing;

    public string Hours(ulong? hours) =>
        hours is { } h ? string.Format(Culture, "{0:N0} {1}", h, LocalizationManager.Instance["Unit_Hours"]) : Missing;

    public string Number(ulong? value) => value is { } n ? n.ToString("N0", Culture) : Missing;

    /// <summary>The serial as stored, or only its first and last two characters when masking.</summary>
    public string MaskSerial(string serial, bool mask) =>
        string.IsNullOrWhiteSpace(serial) ? Missing
        : !mask ? serial
        : serial.Length <= 4 ? new string('•', serial.Length)
        : serial[..2] + new string('•', serial.Length - 4) + serial[^2..];

    /// <summary>The raw column: hex at the attribute's width, the plain number, or the decoded reading.</summary>
    public string RawValue(SmartRow row, RawValueFormat format) => format switch
    {
        RawValueFormat.Hex => Formatter.Hex(row.Raw, row.RawByteWidth),
        RawValueFormat.Decimal => row.Raw.ToString("N0", Culture),
        _ => Decoded(row.Decoded) ?? Formatter.Hex(row.Raw, row.RawByteWidth),
    };

    /// <summary>Current and maximum link, e.g. "PCIe 3.0 x4 | PCIe 4.0 x4"; a dash when unknown.</summary>
    public static string LinkLabel(InterfaceLink? link) => link?.ToString() ?? Missing;
}
