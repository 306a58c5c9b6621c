/*
 * Runs one benchmark session from the command line and turns its outcome into a process exit code.
 * Parsed options choose help, a checksum check of an earlier HTML report, or a measurement run. A
 * measurement run connects over ODBC, verifies the IČO, and reads server details. It then hands
 * the connection to cBenchmarkRunner, which polls a Ctrl+C flag. Afterwards the run is compared
 * with the embedded baselines, saved as HTML and optionally exported as a draft baseline. Exit
 * codes: 0 success, 1 checksum mismatch, 2 format or argument error, 3 unsupported platform, 4
 * failed tests, 5 run or cleanup error, 6 IČO rejected.
 */
using System.Globalization;
using System.Data.Odbc;
using System.Threading;

namespace SQLBenchmark;
internal static class Program
{
    private static int Main(string[] aszArguments)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Console.WriteLine("SQLBenchmark 1.0.1 | AlriDor, s.r.o.");
        Console.WriteLine("ODBC benchmark Microsoft SQL Server · STANDARD / EXTENDED");
        Console.WriteLine(new string('─', 65));
        try
        {
            // Parsing errors arrive as cCliException and are caught by the outer handler, which
            // returns 2.
            cCliOptions oOptions = cCliParser.Parse(aszArguments);
            if (oOptions.bShowHelp) { ShowHelp(); return 0; }

            if (oOptions.szCheckCrcPath != null)
            {
                (bool bOk, string szMessage) oCrcResult = cCrcReport.Verify(oOptions.szCheckCrcPath);
                Console.WriteLine(oCrcResult.szMessage);
                // Format problems, including unreadable files that Verify reports with the same
                // prefix, exit with 2; a checksum that does not match exits with 1.
                return oCrcResult.bOk ? 0 : (oCrcResult.szMessage.StartsWith("CHYBA FORMÁTU", StringComparison.Ordinal) ? 2 : 1);
            }

            // Only the exact string "Microsoft SQL" goes on; any other platform exits with 3
            // before a connection or report is made.
            if (oOptions.szPlatform != "Microsoft SQL")
            {
                Console.Error.WriteLine("Platforma '" + oOptions.szPlatform + "' zatím není implementována.");
                return 3;
            }

            cRunReport oReport = new cRunReport
            {
                szRunId = Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture),
                szVersion = "1.0.1",
                dRequestedDurationMinutes = oOptions.dDurationMinutes,
                szPlatform = oOptions.szPlatform,
                dtStartedUtc = DateTimeOffset.UtcNow,
                oClient = cEnvironmentInspector.ReadClient(),
                szTarget = oOptions.szTarget,
                szAuthentication = oOptions.bTrusted ? "Windows trusted" : "SQL / ODBC DSN",
                szIco = oOptions.szIco
            };

            Console.WriteLine("Cíl: " + oReport.szTarget);
            Console.WriteLine("Délka měření: " + oOptions.dDurationMinutes.ToString("0.###", CultureInfo.InvariantCulture) + " min; vždy dokončit celý cyklus.");
            Console.WriteLine("Režim: automaticky EXTENDED, při neúspěšné přípravě STANDARD.");

            // Set only after verification succeeds, so a failed connection still produces an HTML
            // report but never a baseline export.
            bool bIcoVerified = false;
            using CancellationTokenSource oCancellation = new CancellationTokenSource();
            // Setting Cancel to true keeps the process alive, so Ctrl+C only raises a flag. The
            // runner polls that flag, so the current cycle finishes and cleanup can still run.
            // Repeated presses print the notice only once.
            ConsoleCancelEventHandler oHandler = delegate(object? _, ConsoleCancelEventArgs oEvent)
            {
                oEvent.Cancel = true;
                if (!oCancellation.IsCancellationRequested)
                {
                    oCancellation.Cancel();
                    Console.WriteLine("CTRL+C: dokončím právě běžící cyklus a uklidím tabulky.");
                }
            };
            Console.CancelKeyPress += oHandler;
            try
            {
                using OdbcConnection oConnection = cConnections.Connect(oOptions, oReport);
                // A rejected IČO exits with 6 straight away, before any HTML is written; other
                // exceptions are stored in the report and the run still produces output.
                cIcoVerifier.Verify(oConnection, oOptions.szIco);
                oReport.bIcoVerified = true;
                Console.WriteLine("IČO: " + oOptions.szIco + " – ověřeno.");
                bIcoVerified = true;
                // Server details are read only after the IČO check, so a rejected run touches
                // nothing further on the server.
                oReport.oServer = cEnvironmentInspector.ReadSqlServer(oConnection);
                new cBenchmarkRunner(oOptions, oReport, Console.WriteLine).Run(oConnection, () => oCancellation.IsCancellationRequested);
            }
            catch (cIcoVerificationException oIco)
            {
                Console.Error.WriteLine("OVĚŘENÍ IČO: " + cSecurity.Sanitize(oIco.Message, oOptions.szPassword));
                return 6;
            }
            catch (Exception oException)
            {
                oReport.szRunError = cSecurity.Sanitize(oException.Message, oOptions.szPassword);
                Console.Error.WriteLine("CHYBA BĚHU: " + oReport.szRunError);
            }
            finally
            {
                // The handler is detached on every path, so later Ctrl+C presses during report
                // writing end the process normally.
                Console.CancelKeyPress -= oHandler;
            }

