using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TalroVia.Onboard.Tests;

/// <summary>Points the per-user folders at a temporary folder before any test runs.</summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "talrovia-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        // LocalApplicationData resolves to XDG_DATA_HOME only when that folder exists.
        Directory.CreateDirectory(Path.Combine(Root, "local"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
        Environment.SetEnvironmentVariable("HOME", Root);
        // An agent started before OdbcTestDatabase writes its DSN still finds it there.
        Environment.SetEnvironmentVariable("ODBCINI", OdbcTestDatabase.IniPath);
    }

    /// <summary>A fresh empty folder under the test root.</summary>
    public static string NewDir()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A JSON file's value at a dotted path ("vynePortal.username") as text; null when absent.</summary>
    public static string? JsonAt(string dir, string file, string path) =>
        path.Split('.').Aggregate(JsonNode.Parse(File.ReadAllText(Path.Combine(dir, file))), (n, k) => n?[k])?.ToString();
}
