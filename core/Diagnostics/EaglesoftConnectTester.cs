using System.Data.Odbc;

namespace TalroVia.Onboard.Core.Diagnostics;

/// <summary>Tries to open the Eaglesoft database over ODBC and says, in plain words, how it went.</summary>
public static class EaglesoftConnectTester
{
    public sealed record Result(bool Ok, string Message);

    /// <summary>Opens and closes a connection to <paramref name="dsn"/>; without user and password the saved login is used.</summary>
    public static Result Test(string? dsn, string? user, string? pw)
    {
        if (string.IsNullOrWhiteSpace(dsn))
            return new Result(false, "We couldn't find the Eaglesoft database connection on this computer.");
        try
        {
            using var conn = new OdbcConnection(ConnectionString(dsn, user, pw));
            conn.Open();
            return new Result(true, "Signed in to your Eaglesoft database.");
        }
        catch (OdbcException ex) when (IsLoginRefused(ex))
        {
            return new Result(false, "The database refused the login. Check the user name and password.");
        }
        catch (Exception)
        {
            return new Result(false, "We couldn't reach your Eaglesoft database. Make sure Eaglesoft's database is running on this computer or server.");
        }
    }

    /// <summary>DSN, then UID and PWD when given, each value escaped.</summary>
    internal static string ConnectionString(string dsn, string? user, string? pw)
    {
        var b = new OdbcConnectionStringBuilder { Dsn = dsn };
        if (!string.IsNullOrEmpty(user)) b["UID"] = user;
        if (!string.IsNullOrEmpty(pw)) b["PWD"] = pw;
        return b.ConnectionString;
    }

    /// <summary>SQLSTATE class 28 is "invalid authorization specification": a refused login.</summary>
    internal static bool IsLoginRefused(OdbcException ex) =>
        ex.Errors.Cast<OdbcError>().Any(e => e.SQLState?.StartsWith("28", StringComparison.Ordinal) == true);
}
