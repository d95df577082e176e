namespace DiskGuard.App.ViewModels;

/// <summary>One line of a comparison: a heading and the two figures.</summary>
public sealed record CompareRow(string Label, string A, string B);
