/*
 * Tests three scan outputs directly: diagnostics reported to a progress sink as each check ends,
 * the upload package zip with its manifest hashes, and the receipt saved as text and HTML. Each
 * test builds Core services itself with test inputs, namely a raw TCP listener in place of the
 * backend, a mock collector and a hand-built session. Results are compared against hashes, sizes
 * and strings computed independently here.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using TalroVia.Onboard.Core.Collectors;
using TalroVia.Onboard.Core.Diagnostics;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.Packaging;
using TalroVia.Onboard.Core.Receipts;
using TalroVia.Onboard.Core.Util;
using Xunit;

namespace TalroVia.Onboard.Tests;

public class ScanOutputsTests
{
    [Fact]
    public async Task DiagnosticsReportEachCheckAsItFinishes()
    {
        // An unseeded DSN still counts as an existing data source for the data source check.
        using var db = new OdbcTestDatabase(seed: false);
        // Port 0 lets the system pick a free port, read back from the endpoint below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        var progress = new Collect<DiagnosticCheck>();
        var reportedBeforeAnswer = -1;
        // A one-shot server: it records how many checks were reported when the backend connection
        // arrives, reads only the request line and answers 503.
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            reportedBeforeAnswer = progress.Items.Count;
            var stream = client.GetStream();
            await new StreamReader(stream).ReadLineAsync();
            await stream.WriteAsync("HTTP/1.1 503 Service Unavailable\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
        });
        var service = new SystemDiagnosticsService(new HttpClient(), new NullOnboardLogger());

        var report = await service.RunAsync(new DiagnosticsOptions { BackendBaseUrl = url }, progress);
        await server;
        listener.Stop();

        Assert.Equal(report.Checks, progress.Items);
        // All checks but the last were reported before the backend connected, so progress arrives
        // per check and the reachability check runs last.
        Assert.Equal(report.Checks.Count - 1, reportedBeforeAnswer);
        Assert.Equal(CheckStatus.Passed, report.Checks.Single(c => c.Name == "Eaglesoft data source").Status);
        // Even a 503 answer counts as reachable, so the last check passes.
        Assert.Equal(CheckStatus.Passed, report.Checks.Last().Status);

        // The listener is gone: no answer is a warning, not a failure of the run.
        var offline = await service.RunAsync(new DiagnosticsOptions { BackendBaseUrl = url }, new Collect<DiagnosticCheck>());
        Assert.Equal(CheckStatus.Warning, offline.Checks.Last().Status);
    }

    [Fact]
    public async Task PackageHashesAndSizeMatchItsFileAndCleanupRemovesIt()
    {
        // File logging is off; the entry logged below still ends up in the package's log.jsonl.
        var logger = new JsonlOnboardLogger("1.2.3", fileLoggingEnabled: false);
        logger.Info("schema_collection_started", "tables=6");
        var session = new OnboardSessionState
        {
            Consent = new ConsentRecord { AuthorizeUpload = true, OnboardCodeMasked = "ABCD-****" },
            Diagnostics = new DiagnosticsReport { AppVersion = "1.2.3" },
            Collector = await new CollectorFactory(logger, mock: true).Create("eaglesoft").CollectAsync(new CollectorOptions(), new Collect<string>()),
        };
        var builder = new OnboardPackageBuilder(logger);

        var pkg = await builder.BuildAsync(session, new PackageOptions { AppVersion = "1.2.3", GitCommit = "abc123" });

        // Size and hash describe the finished zip file on disk.
        Assert.Equal(new FileInfo(pkg.FilePath).Length, pkg.PayloadSize);
        Assert.Equal(Hashing.Sha256File(pkg.FilePath), pkg.PayloadHash);
        using (var zip = ZipFile.OpenRead(pkg.FilePath))
        {
            byte[] Read(string name) { using var ms = new MemoryStream(); zip.GetEntry(name)!.Open().CopyTo(ms); return ms.ToArray(); }
            var manifestBytes = Read("manifest.json");
            // The manifest hash is taken over the entry's raw bytes.
            Assert.Equal(Hashing.Sha256Hex(manifestBytes), pkg.ManifestHash);
            var manifest = JsonDocument.Parse(manifestBytes).RootElement;
            Assert.Equal("abc123", manifest.GetProperty("gitCommit").GetString());
            var files = manifest.GetProperty("files").EnumerateObject().ToList();
            // Files are listed in this fixed order, each mapped to the SHA-256 of that entry.
            Assert.Equal(new[] { "consent.json", "diagnostics.json", "schema.json", "log.jsonl" }, files.Select(f => f.Name));
            Assert.All(files, f => Assert.Equal(Hashing.Sha256Hex(Read(f.Name)), f.Value.GetString()));
            Assert.Equal(6, JsonDocument.Parse(Read("schema.json")).RootElement.GetProperty("tableCount").GetInt32());
            var log = new StreamReader(new MemoryStream(Read("log.jsonl"))).ReadLine()!;
            // Each log line is a JSON string whose text ends with level, event and detail.
            Assert.EndsWith("info schema_collection_started tables=6", JsonSerializer.Deserialize<string>(log));
        }

        // Cleanup deletes the zip built above.
        builder.Cleanup(pkg);
        Assert.False(File.Exists(pkg.FilePath));
    }

    [Fact]
    public async Task ReceiptHoldsPracticeMaskedCodeAndConfirmationAsTextAndHtml()
    {
        var session = new OnboardSessionState
        {
            OnboardCodeRaw = "ABCD-EFGH-IJKL",
            Validation = new ValidateCodeResponse { CustomerName = "Smile & Co <Dental>" },
            Complete = new CompleteSessionResponse { ConfirmationId = "CONF-7781", CompletedAt = "2024-01-05T14:30:00Z" },
        };
        var receipt = new ReceiptService().Build(session);
        var dir = TestEnvironment.NewDir();

        await new ReceiptService().SaveAsync(receipt, Path.Combine(dir, "r.txt"), ReceiptFormat.Text);
        await new ReceiptService().SaveAsync(receipt, Path.Combine(dir, "r.html"), ReceiptFormat.Html);

        var text = File.ReadAllText(Path.Combine(dir, "r.txt"));
        var html = File.ReadAllText(Path.Combine(dir, "r.html"));
        // Text keeps the name as typed and masks every group of the code but the first.
        foreach (var s in new[] { "Smile & Co <Dental>", "ABCD-****-****", "CONF-7781" }) Assert.Contains(s, text);
        // The HTML escapes the name's ampersand and angle brackets.
        foreach (var s in new[] { "Smile &amp; Co &lt;Dental&gt;", "ABCD-****-****", "CONF-7781" }) Assert.Contains(s, html);
        Assert.DoesNotContain("<Dental>", html);
        // The unmasked middle group never appears in either file.
        Assert.DoesNotContain("EFGH", text + html);
    }
}
