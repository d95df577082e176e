/*
 * Turns an ATA SMART attribute's six raw bytes into a typed DecodedValue. Decode switches on the
 * caller-chosen RawFormat and reads either the 48-bit Raw48 integer or the individual bytes.
 * Byte-unit formats are scaled to a byte count, and composite and packed formats are split into
 * their sub-fields. Temperatures go through DecodeTemperature, which tries two min/max layouts. It
 * accepts one only when its values are plausible degrees that bracket byte 0.
 */
using DiskGuard.Core.Smart;

namespace DiskGuard.Core.Decoding;

/// <summary>
/// Constrained SMART raw decoding.
/// </summary>
/// <remarks>
/// Each <see cref="RawFormat"/> selects one interpretation of the raw bytes. Temperature layouts are
/// validated by a plausibility interlock, because which layout applies depends on the vendor's
/// bytes, not on the drive model.
/// </remarks>
public static class RawValueDecoder
{
    /// <summary>Offset applied to Kelvin temperature readings.</summary>
    public const int KelvinOffset = 273;

    /// <summary>Converts a Kelvin reading to Celsius; a non-positive reading decodes as unknown.</summary>
    public static int? KelvinToCelsius(int kelvin) =>
        kelvin > 0 ? kelvin - KelvinOffset : null;

    /// <summary>Decodes an attribute's 6-byte raw value per a known <see cref="RawFormat"/>.</summary>
    public static DecodedValue Decode(AtaSmartAttribute attribute, RawFormat format)
    {
        // Indexed up to b[5] below, so it must hold at least six bytes.
        byte[] b = attribute.RawBytes;
        ulong raw = attribute.Raw48;

        switch (format)
        {
            case RawFormat.Count:
                return DecodedValue.CountOf(raw);

            // The low 32 bits carry the hours; nonzero high bits are flagged.
            case RawFormat.Hours:
                // Example: raw 0x0001_0000_1234 gives hours=4660 and high=1, so the note becomes
                // HourTruncated.
                ulong hours = raw & 0xFFFFFFFFUL;
                ulong high = raw >> 32;
                return DecodedValue.HoursOf(hours) with
                {
                    Note = high != 0 ? DecodeNote.HourTruncated : DecodeNote.None,
                };

            case RawFormat.Temperature:
                return DecodeTemperature(b);

            case RawFormat.SeagateComposite48:
                // The high 32 bits carry the error count, the low 32 bits the operation count.
                return new DecodedValue
                {
                    Kind = DecodedKind.Composite,
                    Number = raw,
                    ErrorCount = raw >> 32,
                    OperationCount = raw & 0xFFFFFFFFUL,
                    Note = DecodeNote.SeagateComposite,
                };

            // Three little-endian 16-bit fields.
            case RawFormat.Packed16:
                // Bytes 01 00 02 00 03 00 give fields [1, 2, 3]. The first field is what
                // SignificantCount reports.
                return new DecodedValue
                {
                    Kind = DecodedKind.Packed16,
                    Number = raw,
                    Fields = [(ushort)(b[0] | b[1] << 8), (ushort)(b[2] | b[3] << 8), (ushort)(b[4] | b[5] << 8)],
                    Note = DecodeNote.Packed16Fields,
                };

            case RawFormat.Lba512:
                // One unit per 512-byte sector: raw 2 gives 1024 bytes.
                return DecodedValue.BytesOf(raw * 512);

            case RawFormat.GiB:
                // raw is widened to UInt128 before multiplying. Raw 5 gives 5,368,709,120 bytes.
                return DecodedValue.BytesOf(checked((UInt128)raw * 1_073_741_824UL));

            case RawFormat.MiB32:
                // The raw value counts 32 MiB units.
                return DecodedValue.BytesOf((UInt128)raw * (32UL * 1_048_576));

            default:
                // Any other format keeps the full raw value in Number as an opaque value.
                return new DecodedValue
                {
                    Kind = DecodedKind.VendorSpecific,
                    Number = raw,
                    Note = DecodeNote.VendorSpecific,
                };
        }
    }

    /// <summary>
    /// Temperature decode under plausibility interlock.
    /// <para>
    /// The byte-wise layout is tried first, then the 16-bit little-endian min/max layout; when
    /// neither holds, only the current reading from byte 0 is reported.
    /// </para>
    /// </summary>
    public static DecodedValue DecodeTemperature(ReadOnlySpan<byte> b)
    {
        // Only 1–127 °C counts as plausible. Zero is excluded, so all-zero bytes never select a
        // min/max layout.
        static bool Plausible(int v) => v > 0 && v <= 127;

        // Byte-wise layout: byte 0 = current, byte 2 = lifetime min, byte 3 = lifetime max,
        // bytes 4-5 zero.
        int current = b[0];
        // Example: bytes 35 00 20 50 00 00 pass, giving current 35, min 20 and max 50.
        bool seagateSane = Plausible(b[2]) && Plausible(b[3])
            && b[2] <= current && current <= b[3]
            && b[4] == 0 && b[5] == 0;

        if (seagateSane)
            return DecodedValue.TemperatureOf(current, b[2], b[3]);

        // Generic layout: byte 0 = current, bytes 2-3 LE min, bytes 4-5 LE max.
        int low = b[2] | b[3] << 8; // min = bytes 2-3 LE
        int max = b[4] | b[5] << 8;     // max = bytes 4-5 LE
        // Example: bytes 40 00 25 00 55 00 fail the byte-wise check because byte 3 is 0. Here they
        // give 25 and 55, which bracket 40, so the result is current 40, min 25, max 55.
        if (Plausible(low) && Plausible(max))
        {
            int min = Math.Min(low, max); // either order is accepted
            max = Math.Max(low, max);
            // The current reading must lie within the range, otherwise the layout is rejected and
            // only byte 0 is reported.
            if (min <= current && current <= max)
                return DecodedValue.TemperatureOf(current, min, max);
        }

        // No recognized min/max: byte 0 is reported as the current reading.
        return DecodedValue.TemperatureOf(current);
    }
}
