using System.Data.Odbc;
using System.Globalization;

namespace SQLBenchmark;

/// <summary>
/// The company ID is not registered in the connected database. Program exits 6 and writes no HTML.
/// </summary>
internal sealed class cIcoVerificationException(string szMessage) : Exception(szMessage);

internal static class cIcoVerifier
{
    /// <summary>
    /// The ID counts as verified only when dbo.ksbench_ico of the connected database holds it
    /// (schema in ksbench_ico.sql). A missing table is a rejection like a missing row.
    /// </summary>
    internal static void Verify(OdbcConnection oConnection, string szIco)
    {
        long lnCount;
        try
        {
            using OdbcCommand oCommand = new OdbcCommand("SELECT COUNT_BIG(*) FROM dbo.ksbench_ico WHERE ico = ?", oConnection);
            oCommand.Parameters.Add("p_ico", OdbcType.VarChar).Value = szIco;
            lnCount = Convert.ToInt64(oCommand.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        catch (OdbcException oException)
        {
            throw new cIcoVerificationException("evidenci IČO (dbo.ksbench_ico) nelze v cílové databázi přečíst: " + oException.Message);
        }
        if (lnCount == 0) { throw new cIcoVerificationException("IČO " + szIco + " není v cílové databázi evidováno (dbo.ksbench_ico)."); }
    }
}
