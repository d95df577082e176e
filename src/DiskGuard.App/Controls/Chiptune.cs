/*
 * Plays short synthesized cues. Play checks the Sounds toggle, builds a WAV once per cue key and
 * keeps it in Cache, then plays it from a memory stream.
 */
using System.IO;
using System.Media;
using DiskGuard.App.Services;

namespace DiskGuard.App.Controls;

// Tiny synthesized 8-bit beeps: PCM built in memory, played async via SoundPlayer.
// Gated by the Sounds effect toggle.
public static class Chiptune
{
    private static readonly Dictionary<string, byte[]> Cache = [];

    public static void LevelUp() => Play("levelup", [(523, 0.08), (659, 0.08), (784, 0.08), (1047, 0.22)]);

    public static void BossAppears() => Play("boss", [(196, 0.12), (185, 0.12), (175, 0.12), (165, 0.30)]);

    private static void Play(string key, (double Hz, double Seconds)[] notes)
    {
        if (EffectsService.Instance?["Sounds"] != true)
        {
            return;
        }

        if (!Cache.TryGetValue(key, out var wav))
        {
            // Cache is keyed by name alone, so a key always replays the notes it was first built
            // with.
            wav = Cache[key] = Synthesize(notes);
        }

        try
        {
            using var player = new SoundPlayer(new MemoryStream(wav));
            player.Play();
        }
        catch (InvalidOperationException)
        {
            // Playback failed - ignore.
        }
    }

    // Square wave, 8-bit mono at 22,050 Hz, each note decaying 70% over its length.
    public static byte[] Synthesize((double Hz, double Seconds)[] notes)
    {
        var pcm = new List<byte>();
        foreach (var (hz, seconds) in notes)
        {
            // Each note gets seconds × 22,050 samples, truncated: 0.08 s gives 1,764.
            var total = (int)(22050 * seconds);
            for (var i = 0; i < total; i++)
            {
                var phase = (i * hz / 22050) % 1;
                var decay = 1 - (double)i / total * 0.7;
                // The wave is high for the first quarter of each cycle and low for the rest.
                // Around the 128 midpoint the swing is ±38 at the start of a note and about ±11 at
                // its end.
                var square = phase < 0.25 ? 1 : -1;
                pcm.Add((byte)(128 + square * 38 * decay));
            }
        }

        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms))
        {
            // Writes the RIFF/WAVE header: RIFF size is 36 plus the data length, then a 16-byte
            // fmt chunk with format 1 (PCM), one channel, 22,050 Hz, byte rate 22,050, block align
            // 1 and 8 bits per sample.
            w.Write("RIFF"u8); w.Write(36 + pcm.Count); w.Write("WAVEfmt "u8);
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(22050);
            w.Write(22050); w.Write((short)1); w.Write((short)8);
            w.Write("data"u8); w.Write(pcm.Count);
            w.Write(pcm.ToArray());
        }

        return ms.ToArray();
    }
}
