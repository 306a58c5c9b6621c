// STAND-IN, NOT SQL SERVER: the SQL side of the stand-in. One SQLite connection per TDS connection
// runs each statement for real after a small rewrite of the T-SQL that SQLBenchmark sends.
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>An error with SQL Server's native number, sent back as an ERROR token.</summary>
internal sealed class cSqlError(int iNumber, string szMessage) : Exception(szMessage)
{
    public int iNumber { get; } = iNumber;
}

internal enum eColumnKind { Int, BigInt, Float, Text, Binary }

/// <summary>One statement's outcome: a result set, or an affected-row count (-1: none to tell).</summary>
internal sealed class cResult
{
    public List<(string szName, eColumnKind eKind)>? aoColumns { get; set; }
    public List<object?[]> aoRows { get; } = [];
    public long lnRows { get; set; } = -1;
}

internal sealed class cSqlSession : IDisposable
{
    private const RegexOptions eIgnoreCase = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private static readonly ConcurrentDictionary<int, cSqlSession> oSessions = new();
    private readonly SqliteConnection oDb;
    private readonly string szFolder;
    private readonly int iSpid;
    private readonly bool bDenyDdl;
    private readonly string szClientAddress;
    private SqliteTransaction? oTransaction;
    private bool bImplicitTransactions;

    public string szDatabase { get; }

