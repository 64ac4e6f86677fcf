/*
 * Runs the backend server in-process for tests. StartAsync writes a JSON data file with one
 * account and three activation codes, in the statuses valid, consumed and blocked. It then builds
 * the app through BackendStub.Build and records the bound address in BaseUrl. The credential and
 * code properties return the same constants written to that file, so tests compare against the
 * seeded data. Store resolves the running app's BackendStore from its service container, so it
 * works only after StartAsync; DisposeAsync stops the app and then disposes it.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TalroVia.Stubs.Backend;

namespace TalroVia.Onboard.Tests;

/// <summary>
/// The TalroVia server stand-in, started in-process on a free loopback port over a small data
/// file: one account and three issued codes (valid, consumed, blocked).
/// </summary>
sealed class BackendServer : IAsyncDisposable
{
    private WebApplication _app = null!;

    private BackendServer() { }

    public string BaseUrl { get; private set; } = "";
    public BackendStore Store => _app.Services.GetRequiredService<BackendStore>();
    public string PracticeName => "Maple Dental";
    public string OwnerEmail => "owner@practice.test";
    public string OwnerPassword => "maple-dashboard-7";
    public string ValidCode => "MAPLE7K2Q9XR";
    public string ConsumedCode => "MAPLE3H8W4NC";
    public string BlockedCode => "MAPLE5T6B2LD";

    /// <summary>Starts the stand-in; <paramref name="updatesDir"/> is served under /downloads.</summary>
    public static async Task<BackendServer> StartAsync(string? updatesDir = null)
    {
        var dir = TestEnvironment.NewDir();
        var data = Path.Combine(dir, "backend.json");
        var server = new BackendServer();
        // Every seeded code shares the practice name and collector fields; only the code and its
        // status differ.
        object Code(string code, string status) => new
        {
            code, status, customerName = server.PracticeName, practiceManagementSystem = "Eaglesoft",
            collectorType = "eaglesoft", dataMode = "schema-only",
        };
        File.WriteAllText(data, JsonSerializer.Serialize(new
        {
            accounts = new[] { new { email = server.OwnerEmail, password = server.OwnerPassword, practiceName = server.PracticeName } },
            codes = new[] { Code(server.ValidCode, "valid"), Code(server.ConsumedCode, "consumed"), Code(server.BlockedCode, "blocked") },
        }));
        // Port 0 lets the OS choose a free port, so the real address is read back from Urls after
        // start and its trailing slash is trimmed.
        var args = new List<string> { "--urls", "http://127.0.0.1:0", "--data", data };
        // The updates folder is passed only when given; without it nothing is served under
        // /downloads.
        if (updatesDir is not null) args.AddRange(["--updates", updatesDir]);
        server._app = BackendStub.Build(args.ToArray());
        await server._app.StartAsync();
        server.BaseUrl = server._app.Urls.First().TrimEnd('/');
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
