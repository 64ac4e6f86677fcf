using Microsoft.Win32;

namespace TalroVia.Onboard.Core.Diagnostics;

/// <summary>What this computer holds of Dentrix desktop: whether it is installed, and whether it is Enterprise.</summary>
public sealed record DentrixDetection(bool Installed, bool IsEnterprise);

/// <summary>
/// Looks for desktop practice software among the installed programs and Program Files folders.
/// Windows only; elsewhere nothing is found.
/// </summary>
public static class PmsDetector
{
    /// <summary>Dentrix desktop (G-series) or Dentrix Enterprise, when installed here.</summary>
    public static DentrixDetection DetectDentrixDesktop()
    {
        var names = InstalledNames().Where(n => n.Contains("Dentrix", StringComparison.OrdinalIgnoreCase)).ToList();
        var enterprise = names.Any(n => n.Contains("Enterprise", StringComparison.OrdinalIgnoreCase));
        return new DentrixDetection(names.Count > 0, enterprise);
    }

    /// <summary>True when Open Dental is installed here.</summary>
    internal static bool IsOpenDentalInstalled() =>
        InstalledNames().Any(n => n.Replace(" ", "").Contains("OpenDental", StringComparison.OrdinalIgnoreCase));

    /// <summary>Display names of installed programs and the folder names under Program Files.</summary>
    private static IEnumerable<string> InstalledNames()
    {
        if (!OperatingSystem.IsWindows()) yield break;

        foreach (var path in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
        {
            using var root = Registry.LocalMachine.OpenSubKey(path);
            foreach (var sub in root?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var app = root!.OpenSubKey(sub);
                if (app?.GetValue("DisplayName") is string name) yield return name;
            }
        }

        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var dir = Environment.GetFolderPath(folder);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
            foreach (var d in Directory.EnumerateDirectories(dir)) yield return Path.GetFileName(d);
        }
    }
}
