/*
 * Creates, fills and later drops the uniquely prefixed benchmark tables that other code measures
 * against, over one shared ODBC connection. Initialize must run first: it tries permanent tables
 * in the current schema (EXTENDED) and falls back to session temp tables (STANDARD) on any
 * failure. Every table it creates is recorded, so a failed attempt or Cleanup can drop them in
 * reverse order. Mode, reasons, warnings and timings go into the shared report.
 */
using System.Data.Odbc;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;

namespace SQLBenchmark;

internal sealed class cBenchmarkWorkspace : IDisposable
{
    /// <summary>
    /// Row counts must stay at or below 100,000, the most rows Numbers can generate.
    /// </summary>
    internal const int iDataRows = 50_000, iParentRows = 1_000, iMutationRows = 2_500, iBlobBytes = 1_048_576;
    private const int iTimeoutSeconds = 90;
    internal bool IsExtended => bExtended;
    /// <summary>
    /// The 20 hex characters from a fresh GUID keep object names from colliding with other runs
    /// against the same database.
    /// </summary>
    internal string Prefix => $"ksbench_{szUnique}_";
    internal string Data => oNames["data"];
    internal string Parent => oNames["parent"];
    internal string Blob => oNames["blob"];
    internal string Mutation => oNames["mut"];
    internal string Write => oNames["write"];
    internal string Tx => oNames["tx"];
    /// <summary>
    /// Generated once per instance, so every blob insert writes the same 1 MiB of random bytes.
    /// </summary>
    internal byte[] BlobPayload { get; } = RandomNumberGenerator.GetBytes(iBlobBytes);
    private readonly OdbcConnection oConnection;
    private readonly cRunReport oReport;
    private readonly Action<string> fnLog;
    /// <summary>
    /// Holds drop targets in creation order; temp tables are stored as "tempdb.." plus the unquoted
    /// name.
    /// </summary>
    private readonly List<string> aszCreated = [];
    private readonly Dictionary<string, string> oNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds this default only until Initialize reads the session's default schema.
    /// </summary>
    private string szSchemaQuoted = "[dbo]";
    private readonly string szUnique = Guid.NewGuid().ToString("N")[..20];
    private bool bDisposed, bExtended;

    internal cBenchmarkWorkspace(OdbcConnection oConnection, cRunReport oReport, Action<string> fnLog)
    {
        this.oConnection = oConnection; this.oReport = oReport; this.fnLog = fnLog;
        oReport.szWorkspacePrefix = Prefix;
    }

    internal void Initialize()
    {
        var sw = Stopwatch.StartNew();
        try
        {
            // A null or blank schema name falls back to dbo.
            var schema = Convert.ToString(Scalar("SELECT SCHEMA_NAME()"), CultureInfo.InvariantCulture) ?? "dbo";
            if (string.IsNullOrWhiteSpace(schema)) schema = "dbo";
            szSchemaQuoted = Quote(schema);
            oReport.szWorkspaceSchema = schema;

            // EXTENDED is not attempted in system databases.
            var database = Convert.ToString(Scalar("SELECT DB_NAME()"), CultureInfo.InvariantCulture) ?? "";
            if (new[]{"master","model","msdb","tempdb"}.Contains(database, StringComparer.OrdinalIgnoreCase))
            {
                oReport.szModeReason = $"Systémová databáze {database}: EXTENDED z bezpečnostních důvodů vynechán.";
                fnLog(oReport.szModeReason);
                Create(false); Populate();
                oReport.szMode = "STANDARD"; return;
            }

            try
            {
                fnLog($"EXTENDED: zkouším vytvořit objekty ve schématu {schema} (prefix {Prefix}).");
                // Partial objects left by a failure here are dropped by CleanCreated in the catch
                // blocks before STANDARD recreates the same logical names.
                Create(true); Populate();
                bExtended = true; oReport.szMode = "EXTENDED";
                oReport.szModeReason = "Vytvoření tabulek a indexů i zápis dat proběhly úspěšně.";
                fnLog("EXTENDED: úspěšně připraveno.");
            }
            catch (OdbcException db) when (IsAccessDenied(db))
            {
                var reason = "EXTENDED není povolen (DDL/DML): " + Safe(db.Message);
                fnLog(reason + " Přepínám na STANDARD.");
                oReport.szModeReason = reason; CleanCreated();
                // An exception from this STANDARD attempt is not caught here and propagates; the
                // finally block still records the preparation time.
                bExtended = false; Create(false); Populate();
                oReport.szMode = "STANDARD";
            }
            catch (Exception ex)
            {
                var reason = "EXTENDED se nepodařilo připravit: " + Safe(ex.Message);
                fnLog(reason + " Zkouším STANDARD.");
                oReport.szModeReason = reason; CleanCreated();
                bExtended = false; Create(false); Populate();
                oReport.szMode = "STANDARD";
            }
        }
        finally { sw.Stop(); oReport.dPreparationDurationMs = sw.Elapsed.TotalMilliseconds; }
    }

