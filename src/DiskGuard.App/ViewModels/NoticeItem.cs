namespace DiskGuard.App.ViewModels;

/// <summary>
/// One change of the drive while the app was closed: when applicable, a note on the conclusion
/// in values that can diverge between runs (<see cref="Detail"/>), followed by the recorded
/// lines from the scan log (<see cref="Text"/>).
/// </summary>
public sealed record NoticeItem(string? StatusKey, string Glyph, string Text, string? Detail);
