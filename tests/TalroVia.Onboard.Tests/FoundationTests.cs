/*
 * Unit tests for the state store, code masking, preview-code detection, the machine fingerprint
 * and the JSON-lines logger. The state and logger tests use the real per-user paths. The state
 * tests therefore delete the state file before and after, and the logger test keeps only log lines
 * with its own session id, ignoring lines left by other runs.
 */
using System.Text.Json;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.State;
using TalroVia.Onboard.Core.Util;
using Xunit;

namespace TalroVia.Onboard.Tests;

public class FoundationTests
{
    [Fact]
    public void State_round_trips_and_an_unreadable_file_reads_as_no_state()
    {
        var store = new OnboardStateStore();
        // Starting with no file, Load returns null.
        if (File.Exists(OnboardStateStore.DefaultPath())) File.Delete(OnboardStateStore.DefaultPath());
        Assert.Null(store.Load());

        store.Save(new OnboardState { AgentToken = "tok", PracticeName = "Bright Smile", AutoStartInitialized = true });
        var loaded = store.Load();
        Assert.NotNull(loaded);
        Assert.True(loaded!.IsActivated);
        Assert.Equal("Bright Smile", loaded.PracticeName);
        Assert.True(loaded.AutoStartInitialized);
        // IsActivated needs a non-blank token, so a single space counts as not activated.
        Assert.False((loaded with { AgentToken = " " }).IsActivated);

        // A corrupt file reads as null rather than throwing, and is then removed.
        File.WriteAllText(OnboardStateStore.DefaultPath(), "{ not json");
        Assert.Null(store.Load());
        File.Delete(OnboardStateStore.DefaultPath());
    }

    [Fact]
    public void Codes_are_masked_and_preview_codes_recognised()
    {
        // MaskCode upper-cases the code and keeps its first four characters, masking the other two
        // groups; input with or without dashes gives the same result.
        Assert.Equal("ABCD-****-****", Hashing.MaskCode("abcd-efgh-ijkl"));
        Assert.Equal("ABCD-****-****", Hashing.MaskCode("ABCDEFGHIJKL"));
        Assert.True(PreviewCodes.IsPreview("demo-1234-5678"));
        Assert.False(PreviewCodes.IsPreview("ABCD-1234-5678"));
        // The fingerprint must be the same on every call.
        Assert.Equal(MachineFingerprint.Compute(), MachineFingerprint.Compute());
    }

    [Fact]
    public void Logger_keeps_entries_and_appends_json_lines()
    {
        var logger = new JsonlOnboardLogger("1.2.3", fileLoggingEnabled: true) { SessionId = "s-1" };
        logger.Info("consent_accepted", "ABCD-****-****");
        logger.Error("onboard_failed");

        Assert.Equal(new[] { "consent_accepted", "onboard_failed" }, logger.Entries.Select(e => e.Event));
        Assert.EndsWith("info consent_accepted ABCD-****-****", logger.Entries[0].ToLine());

        // Lines are read back from the logs folder under LocalApplicationData; each line parses as
        // one JSON object carrying sessionId, level and appVersion.
        var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalroVia", "Sync", "logs");
        var lines = Directory.GetFiles(logs, "*.jsonl").SelectMany(File.ReadAllLines)
            .Select(l => JsonDocument.Parse(l).RootElement).Where(e => e.GetProperty("sessionId").GetString() == "s-1").ToList();
        Assert.Equal(2, lines.Count);
        Assert.Equal("error", lines[1].GetProperty("level").GetString());
        Assert.Equal("1.2.3", lines[1].GetProperty("appVersion").GetString());
    }
}
