using System.Data.Odbc;
using System.Globalization;

namespace SQLBenchmark;

internal static class cConnections
{
    internal const string szDriverName = "ODBC Driver 18 for SQL Server";

    /// <summary>
    /// Opens the target of /D or /TD and records the driver and the attempt, password masked, on
    /// the report it is handed. A failed open is recorded too and then thrown on.
    /// </summary>
    internal static OdbcConnection Connect(cCliOptions oOptions, cRunReport oReport)
    {
        // host\instance:database or host,port:database is split at the last colon; a target
        // without a colon is an ODBC DSN.
        int iColon = oOptions.szTarget.LastIndexOf(':');
        string szConnection = iColon < 0
            ? "DSN=" + Value(oOptions.szTarget)
            : "Driver={" + szDriverName + "};Server=" + Value(oOptions.szTarget[..iColon]) + ";Database=" + Value(oOptions.szTarget[(iColon + 1)..]);
        if (oOptions.bTrusted) { szConnection += ";Trusted_Connection=yes"; }
        else
        {
            if (oOptions.szLogin != null) { szConnection += ";UID=" + Value(oOptions.szLogin); }
            if (oOptions.szPassword != null) { szConnection += ";PWD=" + Value(oOptions.szPassword); }
        }
        // Closing with a semicolon keeps a {braced} last value whole for every driver.
        szConnection += ";";
        oReport.szDriver = iColon < 0 ? "ODBC DSN " + oOptions.szTarget : szDriverName;

        string szAttempt = DateTimeOffset.UtcNow.ToString("u", CultureInfo.InvariantCulture) + " · " + cSecurity.Sanitize(szConnection, oOptions.szPassword);
        OdbcConnection oConnection = new OdbcConnection(szConnection);
        try
        {
            oConnection.Open();
            oReport.aszConnectionAttempts.Add(szAttempt + " · připojeno");
            return oConnection;
        }
        catch (Exception oException)
        {
            oConnection.Dispose();
            oReport.aszConnectionAttempts.Add(szAttempt + " · CHYBA: " + cSecurity.Sanitize(oException.Message, oOptions.szPassword));
            throw;
        }
    }

    /// <summary>
    /// ODBC takes a value in braces when it holds a separator, a brace or surrounding spaces; a
    /// closing brace inside is doubled.
    /// </summary>
    private static string Value(string szValue) =>
        szValue.Length == 0 || szValue.IndexOfAny([';', '{', '}']) >= 0 || szValue.Trim() != szValue
            ? "{" + szValue.Replace("}", "}}", StringComparison.Ordinal) + "}"
            : szValue;
}
