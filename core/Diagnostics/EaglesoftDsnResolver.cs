using Microsoft.Win32;

namespace TalroVia.Onboard.Core.Diagnostics;

/// <summary>
/// Finds the Eaglesoft ODBC data source among this machine's data sources: the registry on
/// Windows, unixODBC's odbc.ini files elsewhere.
/// </summary>
public static class EaglesoftDsnResolver
{
    /// <summary>The Eaglesoft DSN name, or null when this machine has none.</summary>
    public static string? Resolve() =>
        DataSourceNames().FirstOrDefault(n => n.Contains("eaglesoft", StringComparison.OrdinalIgnoreCase));

    private static IEnumerable<string> DataSourceNames()
    {
        if (OperatingSystem.IsWindows())
        {
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using var key = hive.OpenSubKey(@"Software\ODBC\ODBC.INI\ODBC Data Sources");
                foreach (var name in key?.GetValueNames() ?? Array.Empty<string>()) yield return name;
            }
            yield break;
        }

        // unixODBC: the user's file (ODBCINI or ~/.odbc.ini), then the system's.
        var home = Environment.GetEnvironmentVariable("HOME") ?? "";
        var userIni = Environment.GetEnvironmentVariable("ODBCINI") ?? Path.Combine(home, ".odbc.ini");
        var systemIni = Path.Combine(Environment.GetEnvironmentVariable("ODBCSYSINI") ?? "/etc", "odbc.ini");
        foreach (var ini in new[] { userIni, systemIni })
        {
            if (!File.Exists(ini)) continue;
            foreach (var line in File.ReadLines(ini))
            {
                var t = line.Trim();
                if (t.StartsWith('[') && t.EndsWith(']') && t != "[ODBC Data Sources]" && t != "[ODBC]")
                    yield return t[1..^1];
            }
        }
    }
}
