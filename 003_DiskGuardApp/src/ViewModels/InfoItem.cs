namespace DiskGuard.App.ViewModels;

/// <summary>
/// One row in the drive-info grid on the Details tab.
/// </summary>
public sealed record InfoItem(string Label, string Value, string? ToolTip = null);