    /// <summary>
    /// Matches any of the listed native error numbers across all errors in the exception; any other
    /// database error falls to the general catch.
    /// </summary>
    private static bool IsAccessDenied(OdbcException oException) =>
        oException.Errors.Cast<OdbcError>().Any(error => error.NativeError is 229 or 262 or 297 or 2760 or 15151 or 15247);

    private void Create(bool bPermanent)
    {
        var names = new[]{"data","parent","blob","mut","write","tx"};
        foreach (var part in names)
            if (part != "tx" || bPermanent)
            {
                // Permanent names are schema-qualified, for example [dbo].[ksbench_<id>_data];
                // temporary names are one bracketed identifier starting with #, so SQL Server
                // places them in tempdb for this session. The tx table is mapped and created only
                // in permanent mode, so Tx throws a KeyNotFoundException in STANDARD.
                oNames[part] = bPermanent ? $"{szSchemaQuoted}.{Quote(Prefix + part)}" : Quote("#" + Prefix + part);
            }

        CreateTable(Data, "id int NOT NULL, group_id int NOT NULL, sort_key int NOT NULL, payload char(128) NOT NULL", bPermanent);
        Index(Data,"data_pk","UNIQUE CLUSTERED","id"); Index(Data,"data_group","NONCLUSTERED","group_id, id");
        CreateTable(Parent, "id int NOT NULL, label char(40) NOT NULL", bPermanent); Index(Parent,"parent_pk","UNIQUE CLUSTERED","id");
        CreateTable(Blob, "id int NOT NULL, content varbinary(max) NOT NULL", bPermanent); Index(Blob,"blob_pk","UNIQUE CLUSTERED","id");
        CreateTable(Mutation, "id int NOT NULL, category int NOT NULL, amount int NOT NULL", bPermanent); Index(Mutation,"mut_pk","UNIQUE CLUSTERED","id");
        CreateTable(Write, "id int NOT NULL, payload char(200) NOT NULL", bPermanent); Index(Write,"write_pk","UNIQUE CLUSTERED","id");
        if (bPermanent) { CreateTable(Tx, "id bigint NOT NULL, amount int NOT NULL", bPermanent); Index(Tx,"tx_pk","UNIQUE CLUSTERED","id"); }
    }

    private void CreateTable(string szName, string szColumns, bool bPermanent)
    { Sql($"CREATE TABLE {szName} ({szColumns})"); aszCreated.Add(bPermanent ? szName : "tempdb.." + Unquote(szName)); }

    private void Index(string szTable, string szSuffix, string szType, string szColumns)
        => Sql($"CREATE {szType} INDEX {Quote(Prefix + szSuffix)} ON {szTable} ({szColumns})");

    private void Populate()
    {
        // group_id cycles 1..1000 (n=1000 gives 1000, n=1001 gives 1); n*7919 peaks at 395,950,000
        // for n=50,000, which still fits in int.
        Sql($"INSERT INTO {Data} (id, group_id, sort_key, payload)\nSELECT CONVERT(int,n), CONVERT(int,((n-1)%1000)+1),\n       CONVERT(int,(n*7919)%100003), REPLICATE('D',128)\nFROM ({Numbers(iDataRows)}) AS q");
        ExpectCount(Data, iDataRows);
        Sql($"INSERT INTO {Parent} (id,label)\nSELECT CONVERT(int,n),REPLICATE('P',40) FROM ({Numbers(iParentRows)}) AS q"); ExpectCount(Parent, iParentRows);
        // The blob table is left empty here; callers fill it through EnsureBlob or InsertBlob.
        ResetMutation();
    }

    internal void ResetMutation()
    {
        Sql("DELETE FROM "+Mutation);
        // category takes values 0..19 and amount 0..198; for n=2500 they are 0 and 112.
        Sql($"INSERT INTO {Mutation}(id,category,amount)\nSELECT CONVERT(int,n),CONVERT(int,n%20),CONVERT(int,n%199)\nFROM ({Numbers(iMutationRows)}) AS q");
        ExpectCount(Mutation, iMutationRows);
    }

    internal void EnsureBlob()
    {
        // Deleting id 1 first lets the insert succeed repeatedly, since the unique clustered index
        // on id rejects a second row with id 1.
        Sql("DELETE FROM "+Blob+" WHERE id=1");
        InsertBlob();
    }

