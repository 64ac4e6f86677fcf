using System.Text.Json;

namespace TalroVia.Onboard.Core.State;

/// <summary>Reads and writes <see cref="OnboardState"/> as JSON under the user's local app data.</summary>
public sealed class OnboardStateStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string DefaultPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalroVia", "Sync", "state.json");

    /// <summary>The saved state, or null when there is none or it cannot be read.</summary>
    public OnboardState? Load()
    {
        try
        {
            var path = DefaultPath();
            return File.Exists(path) ? JsonSerializer.Deserialize<OnboardState>(File.ReadAllText(path), Json) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(OnboardState state)
    {
        var path = DefaultPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written beside and moved over, so a crash mid-write never leaves half a file.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, Json));
        File.Move(tmp, path, overwrite: true);
    }
}
