// Stands in for the TalroVia server: its in-memory state, seeded from the --data JSON file.
using System.Security.Cryptography;
using System.Text.Json;

namespace TalroVia.Stubs.Backend;

/// <summary>
/// Everything the stand-in knows: practices, issued codes, agent tokens, sessions, uploads and
/// diagnostics reports. Callers lock the store while they read or change it.
/// </summary>
public sealed class BackendStore
{
    public sealed class Practice
    {
        public string Id { get; init; } = NewId("prc_");
        public string Name { get; init; } = "";
        public string? OwnerEmail { get; init; }
        /// <summary>The dashboard password; a trial practice has none yet.</summary>
        public string? Password { get; init; }
        /// <summary>The code this practice was last activated with.</summary>
        public string? Code { get; set; }
        /// <summary>The practice's data arrived from a different database; its agents pause until the owner rebinds.</summary>
        public bool DatabaseMismatch { get; set; }
    }

    public sealed class IssuedCode
    {
        public string Code { get; init; } = "";
        public string Status { get; set; } = "valid";
        public string CustomerName { get; init; } = "";
        public string PracticeManagementSystem { get; init; } = "";
        public string CollectorType { get; init; } = "";
        public string DataMode { get; init; } = "";
        /// <summary>The practice the code belongs to, once known.</summary>
        public string? PracticeId { get; set; }
    }

    public sealed record Session(string SessionId, string UploadId, string Code);

    /// <summary>The data file: accounts (email, password, practiceName, databaseMismatch) and issued codes.</summary>
    private sealed record Seed(List<SeedAccount>? Accounts, List<IssuedCode>? Codes);
    private sealed record SeedAccount(string Email, string Password, string PracticeName, bool DatabaseMismatch);

    public List<Practice> Practices { get; } = new();
    /// <summary>Issued codes by their normalized form (letters and digits, upper case).</summary>
    public Dictionary<string, IssuedCode> Codes { get; } = new();
    /// <summary>Agent token to practice id.</summary>
    public Dictionary<string, string> AgentTokens { get; } = new();
    public Dictionary<string, Session> Sessions { get; } = new();
    /// <summary>Uploaded payloads by upload id.</summary>
    public Dictionary<string, byte[]> Uploads { get; } = new();
    /// <summary>Diagnostics reports as received, with the practice id that sent each.</summary>
    public List<(string PracticeId, JsonElement Report)> Reports { get; } = new();

    public static BackendStore Load(string? dataFile)
    {
        var store = new BackendStore();
        if (dataFile is null) return store;
        var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(dataFile), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        foreach (var a in seed?.Accounts ?? new())
            store.Practices.Add(new Practice { Name = a.PracticeName, OwnerEmail = a.Email, Password = a.Password, DatabaseMismatch = a.DatabaseMismatch });
        foreach (var c in seed?.Codes ?? new())
            store.Codes[Normalize(c.Code)] = c;
        return store;
    }

    public static string Normalize(string? code) =>
        new string((code ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    public IssuedCode? FindCode(string? code) => Codes.GetValueOrDefault(Normalize(code));

    public Practice? PracticeByEmail(string? email) =>
        Practices.FirstOrDefault(p => string.Equals(p.OwnerEmail, email?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The practice a code belongs to; a seeded code belongs to the account with its customer name,
    /// or to a practice made for it on first use.
    /// </summary>
    public Practice PracticeFor(IssuedCode code)
    {
        var practice = Practices.FirstOrDefault(p => code.PracticeId is null ? p.Name == code.CustomerName : p.Id == code.PracticeId);
        if (practice is null) Practices.Add(practice = new Practice { Name = code.CustomerName });
        code.PracticeId = practice.Id;
        return practice;
    }

    public Practice? PracticeByToken(string? token) =>
        token is not null && AgentTokens.TryGetValue(token, out var id) ? Practices.First(p => p.Id == id) : null;

    /// <summary>A fresh 12-character activation code of letters and digits that read unambiguously.</summary>
    public static string NewCode() =>
        new(RandomNumberGenerator.GetItems<char>("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 12));

    public static string NewId(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
}
