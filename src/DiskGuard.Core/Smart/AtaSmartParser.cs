/*
 * Validates and decodes 512-byte ATA SMART data and threshold pages, and builds matching pages
 * from attribute lists. Both page kinds share one layout: 30 entries of 12 bytes starting at byte
 * 2, each keyed by a nonzero id in its first byte. Parse joins the two pages by id. BuildPages
 * writes both pages, then FixChecksum seals each one so that its 512 bytes sum to zero modulo 256.
 */
using System.Buffers.Binary;

namespace DiskGuard.Core.Smart;

public static class AtaSmartParser
{
    public const int PageSize = 512;
    /// <summary>
    /// Entry i starts at 2 + i*12, so the last entry (i = 29) spans bytes 350 to 361, well inside
    /// the page.
    /// </summary>
    private const int EntryOffset = 2;
    private const int EntrySize = 12;
    private const int EntryCount = 30;

    public static bool IsValidPage(ReadOnlySpan<byte> page)
    {
        if (page.Length < PageSize)
        {
            return false;
        }

        byte sum = 0;
        bool nonZero = false;
        for (var i = 0; i < PageSize; i++)
        {
            sum = unchecked((byte)(sum + page[i]));
            nonZero |= page[i] != 0;
        }

        // An all-zero page is rejected even though its sum is zero, and a page whose final byte is
        // zero passes without the sum check.
        return nonZero && (sum == 0 || page[511] == 0);
    }

    public static IReadOnlyList<AtaSmartAttribute> Parse(ReadOnlySpan<byte> data, ReadOnlySpan<byte> thresholds)
    {
        if (data.Length < PageSize)
        {
            throw new ArgumentException("SMART data page must be 512 bytes.", nameof(data));
        }

        var map = new Dictionary<byte, byte>();
        // If the threshold page is shorter than 512 bytes it is skipped, so every Threshold is
        // null. If an id repeats, the later entry wins.
        if (thresholds.Length >= PageSize)
        {
            for (var i = 0; i < EntryCount; i++)
            {
                var offset = EntryOffset + i * EntrySize;
                var id = thresholds[offset];
                if (id != 0)
                {
                    map[id] = thresholds[offset + 1];
                }
            }
        }

        var attributes = new List<AtaSmartAttribute>();
        for (var i = 0; i < EntryCount; i++)
        {
            var offset = EntryOffset + i * EntrySize;
            var id = data[offset];
            if (id == 0)
            {
                continue;
            }

            attributes.Add(new AtaSmartAttribute
            {
                Id = id,
                Flags = BinaryPrimitives.ReadUInt16LittleEndian(data[(offset + 1)..]),
                Current = data[offset + 3],
                Worst = data[offset + 4],
                RawBytes = data.Slice(offset + 5, 6).ToArray(),
                Threshold = map.TryGetValue(id, out var threshold) ? threshold : null,
            });
        }

        return attributes;
    }

    public static (byte[] Data, byte[] Thresholds) BuildPages(
        IReadOnlyList<AtaSmartAttribute> attributes)
    {
        var data = new byte[PageSize];
        var thresholds = new byte[PageSize];
        data[0] = 16;
        thresholds[0] = 16;

        // Attributes past the thirtieth are dropped, and RawBytes must hold at least six bytes or
        // AsSpan throws.
        for (var i = 0; i < attributes.Count && i < EntryCount; i++)
        {
            var a = attributes[i];
            var offset = EntryOffset + i * EntrySize;
            data[offset] = a.Id;
            data[offset + 1] = unchecked((byte)a.Flags);
            data[offset + 2] = unchecked((byte)(a.Flags >> 8));
            data[offset + 3] = a.Current;
            data[offset + 4] = a.Worst;
            a.RawBytes.AsSpan(0, 6).CopyTo(data.AsSpan(offset + 5, 6));
            thresholds[offset] = a.Id;
            // A null Threshold is written as 0, so parsing the built pages gives Threshold 0
            // rather than null.
            thresholds[offset + 1] = a.Threshold ?? 0;
        }

        FixChecksum(data);
        FixChecksum(thresholds);
        return (data, thresholds);
    }

    private static void FixChecksum(byte[] page)
    {
        byte sum = 0;
        for (var i = 0; i < 511; i++)
        {
            sum = unchecked((byte)(sum + page[i]));
        }

        // The byte cast wraps. A sum of 0x30 stores 0xD0, which brings the total to 0x100, or 0 as
        // a byte. A sum of 0 stores 256, which casts to 0.
        page[511] = unchecked((byte)(256 - sum));
    }
}
