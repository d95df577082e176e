namespace DiskGuard.Reporting;

/// <summary>One weighted factor of the report, with its penalty.</summary>
public sealed record ReportFactor(string Kind, string Severity, int Penalty, string Text);
