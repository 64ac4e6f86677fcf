namespace TalroVia.Onboard.Core.Util;

public static class MachineFingerprint
{
    /// <summary>A stable SHA-256 of this machine's identity; the same on every run here.</summary>
    public static string Compute() =>
        Hashing.Sha256Hex($"{Environment.MachineName}|{Environment.OSVersion.Platform}|{Environment.ProcessorCount}|{Environment.Is64BitOperatingSystem}");
}
