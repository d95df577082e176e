namespace DiskGuard.Reporting;

/// <summary>One SMART attribute in the table part. Normalized values may be null.</summary>
public sealed record ReportAttribute(
    string Id, string Key, string Name,
    int? Current, int? Worst, int? Threshold,
    string RawHex, string Decoded,
    string Severity, string SeverityText);