            oReport.dtFinishedUtc = DateTimeOffset.UtcNow;
            // Compare must run before Save because it writes the baseline fields and per-test
            // index values that the HTML shows.
            oReport.szBaselineStatus = cBaselines.Compare(oReport);

            // Without /OUT the file goes to the working directory, named with the local
            // start-of-save time down to seconds.
            string szOutPath = oOptions.szOutPath ?? Path.Combine(
                Environment.CurrentDirectory,
                "SQLBenchmark_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".html");
            cHtmlReport.Save(oReport, szOutPath);
            Console.WriteLine("HTML: " + Path.GetFullPath(szOutPath));

            if (oOptions.szExportBaselinePath != null && bIcoVerified)
            {
                // A draft baseline is written only if at least one test succeeded; otherwise the
                // file is not created.
                if (oReport.aoTests.Any(oTest => oTest.bSuccess))
                {
                    cBaselines.ExportCandidate(oReport, oOptions.szExportBaselinePath);
                    Console.WriteLine("Návrh etalonu: " + Path.GetFullPath(oOptions.szExportBaselinePath));
                }
            }

            // Skipped tests count neither as failures nor as OK, so OK is the total minus both
            // counts.
            int iFailed = oReport.aoTests.Count(oTest => !oTest.bSuccess && !oTest.bSkipped);
            int iSkipped = oReport.aoTests.Count(oTest => oTest.bSkipped);
            Console.WriteLine($"Hotovo: {oReport.iCompletedCycles} cyklů, {oReport.aoTests.Count - iFailed - iSkipped} OK, {iFailed} chyb, {iSkipped} vynecháno.");
            if (!oReport.bCleanupComplete) { Console.Error.WriteLine("VAROVÁNÍ: některé testovací objekty se nepodařilo odstranit, viz HTML."); }
            // A run error or incomplete cleanup returns 5 and takes precedence over failed tests,
            // which return 4.
            if (oReport.szRunError != null || !oReport.bCleanupComplete) { return 5; }
            return iFailed == 0 ? 0 : 4;
        }
        catch (cCliException oException)
        {
            Console.Error.WriteLine("CHYBNÉ ARGUMENTY: " + oException.Message);
            Console.Error.WriteLine("Nápověda: SQLBenchmark /?");
            return 2;
        }
        catch (Exception oException)
        {
            Console.Error.WriteLine("CHYBA: " + cSecurity.Sanitize(oException.Message, null));
            return 5;
        }
    }

    private static void ShowHelp()
    {
        Console.WriteLine("Použití: SQLBenchmark /D <cíl> [/L <login> /H <heslo>] [/T <minuty>] [/OUT <html>] /ICO <IČO>");
        Console.WriteLine("         SQLBenchmark /TD <cíl> [/T <minuty>] [/OUT <html>] /ICO <IČO>");
        Console.WriteLine("         SQLBenchmark @soubor_s_argumenty | /?");
        Console.WriteLine();
        Console.WriteLine(" /D      host\\instance:databáze, host:databáze nebo ODBC DSN.");
        Console.WriteLine(" /TD     Stejný cíl, ale Windows trusted authentication (bez /L a /H).");
        Console.WriteLine(" /L      Přihlašovací jméno (s /D).");
        Console.WriteLine(" /H      Heslo (s /D). V @souboru lze použít uvozovky.");
        Console.WriteLine(" /P      Microsoft SQL (výchozí), Oracle, PostgreSQL, Informix.");
        Console.WriteLine(" /T      Požadované trvání v minutách (výchozí je 5 minut).");
        Console.WriteLine(" /OUT    Výstupní soubor ve formátu HTML.");
        Console.WriteLine(" /ICO    Povinně poslední argument. Bez zadané nebo při špatně zadané");
        Console.WriteLine("         hodnotě žádný benchmark ani výsledné HTML nevznikne.");
        Console.WriteLine(" @file   Argumenty v textovém souboru UTF-8; # zahajuje komentář.");
        Console.WriteLine(" /?      Nápověda");
        Console.WriteLine();
        Console.WriteLine("Upozornění:");
        Console.WriteLine(" Pro platformu Microsoft SQL je vyžadováno, aby byl na stanici nainstalován");
        Console.WriteLine(" ODBC driver \"ODBC Driver 18 for SQL Server\".");
    }
}
