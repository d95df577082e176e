/*
 * Decodes ATA IDENTIFY DEVICE data (256 little-endian words) that a caller has already read from a
 * drive into a DriveIdentity, the ATA twin of NvmeIdentifyParser. Strings are stored with the two
 * bytes of each word swapped. Command-set words 83, 84, 86 and 87 count only when bit 14 is set and
 * bit 15 clear, and the SATA words 76 to 79 only when they are neither 0 nor FFFFh.
 */
using System.Buffers.Binary;
using DiskGuard.Core.Models;

namespace DiskGuard.Core.Smart;

/// <summary>
/// ATA IDENTIFY DEVICE (ECh) → DriveIdentity. Word offsets per ATA/ATAPI Command Set; this type has
/// no device handles — it parses buffers already obtained.
/// </summary>
public static class AtaIdentifyParser
{
    public const int Size = 512;

    /// <summary>
    /// Plausibility check: the model must hold something other than spaces and zeros, and consist
    /// only of printable ASCII once the padding is trimmed.
    /// </summary>
    public static bool IsPlausible(ReadOnlySpan<byte> d) =>
        d.Length >= Size && Text(d, 27, 20) is { } model && !model.AsSpan().ContainsAnyExceptInRange(' ', '~');

    public static DriveIdentity Parse(ReadOnlySpan<byte> d)
    {
        if (d.Length < Size) { throw new ArgumentException("IDENTIFY DEVICE data must be 512 bytes.", nameof(d)); }
        var words = new ushort[Size / 2];
        for (int i = 0; i < words.Length; i++) { words[i] = BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(i * 2, 2)); }
        ushort W(int word) => words[word];
        bool Valid(int word) => (W(word) & 0xC000) == 0x4000;
        bool Bit(int word, int bit) => (W(word) & (1 << bit)) != 0;
        bool ValidBit(int word, int bit) => Valid(word) && Bit(word, bit);
        bool sata = W(76) is not (0 or 0xFFFF);
        bool sataFeatures = sata && W(78) is not (0 or 0xFFFF);

        // LBA48 count (words 100-103) when the feature set is supported, else the 28-bit count
        // (words 60-61); logical sectors are 512 bytes unless word 106 says otherwise.
        ulong sectors = ValidBit(83, 10)
            ? BinaryPrimitives.ReadUInt64LittleEndian(d.Slice(200, 8))
            : BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(120, 4));
        long sectorSize = Valid(106) && Bit(106, 12)
            ? 2L * BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(234, 4))
            : 512;
        ushort rotation = W(217);
        bool selfTest = ValidBit(84, 1);

        return new DriveIdentity
        {
            Model = Text(d, 27, 20) ?? "",
            SerialNumber = Text(d, 10, 10) ?? "",
            Firmware = Text(d, 23, 4) ?? "",
            Standard = VersionLabel(W(80)),
            // 1 = non-rotating media, 0401h-FFFEh = nominal RPM; anything else is not reported.
            RotationRate = rotation is 1 or (>= 0x0401 and <= 0xFFFE) ? rotation : null,
            CapacityBytes = sectors > 0 && sectors <= (ulong)(long.MaxValue / sectorSize) ? (long)sectors * sectorSize : null,
            Link = sata ? new InterfaceLink(LinkKind.Sata, SataGeneration(W(77) >> 1 & 0x7), null, MaxSataGeneration(W(76)), null) : null,
            Features = new List<DriveFeature>
            {
                new DriveFeature(FeatureKind.Smart, Bit(82, 0), Bit(85, 0)),
                new DriveFeature(FeatureKind.Lba48, ValidBit(83, 10), ValidBit(86, 10)),
                new DriveFeature(FeatureKind.Trim, Bit(169, 0), null),
                new DriveFeature(FeatureKind.Ncq, sata && Bit(76, 8), null),
                new DriveFeature(FeatureKind.Apm, ValidBit(83, 3), ValidBit(86, 3)),
                new DriveFeature(FeatureKind.Aam, ValidBit(83, 9), ValidBit(86, 9)),
                new DriveFeature(FeatureKind.DevSleep, sataFeatures && Bit(78, 8), sataFeatures && Bit(79, 8)),
                new DriveFeature(FeatureKind.WriteCache, Bit(82, 5), Bit(85, 5)),
                new DriveFeature(FeatureKind.Security, Bit(82, 1), Bit(85, 1)),
                new DriveFeature(FeatureKind.Sed, Valid(48) && Bit(48, 0), null),
                new DriveFeature(FeatureKind.SelfTest, selfTest, ValidBit(87, 1)),
            },
            SupportsSelfTest = selfTest,
        };
    }

    /// <summary>
    /// Word 80 flags each major version supported; the highest decides, so 07E0h gives "ACS-3".
    /// </summary>
    public static string VersionLabel(ushort majorVersion)
    {
        if (majorVersion is 0 or 0xFFFF) { return "ATA"; }
        int top = System.Numerics.BitOperations.Log2(majorVersion);
        return top switch
        {
            <= 3 => "ATA",
            <= 7 => $"ATA/ATAPI-{top}",
            8 => "ATA8-ACS",
            _ => $"ACS-{top - 7}",
        };
    }

    /// <summary>Word 77 bits 3:1 hold the negotiated speed: 1 = 1.5, 2 = 3.0, 3 = 6.0 Gb/s.</summary>
    private static int? SataGeneration(int coded) => coded is >= 1 and <= 3 ? coded : null;

    /// <summary>Word 76 bits 1 to 3 flag Gen1 to Gen3 support; the highest set bit is the maximum.</summary>
    private static int? MaxSataGeneration(ushort w76) =>
        (w76 & 0x8) != 0 ? 3 : (w76 & 0x4) != 0 ? 2 : (w76 & 0x2) != 0 ? 1 : null;

    /// <summary>
    /// ATA strings keep two characters per word with the bytes swapped; padding spaces and zeros
    /// are trimmed and a blank field becomes null.
    /// </summary>
    private static string? Text(ReadOnlySpan<byte> d, int word, int words)
    {
        Span<byte> swapped = stackalloc byte[words * 2];
        for (int i = 0; i < swapped.Length; i += 2)
        {
            swapped[i] = d[word * 2 + i + 1];
            swapped[i + 1] = d[word * 2 + i];
        }
        var text = System.Text.Encoding.ASCII.GetString(swapped).Trim('\0', ' ');
        return text.Length == 0 ? null : text;
    }
}
