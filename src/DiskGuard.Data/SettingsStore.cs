/*
 * Loads the settings JSON once at construction and keeps the current record in memory. A missing
 * file gives the defaults, and so does a file that cannot be read or parsed, which is logged.
 * Update applies a change to the current record, writes the whole record back to the file and
 * then raises Changed with the new record. Changes are serialized by a lock, so two updates from
 * different threads never lose one another.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DiskGuard.Data;

/// <summary>The settings file and the current settings.</summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _file;
    private readonly ILogger _logger;
    private readonly object _gate = new();

    public SettingsStore(AppPaths paths, ILogger<SettingsStore>? logger = null)
    {
        _file = paths.SettingsFile;
        _logger = logger ?? NullLogger<SettingsStore>.Instance;
        Current = Load();
    }

    /// <summary>The settings in force.</summary>
    public AppSettings Current { get; private set; }

    /// <summary>Raised after every Update, with the new settings.</summary>
    public event EventHandler<AppSettings>? Changed;

    /// <summary>Applies <paramref name="change"/> to the current settings, saves them and raises Changed.</summary>
    public void Update(Func<AppSettings, AppSettings> change)
    {
        AppSettings updated;
        lock (_gate)
        {
            updated = change(Current);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
            File.WriteAllText(_file, JsonSerializer.Serialize(updated, Json));
            Current = updated;
        }
        Changed?.Invoke(this, updated);
    }

    private AppSettings Load()
    {
        if (!File.Exists(_file))
            return new AppSettings();
        try
        {
            // A JSON null gives the defaults as well.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_file), Json) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Settings file {File} unreadable, using defaults", _file);
            return new AppSettings();
        }
    }
}