    internal void InsertBlob()
    {
        using var command = Command("INSERT INTO "+Blob+" (id,content) VALUES (1,CONVERT(varbinary(max),?))");
        // Sent as a positional ODBC parameter, so the 1 MiB payload is never spliced into the SQL
        // text.
        command.Parameters.Add(new OdbcParameter("p_content", OdbcType.VarBinary, iBlobBytes){Value=BlobPayload});
        if (command.ExecuteNonQuery() != 1) throw new InvalidOperationException("BLOB: chyba zápisu.");
    }

    internal void ExpectCount(string szTable, int iExpected)
    {
        // COUNT_BIG returns bigint, hence the Int64 conversion before comparing with the int
        // expectation.
        var actual = Convert.ToInt64(Scalar("SELECT COUNT_BIG(*) FROM "+szTable), CultureInfo.InvariantCulture);
        if (actual != iExpected) throw new InvalidOperationException($"{szTable}: počet {actual}, očekáváno {iExpected}.");
    }

    /// <summary>
    /// Each command gets a 90-second timeout; callers own and must dispose the returned command.
    /// </summary>
    internal OdbcCommand Command(string szSql) => new(szSql, oConnection) { CommandTimeout = iTimeoutSeconds };
    internal void Sql(string szSql) { using var command = Command(szSql); command.ExecuteNonQuery(); }
    internal object? Scalar(string szSql) { using var command = Command(szSql); return command.ExecuteScalar(); }

    /// <summary>
    /// Five cross-joined digit lists yield 0..99,999; adding 1 and filtering below iRows gives n =
    /// 1..iRows, for example 2500 rows numbered 1 through 2500.
    /// </summary>
    internal static string Numbers(int iRows)
        => "SELECT (d0.n + d1.n*10 + d2.n*100 + d3.n*1000 + d4.n*10000 + 1) AS n\nFROM (VALUES(0),(1),(2),(3),(4),(5),(6),(7),(8),(9)) AS d0(n)\nCROSS JOIN (VALUES(0),(1),(2),(3),(4),(5),(6),(7),(8),(9)) AS d1(n)\nCROSS JOIN (VALUES(0),(1),(2),(3),(4),(5),(6),(7),(8),(9)) AS d2(n)\nCROSS JOIN (VALUES(0),(1),(2),(3),(4),(5),(6),(7),(8),(9)) AS d3(n)\nCROSS JOIN (VALUES(0),(1),(2),(3),(4),(5),(6),(7),(8),(9)) AS d4(n)\nWHERE (d0.n + d1.n*10 + d2.n*100 + d3.n*1000 + d4.n*10000) < " + iRows.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Doubling any closing bracket keeps the name one identifier, for example a]b becomes [a]]b].
    /// </summary>
    internal static string Quote(string szIdentifier) => "[" + szIdentifier.Replace("]", "]]", StringComparison.Ordinal) + "]";
    /// <summary>
    /// Expects input produced by Quote; it removes the outer brackets and undoes the doubling.
    /// </summary>
    private static string Unquote(string szIdentifier) => szIdentifier[1..^1].Replace("]]", "]", StringComparison.Ordinal);

    private void CleanCreated()
    {
        foreach (var item in aszCreated.AsEnumerable().Reverse())
        {
            // Temp entries are re-quoted without the tempdb.. prefix so the drop uses the
            // session's temp table name.
            try { var actual = item.StartsWith("tempdb..", StringComparison.Ordinal) ? Quote(item[8..]) : item; Sql("DROP TABLE "+actual); }
            catch (Exception ex) { oReport.bCleanupComplete=false; var message="Nepodařilo se odstranit "+item+": "+Safe(ex.Message); oReport.aszWarnings.Add(message); fnLog("UPOZORNĚNÍ: "+message); }
        }
        // Clearing both lists lets Create rebuild names from scratch for the fallback attempt.
        aszCreated.Clear(); oNames.Clear();
    }

    internal void Cleanup()
    {
        // The flag makes Cleanup and Dispose run only once, even when both are called.
        if (bDisposed) return;
        bDisposed = true;
        var sw = Stopwatch.StartNew();
        CleanCreated();
        sw.Stop();
        // Accumulated with +=, so time from earlier cleanup stored in the report is kept.
        oReport.dCleanupDurationMs += sw.Elapsed.TotalMilliseconds;
    }
    public void Dispose() => Cleanup();
    /// <summary>
    /// Messages go through cSecurity.Sanitize before they reach the report or the log.
    /// </summary>
    private string Safe(string szMessage) => cSecurity.Sanitize(szMessage, null);
}
