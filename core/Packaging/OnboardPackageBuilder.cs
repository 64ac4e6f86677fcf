using System.IO.Compression;
using System.Text;
using System.Text.Json;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.Util;

namespace TalroVia.Onboard.Core.Packaging;

/// <summary>
/// Zips what the scan learned (consent, diagnostics, schema summary, the safe log lines) with a
/// manifest of their hashes, into a temporary file ready to upload.
/// </summary>
public sealed class OnboardPackageBuilder
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly IOnboardLogger _logger;

    public OnboardPackageBuilder(IOnboardLogger logger) => _logger = logger;

    public async Task<OnboardPackage> BuildAsync(OnboardSessionState session, PackageOptions options)
    {
        var entries = new Dictionary<string, byte[]>
        {
            ["consent.json"] = JsonSerializer.SerializeToUtf8Bytes(session.Consent, Json),
            ["diagnostics.json"] = JsonSerializer.SerializeToUtf8Bytes(session.Diagnostics, Json),
            ["schema.json"] = JsonSerializer.SerializeToUtf8Bytes(session.Collector?.Schema, Json),
            // One JSON string per line: the entry's plain line, which never holds a secret.
            ["log.jsonl"] = Encoding.UTF8.GetBytes(string.Concat(_logger.Entries.Select(e => JsonSerializer.Serialize(e.ToLine()) + "\n"))),
        };
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            appVersion = options.AppVersion,
            gitCommit = options.GitCommit,
            createdAtUtc = DateTimeOffset.UtcNow,
            files = entries.ToDictionary(e => e.Key, e => Hashing.Sha256Hex(e.Value)),
        }, Json);
        entries["manifest.json"] = manifest;

        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, bytes) in entries)
            {
                await using var s = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                await s.WriteAsync(bytes);
            }
        }

        var path = Path.Combine(Path.GetTempPath(), $"talrovia-onboard-{Guid.NewGuid():N}.zip");
        await File.WriteAllBytesAsync(path, buffer.ToArray());
        var package = new OnboardPackage
        {
            FilePath = path,
            PayloadSize = new FileInfo(path).Length,
            PayloadHash = Hashing.Sha256File(path),
            ManifestHash = Hashing.Sha256Hex(manifest),
        };
        _logger.Info("package_written", $"bytes={package.PayloadSize}");
        return package;
    }

    /// <summary>Deletes the package file; a file that cannot be deleted is left for the system's temp cleanup.</summary>
    public void Cleanup(OnboardPackage package)
    {
        try
        {
            File.Delete(package.FilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.Warn("package_cleanup_failed", ex.GetType().Name);
        }
    }
}
