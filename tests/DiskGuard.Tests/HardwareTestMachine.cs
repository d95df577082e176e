/*
 * A copy of stubs/machine.json that a test may change before the stand-in reads it: it is written
 * to a temporary folder, DISKGUARD_MACHINE points at it, and the per-user folders (settings,
 * history) point into the same folder so that nothing of the user's leaks in. Tests that use it
 * share one collection that never runs in parallel, since the environment is process-wide.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using DiskGuard.Hardware;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DiskGuard.Tests;

[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class SimulatedMachineCollection
{
    public const string Name = "Simulated machine";
}

internal sealed class TestMachine : IDisposable
{
    private static readonly string[] Variables = ["DISKGUARD_MACHINE", "XDG_CONFIG_HOME", "XDG_DATA_HOME"];

    /// <summary>The default machine file the Hardware build points at.</summary>
    public static readonly string DefaultPath = typeof(DriveService).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "DiskGuardMachine").Value!;

    public string Folder { get; } = Directory.CreateTempSubdirectory("diskguard-hw-").FullName;

    public JsonNode Root { get; } = JsonNode.Parse(File.ReadAllText(DefaultPath),
        documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!;

    public TestMachine()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        Save();
    }

    public JsonArray Disks => Root["disks"]!.AsArray();

    public JsonNode Disk(int number) => Disks.First(d => (int)d!["number"]! == number)!;

    /// <summary>Writes the machine as it now stands; each save goes to a new file, so the stand-in reads it again.</summary>
    public TestMachine Save()
    {
        string path = Path.Combine(Folder, $"machine-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, Root.ToJsonString());
        Environment.SetEnvironmentVariable("DISKGUARD_MACHINE", path);
        return this;
    }

    public void Dispose()
    {
        foreach (string variable in Variables)
            Environment.SetEnvironmentVariable(variable, null);
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
