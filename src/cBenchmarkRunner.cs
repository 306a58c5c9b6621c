/*
 * Runs a timed, cycle-based benchmark of an SQL Server over ODBC and fills a cRunReport with the
 * results. Run prepares a workspace, warms the connection and opens four extra worker connections.
 * It then runs every test definition once per cycle, repeating cycles until the requested duration
 * has passed or cancellation is signalled. Each definition pairs a cTestResult with a function
 * that returns a cBatch of timed samples, and the median of each batch becomes that cycle's value.
 * After the loop, per-test statistics are computed over the cycle values. The szCpuSql field is
 * set in Run and shared by the CPU and concurrency tests, so they only work once Run has set it.
 */
using System.Data.Odbc;
using System.Diagnostics;
using System.Globalization;

namespace SQLBenchmark;

/// <summary>
/// Takes the command-line options, the report it fills in place, and a callback that receives
/// progress lines.
/// </summary>
internal sealed class cBenchmarkRunner(cCliOptions oOptions, cRunReport oReport, Action<string> fnLog)
{
    /// <summary>
    /// Identifier of the measuring method; Run copies it into the report.
    /// </summary>
    internal const string szMethodology = "SQLBenchmark.MSSQL.CYCLES.v3";

    /// <summary>
    /// Timed repetitions each measuring function makes per call, that is per cycle. The median of
    /// these samples becomes the cycle value.
    /// </summary>
    private const int iNetSamples = 12;
    private const int iCpuSamples = 2;
    private const int iSeekSamples = 16;
    private const int iReadSamples = 2;
    private const int iRangeSamples = 3;
    private const int iJoinSamples = 2;
    private const int iTxSamples = 10;
    /// <summary>
    /// Row counts are used both to build the SQL and as the exact count the result must match, so
    /// changing one changes the validation too.
    /// </summary>
    private const int iWriteRows = 1000;
    private const int iReadRows = 2000;
    private const int iTempRows = 3000;
    private const int iUpdateRows = 2000;
    private const int iDeleteRows = 2000;
    private const int iSortRows = 8000;
    /// <summary>
    /// Number of CPU queries each worker connection runs at every concurrency level in CON-01.
    /// </summary>
    private const int iConcurrencyQueries = 3;

    /// <summary>
    /// Extra connections opened in Run and used only by Concurrency. They are disposed and cleared
    /// in Run's outer finally.
    /// </summary>
    private readonly List<OdbcConnection> aoWorkers = [];
    /// <summary>
    /// Stays empty until Run builds the query, so Cpu and Concurrency rely on Run having run first.
    /// </summary>
    private string szCpuSql = "";

