using System.Text.Json.Nodes;

namespace TalroVia.Onboard.Core.Provisioning;

/// <summary>
/// Finds a previous TalroVia setup on this computer, so a reinstall can reconnect without asking
/// for the database password again.
/// </summary>
public static class ExistingAgentConfig
{
    /// <summary>
    /// The current config folder's connection when it holds one with its saved password, else the
    /// first old install folder (TalroVia or telriria) that does; null when there is none.
    /// </summary>
    public static ExistingConfig? Find(string? configDir)
    {
        if (!string.IsNullOrEmpty(configDir) && Read(configDir) is { DbPassword: not null } current) return current;

        var bases = new[]
        {
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
        }.Select(Environment.GetFolderPath).Where(b => b.Length > 0);
        return bases
            .SelectMany(b => new[] { "TalroVia", "telriria" }.Select(n => Path.Combine(b, n)))
            .SelectMany(f => new[] { f, Path.Combine(f, "Agent") })
            .Select(FromFolder)
            .FirstOrDefault(c => c?.DbPassword is not null);
    }

    /// <summary>The connection saved in folder/config, or null when absent or unreadable.</summary>
    public static ExistingConfig? FromFolder(string folder) => Read(Path.Combine(folder, "config"));

    private static ExistingConfig? Read(string configDir)
    {
        var conn = Load(Path.Combine(configDir, "connection.json"));
        if (conn is null || (Text(conn, "dsn") ?? Text(conn, "server") ?? Text(conn, "host")) is null) return null;
        var auth = Load(Path.Combine(configDir, "auth.json"));
        return new ExistingConfig
        {
            Target = Text(conn, "target"),
            Dsn = Text(conn, "dsn"),
            Server = Text(conn, "server"),
            Database = Text(conn, "database"),
            Host = Text(conn, "host"),
            DbPort = int.TryParse(Text(conn, "port"), out var port) ? port : null,
            DbisqlcPath = Text(conn, "dbisqlcPath"),
            DbUser = auth is null ? null : Text(auth, "user"),
            DbPassword = auth is null ? null : Text(auth, "password"),
        };
    }

    private static JsonObject? Load(string path)
    {
        try { return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null; }
        catch (Exception) { return null; }
    }

    private static string? Text(JsonObject obj, string key) =>
        obj[key]?.ToString() is { Length: > 0 } s && !string.IsNullOrWhiteSpace(s) ? s : null;
}
