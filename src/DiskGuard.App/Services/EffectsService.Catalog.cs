using System.Linq;

namespace DiskGuard.App.Services;

/// <summary>The visual effects of the app, picked from in settings.</summary>
public sealed record EffectInfo(string Id, bool DefaultOn, bool Animated);

public sealed partial class EffectsService
{
    /// <summary>
    /// Every effect the app knows, by id. A theme offers some of them through its "Theme.Effects"
    /// resource; Sounds goes with the effects that play them.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, EffectInfo> All = new EffectInfo[]
    {
        new("GlassBackdrop", true, false),
        new("Scanlines", true, false),
        new("Crt", true, false),
        new("Flicker", true, true),
        new("Hologram", true, true),
        new("BootSequence", true, true),
        new("Cursor", true, true),
        new("Orbits", true, true),
        new("FanIcon", true, true),
        new("RgbRing", true, true),
        new("RgbBorder", true, true),
        new("DamageNumbers", true, true),
        new("LevelUp", true, true),
        new("Sounds", false, false),
    }.ToDictionary(e => e.Id);
}
