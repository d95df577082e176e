namespace DiskGuard.Reporting;

/// <summary>
/// UI-independent report data. It contains no C# object graphs and can be serialized directly to JSON.
/// </summary>
public sealed record ReportDocument
{
    public string Application { get; init; } = "DiskGuard AI";
    public required string Version { get; init; }
    public string Copyright { get; init; } = "© 2026 Example Author – https://author.example";
    public DateTimeOffset Generated { get; init; }
    public required string Language { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a report built without drives serializes an empty list rather
    /// than null.
    /// </summary>
    public IReadOnlyList<ReportDrive> Drives { get; init; } = Array.Empty<ReportDrive>();
}
