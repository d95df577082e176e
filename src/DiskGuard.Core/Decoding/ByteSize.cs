namespace DiskGuard.Core.Decoding;

/// <summary>
/// Byte arithmetic on <see cref="UInt128"/>. A lifetime counter times 512 blows past
/// <see cref="ulong"/> on busy devices, so display and conversion never work in <see cref="ulong"/>
/// head-on. TB is decimal (10^12), matching vendor documentation; GiB is binary (2^30), matching
/// PowerShell's <c>/1073741824</c>.
/// </summary>
public static class ByteSize
{
    /// <summary>Decimal kilobyte, 10^3 bytes.</summary>
    public const double KB = 1e3;

    /// <summary>Decimal megabyte, 10^6 bytes.</summary>
    public const double MB = 1e6;

    /// <summary>Decimal gigabyte, 10^9 bytes.</summary>
    public const double GB = 1e9;

    /// <summary>Decimal terabyte, 10^12 bytes.</summary>
    public const double TB = 1e12;

    /// <summary>Decimal petabyte, 10^15 bytes.</summary>
    public const double PB = 1e15;

    /// <summary>Binary kibibyte, 2^10 bytes.</summary>
    public const double KiB = 1024.0;

    /// <summary>Binary mebibyte, 2^20 bytes.</summary>
    public const double MiB = 1_048_576.0;

    /// <summary>Binary gibibyte, 2^30 bytes.</summary>
    public const double GiB = 1_073_741_824.0;

    /// <summary>Binary tebibyte, 2^40 bytes.</summary>
    public const double TiB = 1_099_511_627_776.0;

    /// <summary>Binary pebibyte, 2^50 bytes.</summary>
    public const double PiB = 1_125_899_906_842_624.0;

    /// <summary>Decimal terabytes — the unit cap specs (TBW) and vendor documentation use.</summary>
    public static double ToTB(UInt128 bytes) => (double)bytes / TB;

    /// <summary>Decimal gigabytes.</summary>
    public static double ToGB(UInt128 bytes) => (double)bytes / GB;

    /// <summary>Binary gibibytes — the unit PowerShell's <c>/1073741824</c> produces.</summary>
    public static double ToGiB(UInt128 bytes) => (double)bytes / GiB;

    /// <summary>Binary tebibytes.</summary>
    public static double ToTiB(UInt128 bytes) => (double)bytes / TiB;

    /// <summary>The whole GiB in <paramref name="bytes"/>, truncated — the divisor form used for
    /// annual per-GiB rates.</summary>
    public static ulong WholeGiB(UInt128 bytes) => (ulong)(bytes / 1_073_741_824UL);

    /// <summary>
    /// Converts an NVMe data-unit count to bytes. NVMe defines one data unit as 1000 × 512 bytes, so
    /// this multiplies by 512,000.
    /// </summary>
    public static UInt128 FromNvmeDataUnits(UInt128 units) => units * (1000UL * 512UL);
}
