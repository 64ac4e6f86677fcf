using System;
using System.Linq;
using System.Reflection;

namespace TalroVia.Onboard.App;

/// <summary>
/// Production defaults; override via environment variables for local testing.
/// </summary>
public sealed class AppConfig
{
    /// <summary>
    /// This default only applies to direct construction; FromEnvironment always sets it from the
    /// assembly.
    /// </summary>
    public string AppVersion { get; init; } = "1.0.0";

    /// <summary>
    /// Build commit identity, read from TALROVIA_ONBOARD_COMMIT.
    /// </summary>
    public string? GitCommit { get; init; }
    public bool Mock { get; init; }
    public string BackendBaseUrl { get; init; } = "https://talrovia.com";
    public string Environment { get; init; } = "production";
    public string SupportEmail { get; init; } = "onboarding@talrovia.com";

    /// <summary>Remote JSON describing the latest available updates.
    /// Override via <c>TALROVIA_SYNC_MANIFEST</c>.</summary>
    public string UpdateManifestUrl { get; init; } = "https://talrovia.com/downloads/version.json";

    public static AppConfig FromEnvironment(string[] args)
    {
        // The arguments match case-insensitively. The environment variable must be exactly "1" or
        // "true".
        var mock = args.Any(a => string.Equals(a, "--mock", StringComparison.OrdinalIgnoreCase)
                                 || string.Equals(a, "--demo", StringComparison.OrdinalIgnoreCase))
                   || System.Environment.GetEnvironmentVariable("TALROVIA_ONBOARD_MOCK") is "1" or "true";

        var backend = System.Environment.GetEnvironmentVariable("TALROVIA_ONBOARD_BACKEND");
        var gitCommit = System.Environment.GetEnvironmentVariable("TALROVIA_ONBOARD_COMMIT");
        // An explicit TALROVIA_ONBOARD_ENV wins even in mock mode. Otherwise mock runs report
        // "demo".
        var env = System.Environment.GetEnvironmentVariable("TALROVIA_ONBOARD_ENV") ?? (mock ? "demo" : "production");
        var manifest = System.Environment.GetEnvironmentVariable("TALROVIA_SYNC_MANIFEST");

        // The app's own version is the AssemblyInformationalVersion without its '+' build-metadata
        // suffix; 1.0.0 when the attribute is absent.
        var assemblyInfo = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "1.0.0";
        // plus > 0 means a leading '+' at index 0 is kept as is. For example, 2.3.1+abc123 becomes
        // 2.3.1.
        var plus = assemblyInfo.IndexOf('+');
        if (plus > 0)
        {
            assemblyInfo = assemblyInfo.Substring(0, plus);
        }

        // Empty or whitespace overrides fall back to the production URLs. The backend loses
        // trailing slashes, and the manifest is trimmed of whitespace.
        return new AppConfig
        {
            Mock = mock,
            AppVersion = assemblyInfo,
            GitCommit = gitCommit,
            Environment = env,
            BackendBaseUrl = string.IsNullOrWhiteSpace(backend) ? "https://talrovia.com" : backend.TrimEnd('/'),
            UpdateManifestUrl = string.IsNullOrWhiteSpace(manifest)
                ? "https://talrovia.com/downloads/version.json"
                : manifest.Trim()
        };
    }
}