    /// <summary>
    /// fnCancelled is polled only between cycles, so a running cycle always completes.
    /// </summary>
    internal void Run(OdbcConnection oConnection, Func<bool>? fnCancelled = null)
    {
        // Initialize runs before IsExtended is read and before any test touches the workspace
        // tables.
        using var oWs = new cBenchmarkWorkspace(oConnection, oReport, fnLog);
        oWs.Initialize();
        oReport.szProfileId = oWs.IsExtended ? "EXTENDED-03" : "STANDARD-03";
        oReport.szMethodology = szMethodology;
        // Sums checksums over 20 000 generated numbers on the server. The same text serves the
        // untimed warm-up, CPU-01 and every CON-01 worker.
        szCpuSql = $"SELECT SUM(CONVERT(bigint,CHECKSUM(CONVERT(varchar(25),n)+'ZenneTro-v3')))\n" +
            $"FROM ({cBenchmarkWorkspace.Numbers(20_000)}) AS q";
        // Warm-up and worker setup are timed separately into dPreparationDurationMs and do not
        // count toward the measurement duration.
        var oPrep = Stopwatch.StartNew();
        try
        {
            // Five untimed round trips, so the first NET-01 samples do not carry connection
            // start-up cost.
            using (OdbcCommand warm = oWs.Command("SELECT CAST(1 AS int)"))
            {
                for (int i = 0; i < 5; ++i)
                    warm.ExecuteScalar();
            }

            // One untimed run of the CPU query before any measured execution.
            using (var cpu = oWs.Command(szCpuSql))
                cpu.ExecuteScalar();

            for (int i = 0; i < 4; ++i)
            {
                // Each worker gets a fresh cRunReport rather than oReport.
                aoWorkers.Add(cConnections.Connect(oOptions, new cRunReport()));
            }
        }
        catch (Exception ex)
        {
            // A failure here only adds a warning. If fewer than four workers were opened,
            // Concurrency throws later, so only CON-01 fails instead of the whole run.
            oReport.aszWarnings.Add($"Předpříprava CON-01: {cSecurity.Sanitize(ex.Message, oOptions.szPassword)}");
        }
        finally
        {
            oPrep.Stop();
            oReport.dPreparationDurationMs += oPrep.Elapsed.TotalMilliseconds;
        }
        // This try pairs with the finally that disposes the workers, so they are released even if
        // measurement throws.
        try
        {
        // Results are added to the report in definition order, which is also the execution order
        // inside a cycle.
        var aoDefs = Definitions(oWs);
        foreach (var oDef in aoDefs) oReport.aoTests.Add(oDef.oResult);
        if (!oWs.IsExtended)
        {
            // Single throws unless exactly one definition has this id. In STANDARD mode TX-01 is
            // skipped before any cycle, so its measuring function never runs.
            var tx = aoDefs.Single(oDef => oDef.oResult.szTestId == "TX-01").oResult;
            tx.bSkipped = true;
            tx.szError = "Nedostupné v režimu STANDARD (vyžaduje trvalou tabulku).";
        }
        fnLog($"Režim {oReport.szMode}, {aoDefs.Count(oDef => !oDef.oResult.bSkipped)} aktivních testů.");
        fnLog($"Cyklus obsahuje všechny testy; /T = {oOptions.dDurationMinutes.ToString("0.###", CultureInfo.InvariantCulture)} min, čas se kontroluje po cyklu.");

        // Covers only the cycles; it becomes dMeasurementDurationMs.
        var oWall = Stopwatch.StartNew();
        int iCycle = 0;
        // At least one cycle always runs, even with a zero duration. Because time is checked only
        // after a full cycle, the run can exceed the requested duration by up to one cycle.
        do
        {
            ++iCycle;
            var oCycle = Stopwatch.StartNew();
            int iErrors = 0;
            foreach (var oDef in aoDefs)
            {
                var oResult = oDef.oResult;
                // A test that failed in an earlier cycle is not retried.
                if (oResult.bSkipped || oResult.iErrorSamples > 0) continue;
                // The per-test time includes untimed setup and validation inside fnMeasure, unlike
                // the sample values themselves.
                var oOne = Stopwatch.StartNew();
                try
                {
                    var oBatch = oDef.fnMeasure(iCycle);
                    // An empty batch, or any non-finite or non-positive sample, is treated as a
                    // failure exactly like an exception.
                    if (oBatch.adValues.Count == 0) throw new InvalidOperationException("Test nevrátil žádné vzorky.");
                    if (oBatch.adValues.Any(d => !double.IsFinite(d) || d <= 0))
                        throw new InvalidOperationException("Test vrátil nulovou nebo neplatnou dobu/výkon.");
                    // For NET-01's 12 samples the position is 11 × 0.5 = 5.5, so the value lies
                    // halfway between the 6th and 7th sorted samples.
                    double dMedian = Percentile(oBatch.adValues, 0.5);
                    oResult.aoCycleValues.Add(new cCycleValue
                    {
                        iCycle = iCycle,
                        dValue = dMedian,
                        iSamples = oBatch.adValues.Count,
                        dElapsedMs = oOne.Elapsed.TotalMilliseconds,
                        dtFinishedUtc = DateTimeOffset.UtcNow,
                        dThroughput = oBatch.Throughput,
                    });
                    ++oResult.iSuccessfulCycles;
                    oResult.iValidSamples += oBatch.adValues.Count;
                    // Overwritten on each successful cycle, so the last unit reported wins.
                    oResult.szThroughputUnit = oBatch.szThroughputUnit;
                    // Only CON-01 fills levels; each is stamped with the cycle it came from.
                    foreach (var level in oBatch.aoLevels)
                    {
                        level.iCycle = iCycle;
                        oResult.aoConcurrency.Add(level);
                    }
                }
                catch (Exception ex)
                {
                    // Counted both per cycle and per test. A single error sets iErrorSamples above
                    // zero, which excludes the test from later cycles.
                    ++iErrors;
                    ++oResult.iErrorSamples;
                    oResult.szError = cSecurity.Sanitize(ex.Message, oOptions.szPassword);
                    fnLog($"  {oResult.szTestId}: CHYBA – {oResult.szError}. Další opakování tohoto testu vynechávám.");
                }
                finally
                {
                    oOne.Stop();
                    // Accumulated for failed attempts as well as successful ones.
                    oResult.dElapsedMs += oOne.Elapsed.TotalMilliseconds;
                }
            }
            oCycle.Stop();
            oReport.aoCycles.Add(new cCycleSummary
            {
                iCycle = iCycle,
                dtFinishedUtc = DateTimeOffset.UtcNow,
                dElapsedMs = oCycle.Elapsed.TotalMilliseconds,
                dCumulativeMs = oWall.Elapsed.TotalMilliseconds,
                iErrors = iErrors,
            });
            // Logs the first three cycles and then every tenth, to keep long runs quiet.
            if (iCycle <= 3 || iCycle % 10 == 0)
                fnLog($"Cyklus {iCycle}: {oCycle.Elapsed.TotalSeconds:F2} s, celkem {oWall.Elapsed.TotalMinutes:F2} min, chyby {iErrors}.");
            // Stops early once no test is left to run. Skipped and failed tests both count as
            // finished.
            if (aoDefs.All(oDef => oDef.oResult.bSkipped || oDef.oResult.iErrorSamples > 0))
            {
                oReport.aszWarnings.Add("Všechny aktivní testy selhaly; další cykly by neměly smysl.");
                break;
            }
        } while (oWall.Elapsed < TimeSpan.FromMinutes(oOptions.dDurationMinutes) &&
            (fnCancelled == null || !fnCancelled()));
        oWall.Stop();
        // Cancellation is checked again after the loop so the report records that it ended early.
        if (fnCancelled?.Invoke() == true)
            oReport.aszWarnings.Add("Měření bylo přerušeno pomocí CTRL+C po dokončení posledního cyklu.");
        oReport.dMeasurementDurationMs = oWall.Elapsed.TotalMilliseconds;
        oReport.iCompletedCycles = iCycle;

        // Aggregates the per-cycle medians, so the reported median is a median of medians.
        foreach (var oResult in oReport.aoTests)
        {
            // Tests with no successful cycle keep their default statistics.
            if (oResult.bSkipped || oResult.aoCycleValues.Count == 0) continue;
            var ad = oResult.aoCycleValues.Select(oValue => oValue.dValue).ToList();
            oResult.dMedian = Percentile(ad, 0.5);
            oResult.dP95 = Percentile(ad, 0.95);
            oResult.dMinimum = ad.Min();
            oResult.dMaximum = ad.Max();
            // A test that succeeded in some cycles and later failed still gets statistics, but
            // bSuccess is false.
            oResult.bSuccess = oResult.iErrorSamples == 0;
            var throughput = oResult.aoCycleValues.Where(oValue => oValue.dThroughput.HasValue)
                .Select(oValue => oValue.dThroughput!.Value).ToList();
            // Median of the per-cycle throughputs, or null when no cycle produced one.
            oResult.dThroughputOpsPerSec = throughput.Count > 0 ? Percentile(throughput, 0.5) : null;
        }
        }
        finally
        {
            // Dispose errors are swallowed so that every worker is attempted before the list is
            // cleared.
            foreach (var connection in aoWorkers)
                try { connection.Dispose(); } catch { }
            aoWorkers.Clear();
        }
    }

    /// <summary>
    /// List order is the execution order within a cycle. BLOB-R follows BLOB-W, so in a cycle where
    /// BLOB-W succeeded it reads the row just written. Only CON-01 is marked as higher-is-better,
    /// because its samples are ops/s rather than milliseconds.
    /// </summary>
    private List<cDefinition> Definitions(cBenchmarkWorkspace oWorkspace) =>
    [
        Def("NET-01", "SQL round-trip", "12× SELECT 1; odezva ODBC+síť+SQL, není čistý ping.", "median_sql_roundtrip_ms", "ms", true, (iCycle) => Net(oWorkspace)),
        Def("CPU-01", "SQL výpočet", "2× výpočet a agregace 20 000 syntetických hodnot na SQL Serveru.", "median_batch_ms", "ms", true, (iCycle) => Cpu(oWorkspace)),
        Def("TMP-01", "tempdb", "Vytvoření, vložení 3000 řádků a odstranění místní #tabulky v jednom měřeném bloku.", "median_batch_ms", "ms", true, (iCycle) => TempDb(oWorkspace)),
        Def("READ-01", "Čtení", "2× načtení 2000 řádků (včetně přenosu a fetch).", "median_fetch_ms", "ms", true, (iCycle) => Read(oWorkspace)),
        Def("WRITE-01", "Zápis", "Vložení 1000 řádků v jednom SQL příkazu (bez přípravy tabulky).", "median_insert_ms", "ms", true, (iCycle) => Write(oWorkspace)),
        Def("CON-01", "Souběh", "1, 2, 4 paralelní ODBC spojení, po 3 CPU dotazech na spojení; hlavní metrika ops/s při 4 spojení.", "throughput_ops_per_second", "ops/s", false, (iCycle) => Concurrency()),
        Def("IDX-01", "INDEX SEEK", "16× parametrizované vyhledání jednotlivého řádku podle unikátního indexu.", "median_seek_ms", "ms", true, (iCycle) => Seek(oWorkspace, iCycle)),
        Def("IDX-02", "RANGE SCAN", "3× čtení 500 souvislých řádků podle clustered indexu.", "median_range_fetch_ms", "ms", true, (iCycle) => Range(oWorkspace, iCycle)),
        Def("BLOB-W", "Binární zápis", "Přenos a zápis 1 MiB pseudonáhodných dat VARBINARY(MAX); mimo měření je smazání předchozí hodnoty.", "median_blob_write_ms", "ms", true, (iCycle) => BlobWrite(oWorkspace)),
        Def("BLOB-R", "Binární čtení", "Načtení 1 MiB VARBINARY(MAX) do klientského byte[]; ověření obsahu mimo měřený interval.", "median_blob_read_ms", "ms", true, (iCycle) => BlobRead(oWorkspace)),
        Def("JOIN-01", "JOIN", "2× JOIN 50 000/1000 řádků s filtrem 100 skupin; čtení výsledku do klienta.", "median_join_fetch_ms", "ms", true, (iCycle) => Join(oWorkspace)),
        Def("SORT-01", "ORDER BY", "Seřazení a načtení TOP 8000 podle neindexovaného sort_key; serverové třídění a fetch.", "median_sort_fetch_ms", "ms", true, (iCycle) => Sort(oWorkspace)),
        Def("UPD-01", "UPDATE", "UPDATE 2000 řádků v jednom příkazu; data se připravují mimo měření.", "median_update_ms", "ms", true, (iCycle) => Update(oWorkspace)),
        Def("DEL-01", "DELETE", "DELETE 2000 řádků v jednom příkazu; data se připravují mimo měření.", "median_delete_ms", "ms", true, (iCycle) => Delete(oWorkspace)),
        Def("TX-01", "COMMIT", "Pouze EXTENDED: 10 jednotlivých INSERT+COMMIT do trvalé tabulky; měří pozorovanou dobu klienta.", "median_commit_ms", "ms", true, (iCycle) => Transactions(oWorkspace, iCycle)),
    ];

    /// <summary>
    /// Wraps the metadata into a new cTestResult bound to its measuring function.
    /// </summary>
    private static cDefinition Def(string szId, string szTitle, string szDescription, string szMetric, string szUnit,
        bool bLowerIsBetter, Func<int, cBatch> fnMeasure) =>
        new(
            new cTestResult { szTestId = szId, szTitle = szTitle, szDescription = szDescription, szMetric = szMetric,
                szUnit = szUnit, bLowerIsBetter = bLowerIsBetter }, fnMeasure);

    /// <summary>
    /// The command is reused across samples, and each sample times a single ExecuteScalar.
    /// </summary>
    private static cBatch Net(cBenchmarkWorkspace oWs)
    {
        var oBatch = new cBatch();
        using var cmd = oWs.Command("SELECT CAST(1 AS int)");
        for (int i = 0; i < iNetSamples; ++i)
        {
            long ln = Stopwatch.GetTimestamp();
            object? sc = cmd.ExecuteScalar();
            double d = Elapsed(ln);
            // The result check happens after the timer is read, so it is not part of the sample.
            if (Convert.ToInt32(sc, CultureInfo.InvariantCulture) != 1) throw new InvalidOperationException("NET: SELECT 1 != 1");
            oBatch.Add(d);
        }
        return oBatch;
    }

    private cBatch Cpu(cBenchmarkWorkspace oWs)
    {
        var oBatch = new cBatch();
        using var cmd = oWs.Command(szCpuSql);
        for (int i = 0; i < iCpuSamples; ++i)
        {
            long ln = Stopwatch.GetTimestamp();
            object? sc = cmd.ExecuteScalar();
            double d = Elapsed(ln);
            // A null or DBNull aggregate fails the test; the sum's value itself is not checked.
            if (sc == null || sc == DBNull.Value) throw new InvalidOperationException("CPU: prázdná agregace.");
            oBatch.Add(d);
        }
        return oBatch;
    }

    private static cBatch TempDb(cBenchmarkWorkspace oWs)
    {
        // The leading '#' makes the table a session-local temporary table in tempdb.
        string temp = cBenchmarkWorkspace.Quote("#" + oWs.Prefix + "tmp");
        var oBatch = new cBatch { szThroughputUnit = "řádků/s" };
        try
        {
            // One sample covers create, insert, row-count check and drop together. For example,
            // 3000 rows in 150 ms gives 3000 × 1000 / 150 = 20 000 rows/s.
            long ln = Stopwatch.GetTimestamp();
            oWs.Sql($"CREATE TABLE {temp} (id int NOT NULL, payload char(200) NOT NULL)");
            oWs.Sql($"INSERT INTO {temp}(id,payload) SELECT CONVERT(int,n),REPLICATE('T',200) FROM ({cBenchmarkWorkspace.Numbers(iTempRows)}) AS q");
            oWs.ExpectCount(temp, iTempRows);
            oWs.Sql($"DROP TABLE {temp}");
            oBatch.Add(Elapsed(ln), iTempRows);
        }
        finally
        {
            // Runs even after a failure mid-block and ignores its own errors, so a leftover table
            // does not break the next cycle's CREATE.
            try { oWs.Sql($"IF OBJECT_ID('tempdb..#{oWs.Prefix}tmp','U') IS NOT NULL DROP TABLE {temp}"); } catch { }
        }
        return oBatch;
    }

    private static cBatch Read(cBenchmarkWorkspace oWs)
    {
        var oBatch = new cBatch { szThroughputUnit = "řádků/s" };
        using var cmd = oWs.Command($"SELECT TOP ({iReadRows}) id,payload FROM {oWs.Data} ORDER BY id");
        for (int i = 0; i < iReadSamples; ++i)
        {
            long ln = Stopwatch.GetTimestamp();
            int n = 0, check = 0;
            using (var rd = cmd.ExecuteReader())
                while (rd.Read()) { ++n; check += rd.GetInt32(0) + rd.GetString(1).Length; }
            double d = Elapsed(ln);
            // Exactly 2000 rows must arrive; fewer, for example from a smaller data table, fail
            // the test.
            if (n != iReadRows || check <= 0) throw new InvalidOperationException($"READ: počet {n} != {iReadRows}");
            oBatch.Add(d, n);
        }
        return oBatch;
    }

    private static cBatch Write(cBenchmarkWorkspace oWs)
    {
        // Emptying the table happens before timing starts.
        oWs.Sql($"DELETE FROM {oWs.Write}");
        var oBatch = new cBatch { szThroughputUnit = "řádků/s" };
        using var cmd = oWs.Command($"INSERT INTO {oWs.Write}(id,payload)\nSELECT CONVERT(int,n), REPLICATE('W',200)\nFROM ({cBenchmarkWorkspace.Numbers(iWriteRows)}) AS q");
        // The single sample is one INSERT…SELECT of 1000 rows; the count check follows outside the
        // timed part.
        long ln = Stopwatch.GetTimestamp();
        cmd.ExecuteNonQuery();
        oBatch.Add(Elapsed(ln), iWriteRows);
        oWs.ExpectCount(oWs.Write, iWriteRows);
        return oBatch;
    }

    private cBatch Concurrency()
    {
        // Requires all four workers opened during preparation; otherwise CON-01 fails.
        if (aoWorkers.Count != 4) throw new InvalidOperationException("Nelze navázat 4 samostatná ODBC spojení pro CON-01.");
        var oBatch = new cBatch { szThroughputUnit = "ops/s" };
        // Runs the same load at 1, 2 and 4 parallel connections, each connection running 3
        // queries.
        foreach (int iWorkers in new[] { 1, 2, 4 })
        {
            // Tasks create their command and block on the gate, so timing starts just before they
            // are released together.
            using var oGate = new ManualResetEventSlim(false);
            var atasks = aoWorkers.Take(iWorkers).Select(oConnection => Task.Run(() =>
            {
                // Each query may run up to 90 seconds before the driver times it out.
                using var oCommand = new OdbcCommand(szCpuSql, oConnection) { CommandTimeout = 90 };
                oGate.Wait();
                for (int i = 0; i < iConcurrencyQueries; ++i)
                    if (oCommand.ExecuteScalar() == null) throw new InvalidOperationException("CON: prázdný CPU výsledek.");
                return iConcurrencyQueries;
            })).ToArray();
            var oOne = Stopwatch.StartNew();
            oGate.Set();
            // A failing task makes WaitAll throw an AggregateException, which Run records as the
            // test's error.
            Task.WaitAll(atasks);
            oOne.Stop();
            int iDone = atasks.Sum(oTask => oTask.Result);
            // For example, 4 workers × 3 queries = 12 queries in 0.6 s gives 20 ops/s.
            double dOps = iDone / oOne.Elapsed.TotalSeconds;
            oBatch.aoLevels.Add(new cConcurrencyLevel
            {
                iWorkers = iWorkers,
                iCompletedQueries = iDone,
                dElapsedMs = oOne.Elapsed.TotalMilliseconds,
                dOpsPerSec = dOps,
            });
            if (iWorkers == 4)
            {
                // Dokončený bariérový blok = jedna kompletní cyklová hodnota. Jako surovou hodnotu používáme i průběžný ops/s.
                oBatch.adValues.Add(dOps);
                // Add is not used here, so dMeasuredMs stays 0. The override makes Throughput
                // report ops/s directly, and the batch median is in ops/s.
                oBatch.dThroughputOverride = dOps;
            }
        }
        return oBatch;
    }

    private static cBatch Seek(cBenchmarkWorkspace oWs, int iCycle)
    {
        var oBatch = new cBatch();
        using var cmd = oWs.Command($"SELECT id,group_id FROM {oWs.Data} WHERE id=?");
        var p = cmd.Parameters.Add("p_id", OdbcType.Int);
        for (int i = 0; i < iSeekSamples; ++i)
        {
            // Long arithmetic keeps the product from overflowing, and the modulo keeps the key in
            // 1..iDataRows. For cycle 1 and i = 2, the pre-modulo value is 7919 + 8186 = 16105.
            int key = 1 + (int)((iCycle * 7919L + i * 4093L) % cBenchmarkWorkspace.iDataRows);
            p.Value = key;
            long ln = Stopwatch.GetTimestamp();
            object? sc = cmd.ExecuteScalar();
            double d = Elapsed(ln);
            // ExecuteScalar returns the first column, id, which must equal the requested key.
            if (Convert.ToInt32(sc, CultureInfo.InvariantCulture) != key) throw new InvalidOperationException("IDX-01: chybný klíč.");
            oBatch.Add(d);
        }
        return oBatch;
    }

    private static cBatch Range(cBenchmarkWorkspace oWs, int iCycle)
    {
        const int iWidth = 500;
        var oBatch = new cBatch { szThroughputUnit = "řádků/s" };
        using var cmd = oWs.Command($"SELECT id,payload FROM {oWs.Data} WHERE id BETWEEN ? AND ? ORDER BY id");
        var pFrom = cmd.Parameters.Add("p_from", OdbcType.Int);
        var pTo = cmd.Parameters.Add("p_to", OdbcType.Int);
        for (int i = 0; i < iRangeSamples; ++i)
        {
            // The start lies in 1..iDataRows−500, so the last id, start + 499, stays within the
            // table. For cycle 2 and i = 1, the pre-modulo value is 262 + 1709 = 1971.
            int iFrom = 1 + (int)((iCycle * 131L + i * 1709L) % (cBenchmarkWorkspace.iDataRows - iWidth));
            pFrom.Value = iFrom; pTo.Value = iFrom + iWidth - 1;
            long ln = Stopwatch.GetTimestamp();
            int n = 0;
            using (var rd = cmd.ExecuteReader())
                while (rd.Read()) { rd.GetInt32(0); rd.GetString(1); ++n; }
            double d = Elapsed(ln);
            // Exactly 500 rows are expected, which holds only if the ids in the range are
            // contiguous.
            if (n != iWidth) throw new InvalidOperationException($"IDX-02: {n}/{iWidth} řádků.");
            oBatch.Add(d, iWidth);
        }
        return oBatch;
    }

    private static cBatch BlobWrite(cBenchmarkWorkspace oWs)
    {
        // The previous blob is removed before timing starts.
        oWs.Sql($"DELETE FROM {oWs.Blob} WHERE id=1");
        var oBatch = new cBatch { szThroughputUnit = "MiB/s" };
        long ln = Stopwatch.GetTimestamp();
        oWs.InsertBlob();
        // One unit per sample, so Throughput gives blobs per second, labelled MiB/s.
        oBatch.Add(Elapsed(ln), 1);
        // The length check runs after the timed insert.
        long lnLen = Convert.ToInt64(oWs.Scalar($"SELECT DATALENGTH(content) FROM {oWs.Blob} WHERE id=1"), CultureInfo.InvariantCulture);
        if (lnLen != cBenchmarkWorkspace.iBlobBytes) throw new InvalidOperationException("BLOB-W: chybná délka zapsaných dat.");
        return oBatch;
    }

    private static cBatch BlobRead(cBenchmarkWorkspace oWs)
    {
        var oBatch = new cBatch { szThroughputUnit = "MiB/s" };
        using var cmd = oWs.Command($"SELECT content FROM {oWs.Blob} WHERE id=1");
        long ln = Stopwatch.GetTimestamp();
        object? sc = cmd.ExecuteScalar();
        double d = Elapsed(ln);
        // The byte-for-byte comparison with BlobPayload runs after the timer is read.
        if (sc is not byte[] ab || !ab.AsSpan().SequenceEqual(oWs.BlobPayload)) throw new InvalidOperationException("BLOB-R: obsah nebo délka souboru nesouhlasí.");
        oBatch.Add(d);
        return oBatch;
    }

    private static cBatch Join(cBenchmarkWorkspace oWs)
    {
        const int iOrders = 5_000;
        var oBatch = new cBatch { szThroughputUnit = "řádků/s" };
        // Group ids 21..120 select 100 parent rows, and the join must return exactly 5000 rows.
        using var cmd = oWs.Command($"SELECT d.id,p.id FROM {oWs.Data} AS d\nINNER JOIN {oWs.Parent} AS p ON d.group_id=p.id\nWHERE p.id BETWEEN 21 AND 120");
        for (int i = 0; i < iJoinSamples; ++i)
        {
            long ln = Stopwatch.GetTimestamp();
            int n = 0;
            using (var rd = cmd.ExecuteReader())
                while (rd.Read()) { rd.GetInt32(0); rd.GetInt32(1); ++n; }
            double d = Elapsed(ln);
            if (n != iOrders) throw new InvalidOperationException($"JOIN: počet {n} != {iOrders}.");
            oBatch.Add(d, n);
        }
        return oBatch;
    }

    private static cBatch Sort(cBenchmarkWorkspace oWs)
    {
        var oBatch = new cBatch { szThroughputUnit = "řádků/s" };
        using var cmd = oWs.Command($"SELECT TOP ({iSortRows}) id,sort_key FROM {oWs.Data} ORDER BY sort_key DESC,id ASC");
        long ln = Stopwatch.GetTimestamp();
        int n = 0, previous = int.MaxValue;
        using (var rd = cmd.ExecuteReader())
            while (rd.Read()) { rd.GetInt32(0); int key = rd.GetInt32(1); if (key > previous) throw new InvalidOperationException("SORT: špatné pořadí."); previous = key; ++n; }
        double d = Elapsed(ln);
        if (n != iSortRows) throw new InvalidOperationException($"SORT: počet {n} != {iSortRows}.");
        oBatch.Add(d, n);
        return oBatch;
    }

    private static cBatch Update(cBenchmarkWorkspace oWs)
    {
        // The mutation table is reset before timing, so every cycle updates the same starting
        // data.
        oWs.ResetMutation();
        var oBatch = new cBatch { szThroughputUnit = "řádků/s" };
        using var cmd = oWs.Command($"UPDATE {oWs.Mutation} SET amount=amount+1 WHERE id<={iUpdateRows}");
        long ln = Stopwatch.GetTimestamp();
        int iAffected = cmd.ExecuteNonQuery();
        double d = Elapsed(ln);
        // The affected-row count must match exactly; otherwise the test fails.
        if (iAffected != iUpdateRows) throw new InvalidOperationException($"UPD: zasaženo {iAffected}/{iUpdateRows}.");
        oBatch.Add(d, iAffected);
        return oBatch;
    }

    private static cBatch Delete(cBenchmarkWorkspace oWs)
    {
        oWs.ResetMutation();
        var oBatch = new cBatch { szThroughputUnit = "řádků/s" };
        using var cmd = oWs.Command($"DELETE FROM {oWs.Mutation} WHERE id<={iDeleteRows}");
        long ln = Stopwatch.GetTimestamp();
        int iAffected = cmd.ExecuteNonQuery();
        double d = Elapsed(ln);
        if (iAffected != iDeleteRows) throw new InvalidOperationException($"DEL: zasaženo {iAffected}/{iDeleteRows}.");
        oBatch.Add(d, iAffected);
        return oBatch;
    }

    private static cBatch Transactions(cBenchmarkWorkspace oWs, int iCycle)
    {
        // Guards direct calls; in STANDARD mode Run already skips this test.
        if (!oWs.IsExtended) throw new InvalidOperationException("TX-01 vyžaduje EXTENDED.");
        oWs.Sql($"DELETE FROM {oWs.Tx}");
        var oBatch = new cBatch();
        using var cmd = oWs.Command($"INSERT INTO {oWs.Tx}(id,amount) VALUES(?,1)");
        var p = cmd.Parameters.Add("p_id", OdbcType.BigInt);
        for (int i = 0; i < iTxSamples; ++i)
        {
            // Ids are iCycle*100+i, so cycle 3 uses 300..309. The table is emptied first, so ids
            // cannot collide within the cycle.
            p.Value = iCycle * 100L + i;
            using OdbcTransaction tx = cmd.Connection!.BeginTransaction();
            cmd.Transaction = tx;
            long ln = Stopwatch.GetTimestamp();
            int n = cmd.ExecuteNonQuery();
            tx.Commit();
            double d = Elapsed(ln);
            // Detaches the command before the transaction is disposed at the end of the iteration.
            cmd.Transaction = null;
            if (n != 1) throw new InvalidOperationException("TX: INSERT != 1.");
            oBatch.Add(d);
        }
        // All 10 committed rows must be present after the loop.
        oWs.ExpectCount(oWs.Tx, iTxSamples);
        return oBatch;
    }

    /// <summary>
    /// Milliseconds since a Stopwatch timestamp taken before the timed call.
    /// </summary>
    private static double Elapsed(long ln) => Stopwatch.GetElapsedTime(ln).TotalMilliseconds;

    /// <summary>
    /// Linear interpolation between sorted neighbours; an empty input throws. For [10, 20, 30, 40]
    /// at 0.95, the position is 2.85, so the result is 30 + 10 × 0.85 = 38.5. At 1.0, hi is clamped
    /// to the last index.
    /// </summary>
    internal static double Percentile(IEnumerable<double> aoValues, double dPercentile)
    {
        var ad = aoValues.OrderBy(dValue => dValue).ToList();
        if (ad.Count == 0) throw new ArgumentException("Prázdné měření.");
        double d = (ad.Count - 1) * dPercentile;
        int lo = (int)Math.Floor(d), hi = Math.Min(ad.Count - 1, lo + 1);
        return ad[lo] + (ad[hi] - ad[lo]) * (d - lo);
    }

    /// <summary>
    /// Collects one measuring call's samples, total timed milliseconds and work units; Run derives
    /// the cycle value and throughput from it.
    /// </summary>
    private sealed class cBatch
    {
        public List<double> adValues { get; } = [];
        public double dMeasuredMs { get; set; }
        public long lnWorkUnits { get; set; }
        public List<cConcurrencyLevel> aoLevels { get; } = [];
        public double? dThroughputOverride { get; set; }
        public string szThroughputUnit { get; set; } = "ops/s";

        /// <summary>
        /// Units default to 1, so tests that pass no count measure operations rather than rows.
        /// </summary>
        public void Add(double dMilliseconds, long lnUnits = 1)
        {
            adValues.Add(dMilliseconds);
            dMeasuredMs += dMilliseconds;
            lnWorkUnits += lnUnits;
        }

        /// <summary>
        /// For example, READ samples of 40 ms and 60 ms with 2000 rows each give 4000 × 1000 / 100
        /// = 40 000 rows/s. An override takes precedence, and zero measured time yields null.
        /// </summary>
        public double? Throughput => dThroughputOverride ?? (dMeasuredMs > 0 ? lnWorkUnits * 1000.0 / dMeasuredMs : null);
    }

    /// <summary>
    /// Pairs the report entry that a test fills with the function called once per cycle, which
    /// receives the cycle number.
    /// </summary>
    private sealed record cDefinition(cTestResult oResult, Func<int, cBatch> fnMeasure);
}
