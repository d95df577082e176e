namespace DiskGuard.App.ViewModels;

/// <summary>
/// One row in the drive-info grid on the Details tab. ToolTip defaults to null; only the transfer
/// mode row sets it.
/// </summary>
public sealed record InfoItem(string Label, string Value, string? ToolTip = null);
