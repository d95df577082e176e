/*
 * Loads the embedded icon file once, then parses its directory to pick one frame by width and
 * returns a copy of that frame's stored bytes.
 */
using System.IO;
using System.Windows;

namespace DiskGuard.App.Services;

/// <summary>
/// Provides the application icon as PNG bytes for tray notifications.
/// The source of truth is the embedded diskguard.ico; we extract the
/// smallest frame at >= the requested size so HiDPI scaling stays crisp.
/// </summary>
public static class AppIcon
{
    /// <summary>
    /// Lazy reads the resource only on first use and caches the bytes for every later call.
    /// </summary>
    private static readonly Lazy<byte[]> IcoBytes = new(() =>
    {
        var info = Application.GetResourceStream(
            new Uri("pack://application:,,,/DiskGuardAI;component/Assets/diskguard.ico", UriKind.Absolute))
            ?? throw new InvalidOperationException("Application icon resource missing.");
        using var stream = info.Stream;
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    });

    /// <summary>Extracts the smallest icon frame that is at least size pixels wide, else the largest frame.</summary>
    public static byte[] PngFrame(int size)
    {
        byte[] ico = IcoBytes.Value;
        ushort count = BitConverter.ToUInt16(ico, 4);
        // ICO directory entries: 6-byte header + 16 bytes per entry.
        var candidates = Enumerable.Range(0, count).Select(i =>
        {
            int p = 6 + i * 16;
            // A stored width byte of 0 means 256 pixels.
            int w = ico[p] == 0 ? 256 : ico[p];
            int len = BitConverter.ToInt32(ico, p + 8);
            int off = BitConverter.ToInt32(ico, p + 12);
            return (w, len, off);
        }).ToList();

        // Smallest frame that is still >= requested size, else largest available.
        var pick = candidates
            .Where(c => c.w >= size)
            .OrderBy(c => c.w)
            .Cast<(int w, int len, int off)?>()
            .FirstOrDefault() ?? candidates.MaxBy(c => c.w);

        // Copying keeps callers from changing the cached array.
        return ico.AsSpan(pick.off, pick.len).ToArray();
    }
}
