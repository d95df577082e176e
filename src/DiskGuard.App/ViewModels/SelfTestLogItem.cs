namespace DiskGuard.App.ViewModels;

/// <summary>One line of the drive's own self-test log, as the window shows it.</summary>
public sealed record SelfTestLogItem(string When, string Kind, string Result, string ResultKey, string Lba);
