// Stands in for the TalroVia sync agent. It reads the config the app writes (config.json, auth.json,
// connection.json in the folder given by --config), and writes the status lines AgentSupervisor
// parses. It syncs every syncIntervalMin minutes (default 5) or when the line "sync" arrives on its
// input, and ends when its input closes. A connector without credentials is reported as
// "status NeedsManual"; for Eaglesoft it opens the ODBC data source to tell a reachable database
// from "error connection". It asks the server (whoami, with its token) whether the practice's data
// came from a different database, and then reports "status Paused" instead of syncing. Its "sync"
// reads nothing and sends nothing.
using System.Data.Odbc;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

var configDir = args.SkipWhile(a => a != "--config").Skip(1).FirstOrDefault() ?? "config";
var versionFile = new[] { AppContext.BaseDirectory, Environment.CurrentDirectory }
    .Select(d => Path.Combine(d, "version.txt")).FirstOrDefault(File.Exists);
if (versionFile is not null) Console.WriteLine("version " + File.ReadAllText(versionFile).Trim());

var wake = new SemaphoreSlim(0);
var inputClosed = false;
new Thread(() =>
{
    string? line;
    while ((line = Console.ReadLine()) is not null)
        if (line.Trim() == "sync") wake.Release();
    inputClosed = true;
    wake.Release();
}) { IsBackground = true }.Start();

while (!inputClosed)
{
    var config = Load("config.json");
    var auth = Load("auth.json");
    var connection = Load("connection.json");
    Console.WriteLine("vyne " + (auth["vynePortal"] is not JsonObject vyne ? "NotConfigured"
        : string.IsNullOrEmpty(Text(vyne, "password")) ? "Pending" : "Connected"));

    var connector = Text(config, "connector") ?? "eaglesoft";
    var missing = connector switch
    {
        "eaglesoft" when Text(connection, "dsn") is null || Text(auth, "password") is null =>
            "Enter your Eaglesoft database password to finish connecting.",
        "opendental" when (auth["openDental"] as JsonObject is not { } od || Text(od, "customerKey") is null) =>
            "Add your Open Dental API key to finish connecting.",
        "dentrix-ascend" when (auth["dentrixAscend"] as JsonObject is not { } da
                               || Text(da, "organizationId") is null || Text(da, "locationId") is null || Text(da, "apiKey") is null) =>
            "Add your Dentrix Ascend organization, location and API key to finish connecting.",
        _ => null,
    };

    if (missing is not null)
    {
        Console.WriteLine("status NeedsManual " + missing);
    }
    else if (DatabaseMismatch(config, auth))
    {
        Console.WriteLine("status Paused This computer's database doesn't match your TalroVia practice.");
    }
    else
    {
        Console.WriteLine("status Connecting");
        var error = connector == "eaglesoft" ? OpenDsn(connection, auth) : null;
        if (error is not null)
        {
            Console.WriteLine("error connection " + error);
        }
        else
        {
            Console.WriteLine("status Syncing");
            foreach (var (p, step) in new[] { (0.25, "Reading patients…"), (0.5, "Reading appointments…"), (0.75, "Reading claims…"), (1.0, "Sending to TalroVia…") })
                Console.WriteLine(FormattableString.Invariant($"progress {p} {step}"));
            Console.WriteLine("synced " + DateTimeOffset.UtcNow.ToString("O"));
        }
    }

    var interval = int.TryParse(Text(config, "syncIntervalMin"), out var min) && min > 0 ? min : 5;
    wake.Wait(TimeSpan.FromMinutes(interval));
}

JsonObject Load(string file)
{
    try { return JsonNode.Parse(File.ReadAllText(Path.Combine(configDir, file))) as JsonObject ?? new(); }
    catch (Exception) { return new(); }
}

static string? Text(JsonObject obj, string key) => obj[key]?.ToString() is { Length: > 0 } s ? s : null;

static bool DatabaseMismatch(JsonObject config, JsonObject auth)
{
    if (Text(config, "apiUrl") is not { } api || Text(auth, "agentToken") is not { } token) return false;
    try
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var whoami = JsonNode.Parse(http.GetStringAsync(api.TrimEnd('/') + "/agent/v1/whoami").Result);
        return whoami?["databaseMismatch"]?.GetValue<bool>() == true;
    }
    catch (Exception)
    {
        return false;
    }
}

static string? OpenDsn(JsonObject connection, JsonObject auth)
{
    try
    {
        var builder = new OdbcConnectionStringBuilder { Dsn = Text(connection, "dsn") };
        builder["UID"] = Text(auth, "user") ?? "dba";
        builder["PWD"] = Text(auth, "password");
        using var db = new OdbcConnection(builder.ConnectionString);
        db.Open();
        return null;
    }
    catch (Exception ex)
    {
        return ex.Message.ReplaceLineEndings(" ");
    }
}
