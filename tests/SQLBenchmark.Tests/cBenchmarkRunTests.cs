using System.Data.Odbc;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace SQLBenchmark.Tests;

/// <summary>
/// The SQL Server stand-in on a free port with its own data folder, logins "bench" and "denied"
/// (no DDL outside tempdb), and the company ID registered in bench and master.
/// </summary>
public sealed class cStandInFixture : IDisposable
{
    internal const string szPassword = "Tajné heslo;1";
    internal const string szIco = "12345679";
    private readonly Process oProcess;
    internal string szServer { get; }

    public cStandInFixture()
    {
        string szConfiguration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        ProcessStartInfo oStart = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (string szArgument in new[] { Path.Combine(cProgram.szRepository, "stubs/SqlServerStandIn/bin", szConfiguration, "net10.0/SqlServerStandIn.dll"),
            "--port", "0", "--data", cProgram.TempFolder(), "--login", "bench:" + szPassword, "--login", "denied:" + szPassword, "--deny-ddl", "denied" })
        {
            oStart.ArgumentList.Add(szArgument);
        }
        oProcess = Process.Start(oStart)!;
        // Port 0 leaves the choice of port to the system, so the first output line is read to
        // learn it, and the server is written as address, comma, port.
        string szLine = oProcess.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The stand-in did not start.");
        szServer = "127.0.0.1," + Regex.Match(szLine, @"127\.0\.0\.1:(\d+)").Groups[1].Value;
        // Both databases get the table and the registered ID, since tests run against each; the
        // password sits in braces so its semicolon stays part of the PWD value.
        foreach (string szDatabase in new[] { "bench", "master" })
        {
            using OdbcConnection oConnection = new OdbcConnection($"Driver={{ODBC Driver 18 for SQL Server}};Server={szServer};Database={szDatabase};UID=bench;PWD={{{szPassword}}};");
            oConnection.Open();
            using OdbcCommand oSchema = new OdbcCommand(File.ReadAllText(Path.Combine(cProgram.szRepository, "src/ksbench_ico.sql")), oConnection);
            oSchema.ExecuteNonQuery();
            using OdbcCommand oInsert = new OdbcCommand("INSERT INTO dbo.ksbench_ico (ico) VALUES (?)", oConnection);
            // ODBC binds parameters by position to the ? marker, so the name given here plays no
            // part.
            oInsert.Parameters.Add("p_ico", OdbcType.VarChar, 8).Value = szIco;
            oInsert.ExecuteNonQuery();
        }
    }

    public void Dispose()
    {
        oProcess.Kill(true);
        oProcess.WaitForExit();
        oProcess.Dispose();
    }
}

public class cBenchmarkRunTests(cStandInFixture oStandIn) : IClassFixture<cStandInFixture>
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test writes its report and other files
    /// into its own temporary folder.
    /// </summary>
    private readonly string szFolder = cProgram.TempFolder();

    private (int iExitCode, string szOutput, string? szHtml) Run(string szDatabase, string szLogin, string szPassword, string szIco, params string[] aszMore)
    {
        string szHtmlPath = Path.Combine(szFolder, "report.html");
        (int iExitCode, string szOutput) = cProgram.Run(szFolder, [.. new[] { "/D", oStandIn.szServer + ":" + szDatabase, "/L", szLogin, "/H", szPassword, "/T", "0.01", "/OUT", szHtmlPath }, .. aszMore, "/ICO", szIco]);
        // The report is HTML-decoded so the assertions can look for plain text; a run that wrote
        // no report gives null.
        return (iExitCode, szOutput, File.Exists(szHtmlPath) ? System.Net.WebUtility.HtmlDecode(File.ReadAllText(szHtmlPath)) : null);
    }

    [Fact]
    public void ExtendedRunPassesEveryTestAndWritesAnIntactReport()
    {
        (int iExitCode, string szOutput, string? szHtml) = Run("bench", "bench", cStandInFixture.szPassword, cStandInFixture.szIco);
        Assert.True(iExitCode == 0, szOutput);
        Assert.Contains("Hotovo: 1 cyklů, 15 OK, 0 chyb, 0 vynecháno.", szOutput);
        Assert.NotNull(szHtml);
        Assert.Contains("<b>Režim</b>EXTENDED", szHtml);
        Assert.Contains("Dokončen bez hlášených chyb", szHtml);
        Assert.Contains("<b>SQL databáze</b>bench", szHtml);
        Assert.DoesNotContain("Tajné", szHtml);
        Assert.True(cCrcReport.Verify(Path.Combine(szFolder, "report.html")).bOk);
    }

    /// <summary>
    /// The second case appends a digit to the registered ID, so an ID that only begins with a
    /// registered one must be refused as well.
    /// </summary>
    [Theory]
    [InlineData("87654321")]
    [InlineData(cStandInFixture.szIco + "0")]
    public void UnregisteredCompanyIdExitsSixWithoutReport(string szIco)
    {
        (int iExitCode, string szOutput, string? szHtml) = Run("bench", "bench", cStandInFixture.szPassword, szIco);
        Assert.Equal(6, iExitCode);
        Assert.Contains("OVĚŘENÍ IČO: ", szOutput);
        Assert.Null(szHtml);
    }

    [Fact]
    public void SystemDatabaseRunsStandardAndSkipsTx()
    {
        (int iExitCode, string szOutput, string? szHtml) = Run("master", "bench", cStandInFixture.szPassword, cStandInFixture.szIco);
        Assert.True(iExitCode == 0, szOutput);
        // In master the run shows 14 OK and 1 skipped, where bench gives 15 OK.
        Assert.Contains("14 OK, 0 chyb, 1 vynecháno", szOutput);
        Assert.Contains("Systémová databáze master", szHtml);
        Assert.Contains("<b>Režim</b>STANDARD", szHtml);
    }

    [Fact]
    public void DeniedDdlFallsBackToStandard()
    {
        (int iExitCode, string szOutput, string? szHtml) = Run("bench", "denied", cStandInFixture.szPassword, cStandInFixture.szIco);
        Assert.True(iExitCode == 0, szOutput);
        Assert.Contains("EXTENDED není povolen (DDL/DML)", szOutput);
        Assert.Contains("<b>Režim</b>STANDARD", szHtml);
    }

    [Fact]
    public void FailedConnectionStillWritesReportWithMaskedAttempt()
    {
        (int iExitCode, string szOutput, string? szHtml) = Run("bench", "bench", "Wrong;secret", cStandInFixture.szIco);
        Assert.Equal(5, iExitCode);
        Assert.Contains("CHYBA BĚHU: ", szOutput);
        Assert.NotNull(szHtml);
        Assert.Contains("PWD=***; · CHYBA: ", szHtml);
        Assert.Contains("Login failed for user", szHtml);
        Assert.DoesNotContain("secret", szHtml);
    }

    [Fact]
    public void ExportWritesDraftAfterVerifiedRun()
    {
        string szDraft = Path.Combine(szFolder, "draft.json");
        (int iExitCode, string szOutput, _) = Run("master", "bench", cStandInFixture.szPassword, cStandInFixture.szIco, "/EXPORT", szDraft);
        Assert.True(iExitCode == 0, szOutput);
        cBaselineFile oFile = System.Text.Json.JsonSerializer.Deserialize<cBaselineFile>(File.ReadAllText(szDraft))!;
        Assert.Equal("STANDARD-03", oFile.szProfileId);
        // The draft holds 14 metrics, as many as the OK tests of the master run.
        Assert.Equal(14, oFile.aoMetrics.Count);
    }
}
