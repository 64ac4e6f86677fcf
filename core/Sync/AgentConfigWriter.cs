using System.Text.Json;
using System.Text.Json.Nodes;
using TalroVia.Onboard.Core.Logging;
using TalroVia.Onboard.Core.Models;
using TalroVia.Onboard.Core.Provisioning;

namespace TalroVia.Onboard.Core.Sync;

/// <summary>
/// Writes the agent's config files: config.json (apiUrl, practiceId, connector, syncIntervalMin),
/// auth.json (agentToken, user, password, vynePortal, openDental, dentrixAscend) and
/// connection.json (target, dsn, server, database, host, port, dbisqlcPath). Each write reads the
/// file, changes only its own keys and keeps the rest. A null dir means the agent's usual folder.
/// </summary>
public sealed class AgentConfigWriter(IOnboardLogger logger)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Saves the API URL and agent token; null values leave what is saved.</summary>
    public void EnsureBaseConfig(string? apiUrl, string? token, string? dir)
    {
        Update(dir, "config.json", c => Set(c, "apiUrl", apiUrl));
        Update(dir, "auth.json", a => Set(a, "agentToken", token));
    }

    /// <summary>Saves the identity an activation or login handed back.</summary>
    public void WriteFromActivation(ActivationResponse activation, string? practiceId, string? dir)
    {
        Update(dir, "config.json", c => { Set(c, "apiUrl", activation.ApiUrl); Set(c, "practiceId", practiceId); });
        Update(dir, "auth.json", a => Set(a, "agentToken", activation.AgentToken));
    }

    /// <summary>Saves the Eaglesoft DSN and login; a null user or password keeps the saved one.</summary>
    public void WriteConnection(string dsn, string? dbisqlcPath, string? user, string? password, string? dir)
    {
        Update(dir, "connection.json", c =>
        {
            c["target"] = "eaglesoft";
            c["dsn"] = dsn;
            Set(c, "dbisqlcPath", dbisqlcPath);
        });
        Update(dir, "auth.json", a => { Set(a, "user", user); Set(a, "password", password); });
        SelectConnector(dir, "eaglesoft");
    }

    /// <summary>Replaces the whole connection, as a previous setup held it.</summary>
    public void WriteConnectionFull(string? target, string? dsn, string? server, string? database, string? host, int? dbPort,
        string? dbisqlcPath, string? dbUser, string? dbPassword, string? dir)
    {
        Update(dir, "connection.json", c =>
        {
            foreach (var (key, value) in new (string, JsonNode?)[]
                     { ("target", target), ("dsn", dsn), ("server", server), ("database", database), ("host", host), ("port", dbPort), ("dbisqlcPath", dbisqlcPath) })
            {
                if (value is null) c.Remove(key);
                else c[key] = value;
            }
        });
        Update(dir, "auth.json", a => { Set(a, "user", dbUser); Set(a, "password", dbPassword); });
        SelectConnector(dir, "eaglesoft");
    }

    public void WriteOpenDentalKey(string customerKey, string? developerKey, string? dir)
    {
        Update(dir, "auth.json", a =>
        {
            var od = a["openDental"] as JsonObject ?? new JsonObject();
            od["customerKey"] = customerKey;
            Set(od, "developerKey", developerKey);
            a["openDental"] = od;
        });
        SelectConnector(dir, "opendental");
    }

    public void WriteDentrixDesktop(string? dir) => SelectConnector(dir, "dentrix");

    public void WriteAscendCreds(string organizationId, string locationId, string apiKey, string? dir)
    {
        Update(dir, "auth.json", a => a["dentrixAscend"] = new JsonObject
        {
            ["organizationId"] = organizationId,
            ["locationId"] = locationId,
            ["apiKey"] = apiKey,
        });
        SelectConnector(dir, "dentrix-ascend");
    }

    /// <summary>Saves the Vyne portal login; an empty password removes it.</summary>
    public void WriteVyneCreds(string? username, string? password, string? dir) =>
        Update(dir, "auth.json", a =>
        {
            if (string.IsNullOrEmpty(password)) a.Remove("vynePortal");
            else a["vynePortal"] = new JsonObject { ["username"] = username ?? "", ["password"] = password };
        });

    public void WriteSyncInterval(int minutes, string? dir) =>
        Update(dir, "config.json", c => c["syncIntervalMin"] = minutes);

    private void SelectConnector(string? dir, string connector) =>
        Update(dir, "config.json", c => c["connector"] = connector);

    private void Update(string? dir, string file, Action<JsonObject> change)
    {
        Patch(dir, file, change);
        logger.Info("agent_config_written", file);
    }

    /// <summary>Reads a config file as a JSON object; empty when absent or unreadable.</summary>
    internal static JsonObject Read(string? dir, string file)
    {
        var path = Path.Combine(dir ?? AgentPaths.Resolve().ConfigDir, file);
        try { return File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o ? o : new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    /// <summary>Reads a config file, applies the change and writes it back.</summary>
    internal static void Patch(string? dir, string file, Action<JsonObject> change)
    {
        dir ??= AgentPaths.Resolve().ConfigDir;
        var root = Read(dir, file);
        change(root);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, file), root.ToJsonString(Json));
    }

    private static void Set(JsonObject obj, string key, string? value)
    {
        if (value is not null) obj[key] = value;
    }
}
