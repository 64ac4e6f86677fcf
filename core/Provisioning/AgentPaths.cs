namespace TalroVia.Onboard.Core.Provisioning;

/// <summary>
/// Where the sync agent lives: its folder, the config folder the app writes for it, its
/// executable and the version written beside it.
/// </summary>
public sealed record AgentPaths(string Root)
{
    /// <summary>The agent's config folder (config.json, auth.json, connection.json).</summary>
    public string ConfigDir => Path.Combine(Root, "config");

    public string ExecutablePath => Path.Combine(Root, OperatingSystem.IsWindows() ? "talrovia-agent.exe" : "talrovia-agent");

    /// <summary>The installed agent's version from version.txt, or null when unknown.</summary>
    public string? Version
    {
        get
        {
            var file = Path.Combine(Root, "version.txt");
            var text = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
            return text.Length > 0 ? text : null;
        }
    }

    /// <summary>The agent's usual place: TalroVia/Agent under the user's local app data.</summary>
    public static AgentPaths Resolve() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalroVia", "Agent"));
}
