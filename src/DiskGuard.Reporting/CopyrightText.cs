/*
 * The copyright line that every report carries in its header and footer.
 */
namespace DiskGuard.Reporting;

/// <summary>Copyright notice of the reports.</summary>
public static class CopyrightText
{
    public const string Notice = "© 2026 Example Author – https://author.example";
}
