/*
 * Facts about the running program that several pages and services print, and the one way the App
 * hands a file or link to Windows to open.
 */
using System.Diagnostics;

namespace DiskGuard.App;

/// <summary>Version of this build, and opening files with their associated program.</summary>
public static class AppInfo
{
    /// <summary>Major.minor.patch of the assembly, e.g. "1.0.0".</summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}"
        : "0.0.0";

    /// <summary>Opens a file or URL as Explorer would (PDF viewer, browser, ...).</summary>
    public static void OpenFile(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
}
