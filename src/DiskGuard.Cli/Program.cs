/*
 * Runs the command-line front end: parses arguments, loads saved settings and localized text, then
 * either prints help or the version, or scans drives and passes them to the list, health or report
 * output. Each scanned drive goes through SMART analysis, optional stored history and the health
 * engine, and the results are bundled into DriveReportInput records that all three outputs share.
 * Argument errors are held in Options rather than thrown, so Main can report them in the chosen
 * language before it touches any hardware. Every path ends in a numeric exit code.
 */
using System.Reflection;
using System.Resources;
using DiskGuard.Core.Assessment;
using DiskGuard.Core.Database;
using DiskGuard.Core.Health;
using DiskGuard.Core.Models;
using DiskGuard.Data;
using DiskGuard.Hardware;
using DiskGuard.Reporting;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;

namespace DiskGuard.Cli;

/// <summary>
/// CLI front end: <c>diskguard --health</c>, <c>--list</c>,
/// <c>--report json|html|text [--out file]</c>.
///
/// Exit codes: 0 healthy · 1 watch · 2 caution · 3 critical · 4 unknown ·
/// 5 no drives · 64 usage error · 70 runtime failure.
/// </summary>
public static class Program
{
    /// <summary>
    /// Localized strings come from this embedded resource set, and ResourceTextSource picks the
    /// culture from the chosen language.
    /// </summary>
    private static readonly ResourceManager Resources = new("DiskGuard.Cli.Resources.Strings", typeof(Program).Assembly);
    /// <summary>
    /// History older than this window is not requested when a drive's context is loaded in Scan.
    /// </summary>
    private static readonly TimeSpan HistoryWindow = TimeSpan.FromDays(120);

