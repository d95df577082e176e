using System.Linq;

namespace DiskGuard.App.Services;

/// <summary>The visual effects of the app, picked from in settings.</summary>
public sealed record EffectInfo(string Id, bool DefaultOn, bool Animated);
