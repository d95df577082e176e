/*
 * The about page: the program's name and version, in the current language.
 */
using DiskGuard.App.Localization;

namespace DiskGuard.App.ViewModels;

/// <summary>Product and version for the about page.</summary>
public sealed class AboutViewModel
{
    /// <summary>The version line, e.g. "Version 1.0.0".</summary>
    public LocText VersionText { get; } = new("About_Version", AppInfo.Version);
}
