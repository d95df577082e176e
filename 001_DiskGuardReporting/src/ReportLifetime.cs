namespace DiskGuard.Reporting;

/// <summary>The estimated lifetime used in the report.</summary>
public sealed record ReportLifetime(
    double? YearsRemaining, int? RatedTbw, double WrittenTb, double? RemainingTbw,
    string Confidence, string Basis, string Headline);