    public static int Main(string[] args)
    {
        // Writes UTF-8 without a byte-order mark, so characters such as "—" and "·" print
        // correctly and piped JSON does not begin with a BOM.
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        var opts = Options.Parse(args);

        var paths = new AppPaths(AppContext.BaseDirectory, null, null);
        var settings = new SettingsStore(paths).Current;
        // The --lang value takes precedence over the saved language, so even the usage error below
        // is shown in the requested language.
        var text = new ResourceTextSource(Resources, Languages.Resolve(opts.Language ?? settings.Language));

        // Usage errors are checked before Help, so "--help --bogus" still returns 64.
        if (opts.Error is { } error)
        {
            Console.Error.WriteLine(text.Format("Cli_UsageError", error));
            Console.Error.WriteLine();
            Console.Error.WriteLine(Help(text));
            return (int)HealthExitCode.UsageError;
        }
        // Parse falls back to Help when no command is given, so running with no arguments prints
        // help and returns 0.
        if (opts.Command == Command.Help)
        {
            Console.WriteLine(Help(text));
            return 0;
        }
        if (opts.Command == Command.Version)
        {
            Console.WriteLine("DiskGuard AI " + Version + " · © 2026 Jane Doe · https://author.example");
            return 0;
        }

        try
        {
            var service = HardwareFactory.CreateDriveService();
            // Lack of elevation only produces a warning; the scan still runs with whatever data
            // the service can read.
            if (!service.IsElevated)
                Console.Error.WriteLine(text["Cli_NotElevated"]);

            var drives = Scan(service, paths, opts.Disk);
            // This count is also zero when --disk names an index that no scanned drive has.
            if (drives.Count == 0)
            {
                Console.Error.WriteLine(text["Cli_NoDrives"]);
                return (int)HealthExitCode.NoDrives;
            }

            var fmt = new Formatter(text, new Units(
                settings.TemperatureUnit == Data.TemperatureUnit.Fahrenheit,
                settings.CapacityUnit == Data.CapacityUnit.Binary,
                settings.MaskSerialNumbers || opts.MaskSerials));

            return opts.Command switch
            {
                Command.List => List(drives, fmt),
                Command.Health => Health(drives, fmt),
                _ => Report(drives, fmt, opts),
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                        or System.ComponentModel.Win32Exception)
        {
            Console.Error.WriteLine(text.Format("Cli_Failed", ex.Message));
            return (int)HealthExitCode.Failure;
        }
    }

    private static string Version
    {
        get
        {
            var v = typeof(Program).Assembly.GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    private static List<DriveReportInput> Scan(IDriveService service, AppPaths paths, int? disk)
    {
        // History is optional: it stays null when the database file is absent or cannot be opened,
        // and drives are then rated without it.
        HistoryStore? history = null;
        if (File.Exists(paths.HistoryDatabase))
        {
            try { history = new HistoryStore(paths); }
            catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
            { history = null; }
        }

        var db = AttributeDatabase.Default;
        var result = new List<DriveReportInput>();
        foreach (var drive in service.Scan())
        {
            // With --disk, every other drive is skipped before any analysis runs.
            if (disk is { } wanted && drive.Index != wanted)
                continue;

            var analysis = SmartAnalyzer.Analyze(drive.Smart, drive.DisplayModel, drive.Media, db);
            var ctx = HistoryContext.Empty;
            // A failed history load for one drive leaves its context empty instead of stopping the
            // scan.
            try { ctx = history?.LoadContext(drive.HistoryKey, HistoryWindow) ?? HistoryContext.Empty; }
            catch (Exception ex) when (ex is SqliteException or IOException) { }

            // Evaluation needs the analysis from the line above, so the two steps must stay in
            // this order.
            var health = HealthEngine.Evaluate(drive.Smart, analysis, drive.Media, drive.DisplayModel, ctx);
            result.Add(new DriveReportInput(drive, analysis, health, ConfigurationChecker.Check(drive)));
        }
        return result;
    }

    private static int List(List<DriveReportInput> drives, Formatter fmt)
    {
        var t = fmt.Text;
        // The header row comes first because WriteTable takes the column count from rows[0]; every
        // data row must have the same seven cells.
        var rows = new List<string[]>
        {
            new[] { t["Cli_ColDisk"], t["Cli_ColLetters"], t["Info_Model"], t["Info_Capacity"], t["Info_Interface"], t["Details_Temperature"], t["Details_Health"] },
        };
        rows.AddRange(drives.Select(d => new[]
        {
            d.Drive.Index.ToString(t.Culture),
            d.Drive.DriveLetters.Any() ? string.Join(" ", d.Drive.DriveLetters) : "—",
            d.Drive.DisplayModel,
            fmt.Capacity(d.Drive.CapacityBytes),
            fmt.Bus(d.Drive.Bus),
            fmt.Temperature(d.Analysis.Metrics.TemperatureCelsius),
            StatusText(t, d.Health),
        }));
        WriteTable(rows);
        return 0;
    }

    private static int Health(List<DriveReportInput> drives, Formatter fmt)
    {
        var t = fmt.Text;
        foreach (var d in drives)
        {
            var location = d.Drive.DriveLetters.Any()
                ? string.Join(" ", d.Drive.DriveLetters)
                : $"{t["Drive_Disk"]} {d.Drive.Index}";
            Console.WriteLine($"{location}  {d.Drive.DisplayModel} – {StatusText(t, d.Health)}");
        }
        // The same aggregate value is printed and returned, so the printed code always matches the
        // process exit code.
        var aggregate = HealthExit.From(drives.Select(d => d.Health.Status));
        Console.WriteLine(t.Format("Cli_ExitCode", (int)aggregate));
        return (int)aggregate;
    }

    private static int Report(List<DriveReportInput> drives, Formatter fmt, Options options)
    {
        var document = ReportBuilder.Build(drives, fmt, AttributeDatabase.Default,
            Version, DateTimeOffset.Now);
        // Parse only accepts json, html or text, and its default is json, so the fallback arm
        // always produces JSON.
        var content = options.Format switch
        {
            "html" => ReportWriters.ToHtml(document, fmt.Text),
            "text" => ReportWriters.ToText(document, fmt.Text),
            _ => ReportWriters.ToJson(document),
        };

        if (options.OutputFile is { } file)
        {
            // Any existing file is overwritten; a write failure surfaces as an IOException or
            // UnauthorizedAccessException, which Main turns into 70.
            File.WriteAllText(file, content, new System.Text.UTF8Encoding(false));
            // The confirmation goes to stderr, so stdout stays free of anything but report
            // content.
            Console.Error.WriteLine(fmt.Text.Format("Report_Saved", Path.GetFullPath(file)));
        }
        else
        {
            Console.Out.Write(content);
            Console.Out.Flush();
        }
        return 0;
    }

    /// <summary>
    /// The resource key comes from the enum name, such as Status_Caution; with a score of 62 the
    /// result is the localized label followed by " (62/100)".
    /// </summary>
    private static string StatusText(ITextSource t, HealthResult h) =>
        h.Score is { } score
            ? $"{t[$"Status_{h.Status}"]} ({score}/100)"
            : t[$"Status_{h.Status}"];

    /// <summary>
    /// Each column is padded to its longest cell. With widths 4 and 7, a row "0","C:" becomes "0
    /// C:" before the next column. The last column is left unpadded, and trailing spaces are
    /// trimmed.
    /// </summary>
    private static void WriteTable(List<string[]> rows)
    {
        var widths = Enumerable.Range(0, rows[0].Length)
            .Select(c => rows.Max(r => r[c].Length))
            .ToArray();
        foreach (var r in rows)
            Console.WriteLine(string.Join("  ",
                r.Select((cell, c) => c == r.Length - 1 ? cell : cell.PadRight(widths[c]))).TrimEnd());
    }

    private static string Help(ITextSource t)
    {
        string[] lines =
        [
            "DiskGuard AI " + Version + " – " + t["Cli_Title"],
            "",
            t["Cli_Usage"],
            "  diskguard --list",
            "  diskguard --health",
            "  diskguard --report json|html|text [--out <file>]",
            "",
            t["Cli_Options"],
            "  --list                 " + t["Cli_HelpList"],
            "  --health               " + t["Cli_HelpHealth"],
            "  --report <format>      " + t["Cli_HelpReport"],
            "  --out <file>           " + t["Cli_HelpOut"],
            "  --disk <n>             " + t["Cli_HelpDisk"],
            "  --mask-serials         " + t["Cli_HelpMask"],
            "  --lang <code>          " + t.Format("Cli_HelpLang", string.Join(", ", Languages.Supported)),
            "  --version, --help",
            "",
            t["Cli_ExitCodes"],
            "  0 = " + t["Status_Good"] + ", 1 = " + t["Status_Watch"] + ", 2 = " + t["Status_Caution"] + ", 3 = " + t["Status_Critical"] + ", 4 = " + t["Status_Unknown"] + ", 5 = " + t["Cli_NoDrivesShort"] + ", 64 = " + t["Cli_UsageErrorShort"] + ", 70 = " + t["Cli_FailureShort"],
        ];
        // Lines are joined with the platform newline, so help text matches the console's line
        // endings.
        return string.Join(Environment.NewLine, lines);
    }
}

internal enum Command { Help, Version, List, Health, Report }

internal sealed record Options(Command Command, string Format, string? OutputFile, int? Disk,
    string? Language, bool MaskSerials, string? Error)
{
    /// <summary>
    /// Parsing never throws: only the first problem is kept in Error, and later arguments are still
    /// read.
    /// </summary>
    public static Options Parse(string[] args)
    {
        Command? command = null;
        var format = "json";
        string? output = null, language = null;
        int? disk = null;
        var mask = false;
        string? error = null;

        void Set(Command c)
        {
            // Repeating the same command is allowed; two different commands record an error, and
            // the last one still wins.
            if (command is not null && command != c && error is null)
                error = "only one of --list, --health, --report";
            command = c;
        }

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Switches match case-insensitively, while the unknown-argument error keeps the
            // argument's original spelling.
            switch (arg.ToLowerInvariant())
            {
                case "--list" or "-l":
                    Set(Command.List);
                    break;
                case "--health":
                    Set(Command.Health);
                    break;
                case "-r" or "--report":
                    Set(Command.Report);
                    // The next argument is consumed even if it is another switch, so "--report
                    // --out" yields the error "--report --out"; a missing value yields "--report "
                    // with a trailing space.
                    var next = Next()?.ToLowerInvariant();
                    if (next is "json" or "html" or "text") format = next;
                    else if (error is null) error = "--report " + next;
                    break;
                case "-o" or "--out":
                    output = Next();
                    if (output is null && error is null) error = "--out";
                    break;
                case "--disk":
                    // Non-numeric or negative indices are rejected; -1 gives the error "--disk".
                    if (int.TryParse(Next(), out var d) && d >= 0) disk = d;
                    else if (error is null) error = "--disk";
                    break;
                case "--lang":
                    // A missing --lang value is not an error; language stays null and the saved
                    // setting applies.
                    language = Next();
                    break;
                case "--mask-serials":
                    mask = true;
                    break;
                case "-v" or "--version":
                    Set(Command.Version);
                    break;
                case "--help" or "-h" or "/?" or "-?":
                    Set(Command.Help);
                    break;
                default:
                    if (error is null) error = arg;
                    break;
            }

            // Next advances the shared loop index, so a consumed value is not read again as a
            // switch.
            string? Next() => i + 1 < args.Length ? args[++i] : null;
        }

        // --out is meaningful for report only.
        if (output is not null && command != Command.Report && error is null)
            error = "--out";

        // With no command given, the result is Help, which Main prints with exit code 0 unless
        // Error is set.
        return new Options(command ?? Command.Help, format, output, disk, language, mask, error);
    }
}
