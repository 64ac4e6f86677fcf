using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Provisioning;
using TalroVia.Onboard.Core.Sync;
using TalroVia.Onboard.Core.Util;

namespace TalroVia.Onboard.Core.Updates;

/// <summary>
/// Checks the update manifest, <c>{"agent": {version, url, sha256, notes}, "shell": {...}}</c>,
/// against the running app and the installed agent, and applies what is newer. Every download
/// is checked against its SHA-256 before anything is replaced or run.
/// </summary>
public sealed class UpdateService(HttpClient http, AgentPaths paths, IOnboardLogger logger, string manifestUrl, string appVersion)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private sealed record Manifest(UpdateItem? Agent, UpdateItem? Shell);

    public async Task<UpdatePlan> CheckAsync()
    {
        var manifest = await http.GetFromJsonAsync<Manifest>(manifestUrl, Json).ConfigureAwait(false);
        return new UpdatePlan(Newer(manifest?.Agent, paths.Version), Newer(manifest?.Shell, appVersion));
    }

    /// <summary>
    /// Downloads and verifies the agent, then pauses it, unpacks the new files over its folder
    /// (never its config) and starts it again if it was running. A wrong hash throws before
    /// anything changes.
    /// </summary>
    public async Task ApplyAgentUpdateAsync(UpdateItem item, AgentSupervisor supervisor)
    {
        var bytes = await http.GetByteArrayAsync(item.Url).ConfigureAwait(false);
        if (!string.Equals(Hashing.Sha256Hex(bytes), item.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The agent download does not match its checksum.");

        var wasRunning = supervisor.Status != SyncStatus.NotRunning;
        supervisor.BeginUpdate("Updating the sync engine. Syncing is paused for a moment.");
        try
        {
            supervisor.ReportUpdateProgress(0.5, "Installing the sync engine…");
            supervisor.Stop();
            using var zip = new ZipArchive(new MemoryStream(bytes));
            foreach (var entry in zip.Entries)
            {
                if (entry.FullName.StartsWith("config/", StringComparison.OrdinalIgnoreCase) || entry.Name.Length == 0) continue;
                var target = Path.Combine(paths.Root, entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
            logger.Info("update_applied", "agent " + item.Version);
        }
        finally
        {
            supervisor.EndUpdate();
            if (wasRunning) supervisor.Start();
        }
    }

    /// <summary>
    /// Downloads and verifies the app's installer, starts it and calls relaunch; false when any
    /// of that could not be done.
    /// </summary>
    public async Task<bool> ApplyShellUpdateAsync(UpdateItem item, Action relaunch, IProgress<double> progress)
    {
        try
        {
            var file = Path.Combine(Path.GetTempPath(), $"TalroVia-Sync-Setup-{item.Version}.exe");
            using (var response = await http.GetAsync(item.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                await using var target = File.Create(file);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                    done += read;
                    if (total > 0) progress.Report((double)done / total.Value);
                }
            }
            if (!string.Equals(Hashing.Sha256File(file), item.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(file);
                logger.Warn("update_failed", "shell checksum mismatch");
                return false;
            }
            Process.Start(new ProcessStartInfo(file, "/SILENT") { UseShellExecute = true });
            logger.Info("update_applied", "shell " + item.Version);
            relaunch();
            return true;
        }
        catch (Exception ex)
        {
            logger.Warn("update_failed", ex.GetType().Name);
            return false;
        }
    }

    /// <summary>The item when its version is newer than current; an unknown current counts as older.</summary>
    private static UpdateItem? Newer(UpdateItem? item, string? current)
    {
        if (item is null || !System.Version.TryParse(item.Version, out var offered)) return null;
        return System.Version.TryParse(current, out var running) && Full(running) >= Full(offered) ? null : item;
    }

    // 1.2 and 1.2.0 are the same version.
    private static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
