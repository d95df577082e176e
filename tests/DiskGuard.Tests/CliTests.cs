/*
 * One test per job of the command-line program, through Program.Main on the simulated machine:
 * help, version, usage errors in the chosen language, the drive table, the health lines with
 * their aggregate exit code, the reports to the console or a file, one disk with masked serials,
 * no drives, a failure, the history database informing the rating, and an edited machine file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DiskGuard.Cli;
using DiskGuard.Reporting;
using DiskGuard.Core.Models;
using DiskGuard.Data;
using DiskGuard.Hardware;
using Xunit;

namespace DiskGuard.Tests;

/// <summary>
/// Tests in one xUnit collection run one at a time, which these need: Run swaps the process-wide
/// console writers, and one test sets an environment variable.
/// </summary>
[Collection(SimulatedMachineCollection.Name)]
public sealed class CliTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts from a freshly constructed
    /// TestMachine, which Dispose releases again.
    /// </summary>
    private readonly TestMachine _machine = new();

    public void Dispose() => _machine.Dispose();

    /// <summary>
    /// Calls Program.Main in-process with stdout and stderr redirected into string writers, and
    /// returns the exit code with both texts; the finally block puts the real writers back even
    /// when Main throws.
    /// </summary>
    private static (int Code, string Out, string Error) Run(params string[] args)
    {
        TextWriter stdout = Console.Out, stderr = Console.Error;
        var (o, e) = (new StringWriter(), new StringWriter());
        Console.SetOut(o);
        Console.SetError(e);
        try
        {
            return (Program.Main(args), o.ToString(), e.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    /// <summary>
    /// Splitting on '\n' with TrimEntries also strips a trailing '\r', and RemoveEmptyEntries drops
    /// blank lines, so the line counts and indexes below see only lines with text.
    /// </summary>
    private static string[] Lines(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// The empty InlineData passes no arguments at all, so a bare call must print the same usage
    /// text as --help.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("--help")]
    public void HelpListsTheCommands(params string[] args)
    {
        var (code, output, _) = Run(args);

        Assert.Equal(0, code);
        Assert.Contains("diskguard --report json|html|text [--out <file>]", output);
    }

    [Fact]
    public void VersionPrintsTheVersion()
    {
        var (code, output, _) = Run("--version");

        Assert.Equal(0, code);
        Assert.StartsWith("DiskGuard AI 1.0.0 ", output);
    }

    [Theory]
    [InlineData("--bogus")]
    [InlineData("--list", "--health")]
    [InlineData("--report", "xml")]
    [InlineData("--disk", "-1")]
    [InlineData("--list", "--out", "x.txt")]
    public void UsageErrorsGive64InTheChosenLanguage(params string[] args)
    {
        // Each bad command line runs twice, differing only in --lang: both runs must exit 64,
        // English must write nothing to stdout, and the first error line must differ between the
        // two languages.
        var english = Run([.. args, "--lang", "en"]);
        var german = Run([.. args, "--lang", "de"]);

        Assert.Equal((64, ""), (english.Code, english.Out));
        Assert.Equal(64, german.Code);
        Assert.Contains("--", english.Error);
        Assert.NotEqual(Lines(english.Error)[0], Lines(german.Error)[0]);
    }

    [Fact]
    public void ListShowsOneRowPerDrive()
    {
        var (code, output, _) = Run("--list", "--lang", "en");

        string[] lines = Lines(output);
        Assert.Equal(0, code);
        // Ten lines for the nine drives the JSON report counts leave one line that is not a drive
        // row; the checks start at lines[1], the row of disk 0.
        Assert.Equal(10, lines.Length);
        Assert.StartsWith("0  ", lines[1]);
        Assert.Contains("Samsung SSD 980 PRO 1TB", lines[1]);
        Assert.Contains("HTS541040G9AT00", lines[7]);
        Assert.Contains("K:", lines[9]);
    }

    [Fact]
    public void HealthPrintsALinePerDriveAndExitsWithTheWorstStatus()
    {
        var (code, output, _) = Run("--health", "--lang", "en");

        // The last line must end with the same number as the exit code, which HealthCode in the
        // last test also relies on.
        Assert.Equal((int)HealthExitCode.Critical, code); // the failing drive in the enclosure
        Assert.Equal(10, Lines(output).Length);
        Assert.Contains("I:  HTS541040G9AT00", output);
        Assert.EndsWith($" {code}", Lines(output)[^1]);
    }

    [Fact]
    public void JsonReportHoldsEveryDrive()
    {
        // The report exits 0 although one drive is critical, so here the health status does not
        // become the exit code; the serial comes out unmasked.
        var (code, output, _) = Run("--report", "json");

        Assert.Equal(0, code);
        JsonArray drives = JsonNode.Parse(output)!["drives"]!.AsArray();
        Assert.Equal(9, drives.Count);
        Assert.Equal("S5GXNF0R123456A", (string?)drives[0]!["serial"]);
    }

    [Theory]
    [InlineData("html", "<html")]
    [InlineData("text", "ST2000DM008-2FR102")]
    public void ReportGoesToTheOutFile(string format, string expected)
    {
        string file = Path.Combine(_machine.Folder, "report." + format);

        // With --out the report goes to the file: stdout stays empty, and stderr names the file
        // written.
        var (code, output, error) = Run("--report", format, "--out", file);

        Assert.Equal((0, ""), (code, output));
        Assert.Contains(file, error);
        Assert.Contains(expected, File.ReadAllText(file));
    }

    [Fact]
    public void OneDiskWithMaskedSerials()
    {
        // Disk 1's model is shown, but its serial is hidden by --mask-serials, and disk 0's
        // Samsung model is left out by --disk 1.
        var (code, output, _) = Run("--report", "text", "--disk", "1", "--mask-serials");

        Assert.Equal(0, code);
        Assert.Contains("ST2000DM008-2FR102", output);
        Assert.DoesNotContain("ZFL1A2B3", output);
        Assert.DoesNotContain("Samsung", output);
    }

    [Fact]
    public void NoDrivesGives5()
    {
        // A disk number that doesn't exist and a machine file saved with no disks at all both give
        // exit code 5.
        Assert.Equal(5, Run("--list", "--disk", "42").Code);

        _machine.Disks.Clear();
        _machine.Save();
        Assert.Equal(5, Run("--health").Code);
    }

    [Fact]
    public void AFailureGives70()
    {
        // Pointing the machine file at a path that doesn't exist makes the scan fail, which gives
        // 70 and an error naming that file.
        Environment.SetEnvironmentVariable("DISKGUARD_MACHINE", Path.Combine(_machine.Folder, "missing.json"));

        var (code, _, error) = Run("--list");

        Assert.Equal(70, code);
        Assert.Contains("missing.json", error);
    }

    [Fact]
    public void TheHistoryDatabaseInformsTheRating()
    {
        // The drive's HistoryKey and DisplayModel file the sample under the same drive that the
        // command line then scans.
        PhysicalDrive drive = HardwareFactory.CreateDriveService().ScanDrive(6)!;
        string before = Run("--health", "--disk", "6").Out;

        // A previous reading with fewer pending sectors makes the current count new errors.
        var paths = new AppPaths();
        Directory.CreateDirectory(paths.LocalDirectory);
        new HistoryStore(paths).RecordSample(drive.HistoryKey, drive.DisplayModel,
            new DriveSample(DateTimeOffset.Now.AddDays(-1)), new Dictionary<string, ulong> { ["current_pending_sectors"] = 1 });
        string after = Run("--health", "--disk", "6").Out;

        // The history database sits under the test machine's folder, and one older sample lowers
        // disk 6's score from 31 to 16.
        Assert.StartsWith(Path.Combine(_machine.Folder, "DiskGuardAI"), paths.HistoryDatabase);
        Assert.Contains("(31/100)", before);
        Assert.Contains("(16/100)", after);
    }

    [Fact]
    public void EditingTheMachineFileChangesHealthAndReport()
    {
        string before = Run("--health", "--disk", "1", "--lang", "en").Out;
        // Sets the raw value of attribute 5 on disk 1 to 8 and saves it, so the next runs read the
        // edited machine file.
        JsonNode reallocated = _machine.Disk(1)["ata"]!["attributes"]!.AsArray().First(a => (int)a!["id"]! == 5)!;
        reallocated["raw"] = 8;
        _machine.Save();

        var (code, output, _) = Run("--health", "--disk", "1", "--lang", "en");
        string report = Run("--report", "json", "--disk", "1").Out;

        // Disk 1 goes from exit code 0 to 1 with a Watch line; the JSON report writes id 5 as "05"
        // and raw 8 as twelve hex digits, the 48 bits of an ATA raw field.
        Assert.Equal((0, 1), (HealthCode(before), code));
        Assert.Contains("Watch", output);
        Assert.Contains("ReallocatedSectors", report);
        Assert.Equal("0x000000000008", JsonDocument.Parse(report).RootElement.GetProperty("drives")[0]
            .GetProperty("attributes").EnumerateArray().First(a => a.GetProperty("id").GetString() == "05")
            .GetProperty("rawHex").GetString());

        // Takes the last word of the last line, the exit code printed at the end of the health
        // output.
        static int HealthCode(string text) => int.Parse(Lines(text)[^1].Split(' ')[^1]);
    }
}
