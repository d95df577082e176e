/*
 * Decides where the program keeps its settings, history database and logs. A file named
 * "portable" beside the program switches to portable mode, which keeps everything in a Data
 * folder beside it. Otherwise the settings go to the per-user roaming folder and the database and
 * logs to the per-user local folder, so the App and the CLI share one history and one settings
 * file. Nothing is created until EnsureCreated runs.
 */
namespace DiskGuard.Data;

/// <summary>The locations of the program's files, portable or per user.</summary>
public sealed class AppPaths
{
    /// <summary>The folder name used under the per-user roaming and local folders.</summary>
    public const string ProductFolder = "DiskGuardAI";

    /// <summary>The marker file beside the program that turns on portable mode.</summary>
    public const string PortableMarker = "portable";

    /// <summary>Paths for the program in <see cref="AppContext.BaseDirectory"/>, with the usual per-user folders.</summary>
    public AppPaths()
        : this(AppContext.BaseDirectory, null, null)
    {
    }

    /// <summary>
    /// Paths for a program in <paramref name="baseDirectory"/>. The roaming and local folders
    /// default to the user's application-data folders when null; portable mode ignores both.
    /// </summary>
    public AppPaths(string baseDirectory, string? roamingDirectory, string? localDirectory)
    {
        IsPortable = File.Exists(Path.Combine(baseDirectory, PortableMarker));
        if (IsPortable)
        {
            roamingDirectory = localDirectory = Path.Combine(baseDirectory, "Data");
        }

        RoamingDirectory = roamingDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductFolder);
        LocalDirectory = localDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductFolder);
    }

    /// <summary>True when the data stays beside the program.</summary>
    public bool IsPortable { get; }

    /// <summary>Per-user folder that follows the user (the settings).</summary>
    public string RoamingDirectory { get; }

    /// <summary>Per-machine user folder (database, logs, cached images).</summary>
    public string LocalDirectory { get; }

    public string SettingsFile => Path.Combine(RoamingDirectory, "settings.json");

    public string HistoryDatabase => Path.Combine(LocalDirectory, "history.db");

    public string LogDirectory => Path.Combine(LocalDirectory, "logs");

    /// <summary>Creates every folder above; existing folders are left as they are.</summary>
    public void EnsureCreated()
    {
        Directory.CreateDirectory(RoamingDirectory);
        Directory.CreateDirectory(LocalDirectory);
        Directory.CreateDirectory(LogDirectory);
    }
}
