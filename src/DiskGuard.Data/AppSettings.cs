/*
 * The user's preferences as one immutable record, stored as JSON by SettingsStore. Every property
 * has its default here, so a file that lacks a field, or no file at all, still gives a complete
 * record; changes are made with `with` copies. The enums are written by name. The static option
 * lists are the choices the settings and benchmark pages offer.
 */
namespace DiskGuard.Data;

/// <summary>Unit for temperatures.</summary>
public enum TemperatureUnit { Celsius, Fahrenheit }

/// <summary>Unit system for capacities and data amounts: GB/TB or GiB/TiB.</summary>
public enum CapacityUnit { Decimal, Binary }

/// <summary>How the raw value column of the SMART table is shown.</summary>
public enum RawValueFormat { Hex, Decimal, Decoded }

/// <summary>All user preferences of the App and the CLI.</summary>
public sealed record AppSettings
{
    /// <summary>Monitoring interval choices, in minutes.</summary>
    public static readonly IReadOnlyList<int> IntervalOptions = [5, 15, 30, 60];

    /// <summary>Benchmark test file sizes, in MiB.</summary>
    public static readonly IReadOnlyList<int> BenchmarkFileSizeOptions = [256, 512, 1024, 4096];

    /// <summary>Measured runs per benchmark test.</summary>
    public static readonly IReadOnlyList<int> BenchmarkRunOptions = [1, 3, 5];

    /// <summary>A supported language code, or "auto" for the system language.</summary>
    public string Language { get; init; } = "auto";
    public string Theme { get; init; } = "Graphite";
    public TemperatureUnit TemperatureUnit { get; init; } = TemperatureUnit.Celsius;
    public CapacityUnit CapacityUnit { get; init; } = CapacityUnit.Decimal;
    public RawValueFormat RawValueFormat { get; init; } = RawValueFormat.Decoded;
    public bool OnlyConspicuousAttributes { get; init; }
    public bool MaskSerialNumbers { get; init; }

    public bool MonitoringEnabled { get; init; } = true;
    public int MonitoringIntervalMinutes { get; init; } = 15;
    public bool NotificationsEnabled { get; init; } = true;
    public int TemperatureAlertHddCelsius { get; init; } = 50;
    public int TemperatureAlertSsdCelsius { get; init; } = 70;
    public bool CloseToTray { get; init; } = true;
    /// <summary>Set once the "still running in the tray" hint has been shown.</summary>
    public bool TrayHintShown { get; init; }

    public bool WebhookEnabled { get; init; }
    public string WebhookUrl { get; init; } = "";

    public bool AiEnabled { get; init; }
    public string AiEndpoint { get; init; } = "";
    public string AiModel { get; init; } = "";
    /// <summary>The API key in the protected form AiExplanationService.Protect returns; empty when none.</summary>
    public string AiApiKeyProtected { get; init; } = "";

    /// <summary>Opt-in; the placeholder address counts as no update source.</summary>
    public bool UpdateCheckEnabled { get; init; }
    public string UpdateUrl { get; init; } = "https://updates.example.invalid/diskguard/latest.json";

    public int BenchmarkFileSizeMiB { get; init; } = 1024;
    public int BenchmarkRuns { get; init; } = 3;
    /// <summary>True writes zeros (compressible), false random data.</summary>
    public bool BenchmarkZeroData { get; init; }

    /// <summary>The RGB border's mode, one of EffectsService.RgbModes.</summary>
    public string RgbLightMode { get; init; } = "Rainbow";

    /// <summary>Ids of the effects the user switched away from their default, comma-separated.</summary>
    public string EffectsToggled { get; init; } = "";
}