    public cSqlSession(string szFolder, string szDatabase, int iSpid, bool bDenyDdl, string szClientAddress)
    {
        // Only names of letters, digits and underscores pass, and any such name opens, with its
        // file made if missing. SQL Server accepts other names and fails with 4060 when the
        // database does not exist.
        if (!Regex.IsMatch(szDatabase, "^[A-Za-z0-9_]+$"))
        {
            throw new cSqlError(4060, "Cannot open database \"" + szDatabase + "\" requested by the login. The login failed.");
        }
        this.szFolder = szFolder; this.szDatabase = szDatabase; this.iSpid = iSpid; this.bDenyDdl = bDenyDdl; this.szClientAddress = szClientAddress;
        // A database is one SQLite file, made when a login first names it.
        oDb = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(szFolder, szDatabase.ToLowerInvariant() + ".db"), Pooling = false }.ToString());
        oDb.Open();
        Run("PRAGMA journal_mode=WAL");
        Run("ATTACH DATABASE ':memory:' AS sys");
        Run("CREATE TABLE sys.databases (name TEXT, database_id INTEGER, compatibility_level INTEGER)");
        Run("CREATE TABLE sys.dm_exec_connections (session_id INTEGER, net_transport TEXT, protocol_type TEXT, client_net_address TEXT, encrypt_option TEXT, auth_scheme TEXT)");
        oDb.CreateFunction("DB_NAME", () => this.szDatabase);
        oDb.CreateFunction("SCHEMA_NAME", () => "dbo");
        oDb.CreateFunction("SERVERPROPERTY", (string szName) => ServerProperty(szName));
        oDb.CreateFunction("STANDIN_VERSION", () => "SQL Server stand-in 1.0 (TDS 7.4 over SQLite " + oDb.ServerVersion + ") on " + RuntimeInformation.OSDescription);
        // A negative count gives an empty string here, where SQL Server's REPLICATE gives NULL.
        // There is also no 8000-byte cap for non-max input.
        oDb.CreateFunction("REPLICATE", (string? szText, long lnCount) => szText == null ? null : new StringBuilder().Insert(0, szText, (int)Math.Max(0, lnCount)).ToString());
        // Strings count UTF-8 bytes here, and every other non-binary value counts 8. SQL Server
        // counts nvarchar as two bytes per character and an int as 4.
        oDb.CreateFunction("DATALENGTH", (object? oValue) => oValue switch
        {
            null => (long?)null,
            byte[] aby => aby.Length,
            string sz => Encoding.UTF8.GetByteCount(sz),
            _ => 8
        });
        oDb.CreateFunction("CHECKSUM", (object? oValue) => Checksum(oValue));
        oSessions[iSpid] = this;
    }

    /// <summary>
    /// Fixed values: EngineEdition, an integer on SQL Server, is "SQLite" here, and InstanceName is
    /// always null.
    /// </summary>
    private string? ServerProperty(string szName) => szName.ToUpperInvariant() switch
    {
        "MACHINENAME" or "SERVERNAME" => Environment.MachineName,
        "PRODUCTVERSION" => "1.0",
        "PRODUCTLEVEL" => "SQLite " + oDb.ServerVersion,
        "EDITION" => "SQL Server stand-in (SQLite)",
        "ENGINEEDITION" => "SQLite",
        _ => null
    };

    /// <summary>A 32-bit FNV-1a hash of the value's text: the same input always gives the same number.</summary>
    private static long? Checksum(object? oValue)
    {
        // FNV-1a is not SQL Server's CHECKSUM, so the numbers differ from a real server's for the
        // same input.
        if (oValue == null) { return null; }
        byte[] aby = oValue as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(oValue, CultureInfo.InvariantCulture) ?? "");
        uint uiHash = 2166136261;
        foreach (byte by in aby) { uiHash = (uiHash ^ by) * 16777619; }
        return (int)uiHash;
    }

    public void BeginTransaction()
    {
        // A second begin while one is open does nothing, so one COMMIT ends everything. SQL Server
        // counts nested BEGINs in @@TRANCOUNT and needs as many COMMITs.
        if (oTransaction == null) { oTransaction = oDb.BeginTransaction(); }
    }

    public void EndTransaction(bool bCommit)
    {
        // ROLLBACK gets 3902 here too, while SQL Server reports that case as 3903.
        if (oTransaction == null) { throw new cSqlError(3902, "The " + (bCommit ? "COMMIT" : "ROLLBACK") + " TRANSACTION request has no corresponding BEGIN TRANSACTION."); }
        if (bCommit) { oTransaction.Commit(); } else { oTransaction.Rollback(); }
        oTransaction.Dispose();
        oTransaction = null;
    }

    /// <summary>
    /// Runs a batch statement by statement. The results come back up to the first error, which
    /// ends the batch.
    /// </summary>
    public (List<cResult> aoResults, cSqlError? oError) Execute(string szBatch, IReadOnlyDictionary<string, object?> oParameters)
    {
        List<cResult> aoResults = [];
        List<string> aszLiterals = [];
        try
        {
            // Statements are split only at semicolons, which SQL Server does not require. Any
            // error ends the batch here, whereas SQL Server goes on after many statement-level
            // errors such as a key violation.
            foreach (string szStatement in Mask(szBatch, aszLiterals).Split(';'))
            {
                if (szStatement.Trim().Length > 0) { aoResults.Add(Statement(szStatement.Trim(), aszLiterals, oParameters)); }
            }
            return (aoResults, null);
        }
        catch (cSqlError oError) { return (aoResults, oError); }
        catch (SqliteException oException) { return (aoResults, Translate(oException)); }
    }

    private cResult Statement(string szMasked, List<string> aszLiterals, IReadOnlyDictionary<string, object?> oParameters)
    {
        Match oMatch = Regex.Match(szMasked, @"^SET\s+IMPLICIT_TRANSACTIONS\s+(ON|OFF)$", eIgnoreCase);
        if (oMatch.Success) { bImplicitTransactions = oMatch.Groups[1].Value.Equals("ON", StringComparison.OrdinalIgnoreCase); return new cResult(); }
        // Other session options have no meaning for SQLite.
        if (Regex.IsMatch(szMasked, @"^SET\s", eIgnoreCase)) { return new cResult(); }
        oMatch = Regex.Match(szMasked, @"^(IF\s+@@TRANCOUNT\s*>\s*0\s+)?(COMMIT|ROLLBACK)(\s+TRAN(SACTION)?)?$", eIgnoreCase);
        if (oMatch.Success)
        {
            if (!oMatch.Groups[1].Success || oTransaction != null) { EndTransaction(oMatch.Groups[2].Value.Equals("COMMIT", StringComparison.OrdinalIgnoreCase)); }
            return new cResult();
        }

        string szSql = Rewrite(szMasked);
        bool bDdl = Regex.IsMatch(szSql, @"^(CREATE|DROP|ALTER)\s", eIgnoreCase);
        if (bDenyDdl && Regex.IsMatch(szSql, @"^CREATE\s+TABLE\s", eIgnoreCase))
        {
            throw new cSqlError(262, "CREATE TABLE permission denied in database '" + szDatabase + "'.");
        }
        if (szSql.Contains("sys.", StringComparison.OrdinalIgnoreCase)) { RefreshSystemViews(); }
        if (bImplicitTransactions) { BeginTransaction(); }

        using SqliteCommand oCommand = oDb.CreateCommand();
        oCommand.Transaction = oTransaction;
        oCommand.CommandText = Regex.Replace(szSql, "\u0001(\\d+)\u0001", oLiteral => aszLiterals[int.Parse(oLiteral.Groups[1].Value, CultureInfo.InvariantCulture)]);
        foreach (KeyValuePair<string, object?> oParameter in oParameters)
        {
            object? oValue = oParameter.Value is bool b ? (b ? 1 : 0) : oParameter.Value;
            oCommand.Parameters.AddWithValue(oParameter.Key, oValue ?? DBNull.Value);
        }
        using SqliteDataReader oReader = oCommand.ExecuteReader();
        cResult oResult = new cResult();
        if (oReader.FieldCount == 0)
        {
            oResult.lnRows = bDdl ? -1 : oReader.RecordsAffected;
            return oResult;
        }
        string[] aszDeclared = new string[oReader.FieldCount];
        while (oReader.Read())
        {
            object?[] aoRow = new object?[oReader.FieldCount];
            for (int i = 0; i < aoRow.Length; i++)
            {
                aoRow[i] = oReader.IsDBNull(i) ? null : oReader.GetValue(i);
                aszDeclared[i] ??= oReader.GetDataTypeName(i);
            }
            oResult.aoRows.Add(aoRow);
        }
        oResult.aoColumns = Enumerable.Range(0, oReader.FieldCount).Select(i => (oReader.GetName(i), Kind(aszDeclared[i], oResult.aoRows.Select(aoRow => aoRow[i])))).ToList();
        oResult.lnRows = oResult.aoRows.Count;
        return oResult;
    }

    /// <summary>
    /// A declared column type decides; an expression's type follows its values (int while they
    /// fit, as SQL Server types most integer expressions).
    /// </summary>
    private static eColumnKind Kind(string? szDeclared, IEnumerable<object?> aoValues)
    {
        string sz = (szDeclared ?? "").ToLowerInvariant();
        if (sz.Contains("bigint")) { return eColumnKind.BigInt; }
        if (sz.Contains("int") && sz != "integer") { return eColumnKind.Int; }
        if (sz.Contains("char") || sz.Contains("text")) { return eColumnKind.Text; }
        if (sz.Contains("binary") || sz == "blob") { return eColumnKind.Binary; }
        if (sz.Contains("float") || sz.Contains("real") || sz.Contains("double")) { return eColumnKind.Float; }
        List<object> aoPresent = aoValues.Where(oValue => oValue != null).ToList()!;
        if (aoPresent.Count == 0) { return eColumnKind.Text; }
        return aoPresent[0] switch
        {
            long => aoPresent.All(oValue => oValue is long ln && ln is >= int.MinValue and <= int.MaxValue) ? eColumnKind.Int : eColumnKind.BigInt,
            double => eColumnKind.Float,
            byte[] => eColumnKind.Binary,
            _ => eColumnKind.Text
        };
    }

    /// <summary>
    /// Replaces string literals by numbered marks (so that no rewrite touches them) and drops
    /// comments.
    /// </summary>
    private static string Mask(string szSql, List<string> aszLiterals)
    {
        StringBuilder oResult = new StringBuilder();
        for (int i = 0; i < szSql.Length; i++)
        {
            char c = szSql[i];
            if (c == '\'' || (c is 'N' or 'n' && i + 1 < szSql.Length && szSql[i + 1] == '\'' && (i == 0 || !char.IsLetterOrDigit(szSql[i - 1]))))
            {
                int iStart = c == '\'' ? i : i + 1, iEnd = iStart + 1;
                for (; iEnd < szSql.Length; iEnd++)
                {
                    // A doubled quote stands for one quote inside the literal.
                    if (szSql[iEnd] != '\'') { continue; }
                    if (iEnd + 1 < szSql.Length && szSql[iEnd + 1] == '\'') { iEnd++; } else { break; }
                }
                if (iEnd >= szSql.Length) { throw new cSqlError(105, "Unclosed quotation mark after the character string."); }
                oResult.Append('\u0001').Append(aszLiterals.Count).Append('\u0001');
                aszLiterals.Add(szSql[iStart..(iEnd + 1)]);
                i = iEnd;
            }
            else if (c == '-' && i + 1 < szSql.Length && szSql[i + 1] == '-')
            {
                while (i < szSql.Length && szSql[i] != '\n') { i++; }
                oResult.Append('\n');
            }
            else if (c == '/' && i + 1 < szSql.Length && szSql[i + 1] == '*')
            {
                int iEnd = szSql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = iEnd < 0 ? szSql.Length : iEnd + 1;
                oResult.Append(' ');
            }
            else { oResult.Append(c); }
        }
        return oResult.ToString();
    }

    /// <summary>Turns the T-SQL constructs that SQLBenchmark sends into SQLite's.</summary>
    private string Rewrite(string szSql)
    {
        szSql = Regex.Replace(szSql, @"^IF\s+OBJECT_ID\s*\([^)]*\)\s+IS\s+NOT\s+NULL\s+DROP\s+TABLE\s+", "DROP TABLE IF EXISTS ", eIgnoreCase);
        szSql = Regex.Replace(szSql, @"(\[dbo\]|\bdbo)\s*\.\s*", "", eIgnoreCase);
        szSql = Regex.Replace(szSql, @"\(\s*max\s*\)", "", eIgnoreCase);
        szSql = Regex.Replace(szSql, @"\bCOUNT_BIG\s*\(", "COUNT(", eIgnoreCase);
        szSql = Regex.Replace(szSql, @"@@SPID\b", iSpid.ToString(CultureInfo.InvariantCulture), eIgnoreCase);
        szSql = Regex.Replace(szSql, @"@@VERSION\b", "STANDIN_VERSION()", eIgnoreCase);
        szSql = Regex.Replace(szSql, @"^CREATE\s+TABLE\s+(?=\[?#)", "CREATE TEMP TABLE ", eIgnoreCase);
        szSql = Regex.Replace(szSql, @"^CREATE\s+(UNIQUE\s+)?(NON)?CLUSTERED\s+INDEX", "CREATE $1INDEX", eIgnoreCase);
        // (VALUES (0),(1)) AS d0(n): SQLite names a VALUES column column1.
        szSql = Regex.Replace(szSql, @"\(\s*VALUES\s*((?:\([^()]*\)\s*,?\s*)+)\)\s*AS\s+(\w+)\s*\(\s*(\w+)\s*\)", "(SELECT column1 AS $3 FROM (VALUES $1)) AS $2", eIgnoreCase);
        Match oTop = Regex.Match(szSql, @"^SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?", eIgnoreCase);
        if (oTop.Success) { szSql = "SELECT " + szSql[oTop.Length..] + " LIMIT " + oTop.Groups[1].Value; }
        // CONVERT(type, x) becomes CAST(x AS type), innermost first.
        for (Match oConvert = LastConvert(szSql); oConvert.Success; oConvert = LastConvert(szSql))
        {
            int iStart = oConvert.Index + oConvert.Length, iComma = -1, iDepth = 0, iEnd = iStart;
            for (; iEnd < szSql.Length; iEnd++)
            {
                char c = szSql[iEnd];
                if (c == '(') { iDepth++; }
                else if (c == ')') { if (iDepth == 0) { break; } iDepth--; }
                else if (c == ',' && iDepth == 0 && iComma < 0) { iComma = iEnd; }
            }
            if (iComma < 0 || iEnd >= szSql.Length) { throw new cSqlError(102, "Incorrect syntax near 'CONVERT'."); }
            szSql = szSql[..oConvert.Index] + "CAST(" + szSql[(iComma + 1)..iEnd].Trim() + " AS " + SqliteType(szSql[iStart..iComma]) + ")" + szSql[(iEnd + 1)..];
        }
        // + beside a string literal joins strings.
        szSql = Regex.Replace(szSql, @"\+(\s*)(?=\u0001)", "||$1");
        return Regex.Replace(szSql, @"(\u0001\d+\u0001)(\s*)\+", "$1$2||");
    }

    private static Match LastConvert(string szSql) => Regex.Match(szSql, @"\bCONVERT\s*\(", eIgnoreCase | RegexOptions.RightToLeft);

    private static string SqliteType(string szType)
    {
        string sz = szType.Trim().ToLowerInvariant();
        if (sz.Contains("binary") || sz.Contains("image")) { return "BLOB"; }
        if (sz.Contains("char") || sz.Contains("text")) { return "TEXT"; }
        if (sz.Contains("int")) { return "INTEGER"; }
        if (sz.Contains("float") || sz.Contains("real") || sz.Contains("decimal") || sz.Contains("numeric")) { return "REAL"; }
        return sz;
    }

    /// <summary>Fills sys.databases and sys.dm_exec_connections from this stand-in's own state.</summary>
    private void RefreshSystemViews()
    {
        Run("DELETE FROM sys.databases");
        Run("DELETE FROM sys.dm_exec_connections");
        IEnumerable<string> aszNames = Directory.GetFiles(szFolder, "*.db").Select(szFile => Path.GetFileNameWithoutExtension(szFile))
            .Concat(["master", "tempdb", szDatabase.ToLowerInvariant()]).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal);
        int iId = 0;
        foreach (string szName in aszNames)
        {
            // The T-SQL level that the stand-in imitates.
            Run("INSERT INTO sys.databases VALUES (@name, @id, 160)", ("@name", szName), ("@id", ++iId));
        }
        foreach (cSqlSession oSession in oSessions.Values)
        {
            Run("INSERT INTO sys.dm_exec_connections VALUES (@spid, 'TCP', 'TSQL', @address, 'FALSE', 'SQL')", ("@spid", oSession.iSpid), ("@address", oSession.szClientAddress));
        }
    }

    private void Run(string szSql, params (string szName, object oValue)[] aoParameters)
    {
        using SqliteCommand oCommand = oDb.CreateCommand();
        oCommand.Transaction = oTransaction;
        oCommand.CommandText = szSql;
        foreach ((string szName, object oValue) in aoParameters) { oCommand.Parameters.AddWithValue(szName, oValue); }
        oCommand.ExecuteNonQuery();
    }

    private static cSqlError Translate(SqliteException oException)
    {
        string szMessage = oException.Message;
        Match oMatch = Regex.Match(szMessage, @"no such table: (?:\w+\.)?([^']+)");
        if (oMatch.Success) { return new cSqlError(208, "Invalid object name '" + oMatch.Groups[1].Value + "'."); }
        if (szMessage.Contains("UNIQUE constraint failed", StringComparison.Ordinal)) { return new cSqlError(2627, "Violation of UNIQUE KEY constraint. Cannot insert duplicate key: " + szMessage); }
        if (szMessage.Contains("already exists", StringComparison.Ordinal)) { return new cSqlError(2714, "There is already an object with that name: " + szMessage); }
        // Unrecognised errors keep SQLite's message under 102 or 50000, not the number and text
        // SQL Server would give.
        return new cSqlError(szMessage.Contains("syntax error", StringComparison.Ordinal) ? 102 : 50000, szMessage);
    }

    public void Dispose()
    {
        oSessions.TryRemove(iSpid, out _);
        oTransaction?.Dispose();
        oDb.Dispose();
    }
}
