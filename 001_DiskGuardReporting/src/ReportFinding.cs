namespace DiskGuard.Reporting;

/// <summary>One diagnostic finding of the report.</summary>
public sealed record ReportFinding(string Kind, string Severity, string Text);
