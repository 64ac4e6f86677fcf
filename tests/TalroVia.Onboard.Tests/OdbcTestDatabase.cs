using System.Data.Odbc;
using System.Runtime.InteropServices;

namespace TalroVia.Onboard.Tests;

/// <summary>
/// A SQLite file served as an ODBC data source through unixODBC (driver "SQLite3"), standing in
/// for a practice database. It registers its DSN in ~/.odbc.ini under the test home and points
/// ODBCINI there (unixODBC reads the real home otherwise); Dispose removes both.
/// </summary>
internal sealed class OdbcTestDatabase : IDisposable
{
    /// <summary>The seeded tables: patient (4 columns, 3 rows), appointment (3, 2), claims (3, 1).</summary>
    public const int SeedTables = 3, SeedColumns = 10;

    public string Dsn { get; }
    public string FilePath { get; }
    public static string IniPath => Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".odbc.ini");

    public OdbcTestDatabase(string dsn = "Eaglesoft Test", bool seed = true)
    {
        Dsn = dsn;
        FilePath = Path.Combine(TestEnvironment.NewDir(), "practice.db");
        File.WriteAllText(IniPath, $"[ODBC Data Sources]\n{dsn}=SQLite3\n\n[{dsn}]\nDriver=SQLite3\nDatabase={FilePath}\n");
        SetOdbcIni(IniPath);
        if (!seed) return;
        Execute(
            "CREATE TABLE patient (patient_id INTEGER PRIMARY KEY, first_name TEXT, last_name TEXT, birth_date TEXT)",
            "CREATE TABLE appointment (appointment_id INTEGER PRIMARY KEY, patient_id INTEGER, start_time TEXT)",
            "CREATE TABLE claims (claim_id INTEGER PRIMARY KEY, patient_id INTEGER, status TEXT)",
            "INSERT INTO patient (first_name, last_name) VALUES ('Ana', 'Diaz'), ('Ben', 'Okafor'), ('Cy', 'Lee')",
            "INSERT INTO appointment (patient_id, start_time) VALUES (1, '2024-01-05'), (2, '2024-01-06')",
            "INSERT INTO claims (patient_id, status) VALUES (1, 'sent')");
    }

    /// <summary>Runs statements over the DSN (the driver creates the file on first connect).</summary>
    public void Execute(params string[] sql)
    {
        using var conn = new OdbcConnection(new OdbcConnectionStringBuilder { Dsn = Dsn }.ConnectionString);
        conn.Open();
        foreach (var s in sql)
        {
            using var cmd = new OdbcCommand(s, conn);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Removes the DSN, so the machine has no data source at all; the file stays until the test root goes.</summary>
    public void Dispose() => File.Delete(IniPath);

    // TestEnvironment sets ODBCINI for .NET and child processes; unixODBC in this process reads the C environment.
    private static void SetOdbcIni(string path) => setenv("ODBCINI", path, 1);

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}
