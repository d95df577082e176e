/*
 * The unit choices a Formatter applies: Fahrenheit or Celsius, binary (GiB/TiB) or decimal
 * (GB/TB) data amounts, and whether serial numbers are hidden. UnitConvention holds the byte
 * sizes of the units, taken from Core's ByteSize.
 */
using System.Globalization;
using DiskGuard.Core.Decoding;

namespace DiskGuard.Reporting;

/// <summary>Units and privacy choices for one report or view.</summary>
public sealed record Units(bool Fahrenheit, bool Binary, bool MaskSerials)
{
    /// <summary>
    /// A data amount given in decimal gigabytes, in the chosen unit system: below 1000 GB (or 1024
    /// GiB) in GB (GiB), above in TB (TiB). The number has two decimals in the current culture, and
    /// Unit is the unit's name, e.g. ("6,78", "TB").
    /// </summary>
    public (string Number, string Unit) LargeValue(double gb)
    {
        double bytes = gb * UnitConvention.Gb;
        (double value, string unit) = Binary
            ? bytes >= UnitConvention.Tib ? (bytes / UnitConvention.Tib, "TiB") : (bytes / UnitConvention.Gib, "GiB")
            : bytes >= UnitConvention.Tb ? (bytes / UnitConvention.Tb, "TB") : (gb, "GB");
        return (value.ToString("N2", CultureInfo.CurrentCulture), unit);
    }
}

/// <summary>Bytes per unit: decimal MB/GB/TB and binary MiB/GiB/TiB.</summary>
public static class UnitConvention
{
    public const double Mb = ByteSize.MB;
    public const double Gb = ByteSize.GB;
    public const double Tb = ByteSize.TB;
    public const double Mib = ByteSize.MiB;
    public const double Gib = ByteSize.GiB;
    public const double Tib = ByteSize.TiB;
}
