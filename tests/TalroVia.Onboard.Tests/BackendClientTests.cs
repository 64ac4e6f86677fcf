/*
 * Exercises HttpBackendClient, PresignedUploadService and DiagnosticsReporter against an
 * in-process backend started by BackendServer, whose Store is the in-memory BackendStore. The
 * tests cover how refusals come back, uploading and completing a setup session, and the token
 * check on diagnostics reports. Each test starts its own server.
 */
using TalroVia.Onboard.Core.Backend;
using TalroVia.Onboard.Core.Contracts;
using TalroVia.Onboard.Core.Diagnostics;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.Upload;
using TalroVia.Onboard.Core.Util;
using Xunit;

namespace TalroVia.Onboard.Tests;

public class BackendClientTests
{
    /// <summary>
    /// One HttpClient is shared by every test and by the upload service; the clients differ only in
    /// their base URL.
    /// </summary>
    private static readonly HttpClient Http = new();

    private static HttpBackendClient Client(BackendServer s) => new(Http, s.BaseUrl, new NullOnboardLogger());

    [Fact]
    public async Task Rejections_come_back_with_the_servers_message()
    {
        await using var server = await BackendServer.StartAsync();
        var client = Client(server);

        var signup = await client.TrialSignupAsync(new() { PracticeName = "Again", Email = server.OwnerEmail });
        Assert.False(signup.Ok);
        Assert.Contains("already", signup.Error);
        var activation = await client.ActivateAsync(new() { Code = "ZZZZ9999ZZZZ" });
        Assert.False(activation.Ok);
        Assert.False(string.IsNullOrEmpty(activation.Error));
        var login = await client.AgentLoginAsync(new() { Email = server.OwnerEmail, Password = "wrong" });
        Assert.False(login.Ok);
        Assert.Null(login.AgentToken);
        Assert.False(string.IsNullOrEmpty(login.Error));
        var rebind = await client.AgentRebindAsync(new() { Email = server.OwnerEmail, Password = "wrong" });
        Assert.False(rebind.Ok);
        Assert.False(string.IsNullOrEmpty(rebind.Error));

        var blocked = await client.ValidateCodeAsync(new() { OnboardCode = server.BlockedCode });
        Assert.False(blocked.Valid);
        Assert.True(CodeStatuses.IsBlocked(blocked.CodeStatus));
        Assert.False(string.IsNullOrEmpty(blocked.Message));
        var consumed = await client.ValidateCodeAsync(new() { OnboardCode = server.ConsumedCode });
        Assert.True(CodeStatuses.IsConsumed(consumed.CodeStatus));
        var unknown = await client.ValidateCodeAsync(new() { OnboardCode = "ZZZZ9999ZZZZ" });
        Assert.Equal("unknown", unknown.CodeStatus);
    }

    [Fact]
    public async Task Upload_arrives_intact_and_completion_consumes_the_code()
    {
        await using var server = await BackendServer.StartAsync();
        var client = Client(server);
        var validation = await client.ValidateCodeAsync(new() { OnboardCode = server.ValidCode });
        Assert.True(validation.Valid);
        Assert.Equal(("Maple Dental", "eaglesoft", "schema-only"), (validation.CustomerName, validation.CollectorType, validation.DataMode));

        // 200,000 random bytes make a payload whose size and SHA-256 the server checks against the
        // completion request.
        var bytes = new byte[200_000];
        Random.Shared.NextBytes(bytes);
        var path = Path.Combine(TestEnvironment.NewDir(), "package.zip");
        File.WriteAllBytes(path, bytes);
        var package = new OnboardPackage { FilePath = path, PayloadSize = bytes.Length, PayloadHash = Hashing.Sha256Hex(bytes) };
        // The start response carries the upload URL that the upload service PUTs to on the same
        // server.
        var start = await client.StartSessionAsync(new() { OnboardCode = server.ValidCode, Token = validation.Token, PayloadSize = bytes.Length });
        var progress = new List<double>();
        // The last progress report must be exactly 1.0 once the whole file is sent.
        await new PresignedUploadService(Http, new NullOnboardLogger()).UploadAsync(package, start, new SyncProgress(progress.Add));
        Assert.Equal(1.0, progress[^1]);

        CompleteSessionRequest Complete(string hash) => new() { SessionId = start.SessionId, UploadId = start.UploadId, PayloadHash = hash, PayloadSize = bytes.Length, Status = "uploaded" };
        // The size matches but the hash is that of the text "other", so the server refuses with
        // 400 and, unlike the refusals above, the client throws BackendException. The failed
        // attempt leaves the code valid, so the next call with the right hash succeeds and only
        // that call consumes the code.
        await Assert.ThrowsAsync<BackendException>(() => client.CompleteSessionAsync(Complete(Hashing.Sha256Hex("other"))));
        var done = await client.CompleteSessionAsync(Complete(package.PayloadHash));
        Assert.False(string.IsNullOrEmpty(done.ConfirmationId));
        // CompletedAt is a round-trip timestamp taken at completion, so it must fall within the
        // last minute.
        Assert.InRange(DateTimeOffset.Parse(done.CompletedAt!), DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow);
        Assert.True(CodeStatuses.IsConsumed((await client.ValidateCodeAsync(new() { OnboardCode = server.ValidCode })).CodeStatus));
    }

    [Fact]
    public async Task Diagnostics_report_is_refused_with_a_bad_token_and_stored_with_a_good_one()
    {
        await using var server = await BackendServer.StartAsync();
        var activation = await Client(server).ActivateAsync(new() { Code = server.ValidCode });
        // The positional arguments put "Synced" in as the status and 15 as the sync interval, and
        // the stored report must carry them under status and syncIntervalMin.
        DiagnosticsReporter.Input Input(string token) => new(server.BaseUrl, token, "1.0.0", null, null, "Synced", "All good", null, null, "NotConfigured", 15, ["line one"]);
        var reporter = new DiagnosticsReporter(new NullOnboardLogger());

        // An unknown bearer token gets 401 from the diagnostics endpoint, which SubmitAsync
        // reports as false instead of throwing, and nothing is stored.
        Assert.False(await reporter.SubmitAsync(Input("not-a-token")));
        Assert.Empty(server.Store.Reports);
        Assert.True(await reporter.SubmitAsync(Input(activation.AgentToken!)));
        var report = Assert.Single(server.Store.Reports).Report;
        Assert.Equal("Synced", report.GetProperty("status").GetString());
        Assert.Equal(15, report.GetProperty("syncIntervalMin").GetInt32());
    }

    /// <summary>
    /// Calls back synchronously on the reporting thread, unlike Progress&lt;T&gt;, which posts
    /// through the captured SynchronizationContext or the thread pool, so progress[^1] is already
    /// final when UploadAsync completes.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
