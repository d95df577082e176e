/*
 * One entry of the ATA SMART data page joined with its threshold: the id, the status flags, the
 * normalized current and worst values and the six raw bytes, read as a 48-bit little-endian number.
 */
namespace DiskGuard.Core.Smart;

public sealed record AtaSmartAttribute
{
    public required byte Id { get; init; }
    public ushort Flags { get; init; }
    public byte Current { get; init; }
    public byte Worst { get; init; }
    public byte? Threshold { get; init; }
    public required byte[] RawBytes { get; init; }

    /// <summary>Bit 0 of the flags: a value at or below the threshold predicts failure.</summary>
    public bool IsPrefailure => (Flags & 0x1) != 0;

    /// <summary>The six raw bytes as one little-endian number.</summary>
    public ulong Raw48
    {
        get
        {
            ulong raw = 0;
            for (var i = Math.Min(6, RawBytes.Length) - 1; i >= 0; i--)
            {
                raw = (raw << 8) | RawBytes[i];
            }

            return raw;
        }
    }
}
