/*
 * Checks the command-line front end in two ways. Some tests start the built program through
 * cProgram.Run and check its exit code and printed text. Others call cCliParser.Parse directly and
 * inspect the cCliOptions fields or the cCliException it throws. The exit codes these tests expect
 * are 0 for help or an intact report, 1 for a changed report, 2 for bad arguments or a broken
 * report, and 3 for a platform that is not implemented.
 */
using Xunit;

namespace SQLBenchmark.Tests;

public class cCommandLineTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own empty
    /// temporary folder.
    /// </summary>
    private readonly string szFolder = cProgram.TempFolder();

    [Fact]
    public void HelpPrintsUsageAndExitsZero()
    {
        (int iExitCode, string szOutput) = cProgram.Run(szFolder, "/?");
        Assert.Equal(0, iExitCode);
        Assert.Contains("Použití: SQLBenchmark /D", szOutput);
    }

    [Fact]
    public void BadArgumentsExitTwo()
    {
        (int iExitCode, string szOutput) = cProgram.Run(szFolder, "/D", "x:y");
        Assert.Equal(2, iExitCode);
        Assert.Contains("CHYBNÉ ARGUMENTY: ", szOutput);
    }

    [Fact]
    public void OtherPlatformExitsThree()
    {
        (int iExitCode, string szOutput) = cProgram.Run(szFolder, "/P", "Oracle", "/D", "x:y", "/ICO", "12345679");
        Assert.Equal(3, iExitCode);
        Assert.Contains("'Oracle' zatím není implementována", szOutput);
    }

    [Fact]
    public void CrcCheckTellsIntactChangedAndBrokenReports()
    {
        string szPath = Path.Combine(szFolder, "report.html");
        // The target contains markup characters, so the saved report has them in its content when
        // its CRC is checked.
        cHtmlReport.Save(new cRunReport { szRunId = "run-1", szTarget = "host:db <&>" }, szPath);
        Assert.Equal(0, cProgram.Run(szFolder, "/CRC", szPath).iExitCode);

        byte[] aby = File.ReadAllBytes(szPath);
        // Searching from byte 100 finds a '<' inside the document. Flipping the low bit of the
        // byte after it changes one character without changing the file length, and the check is
        // expected to exit with 1.
        int iAt = Array.IndexOf(aby, (byte)'<', 100);
        aby[iAt + 1] ^= 0x01;
        File.WriteAllBytes(szPath, aby);
        (int iExitCode, string szOutput) = cProgram.Run(szFolder, "/CRC", szPath);
        Assert.Equal(1, iExitCode);
        Assert.Contains("CRC: nesouhlasí", szOutput);

        // Appending a byte after the end is expected to give exit code 2, unlike the in-place edit
        // above.
        File.AppendAllText(szPath, " ");
        Assert.Equal(2, cProgram.Run(szFolder, "/CRC", szPath).iExitCode);
    }

    [Fact]
    public void ArgumentFileExpandsInPlaceWithQuotesAndComments()
    {
        string szFile = Path.Combine(szFolder, "args.txt");
        // In the argument file, '#' starts a comment outside quotes. Inside quotes it is kept, as
        // is the backslash in the target.
        File.WriteAllText(szFile, "# connection\n/D \"srv\\inst:db\" /L bench # login\n/H \"my pass # 1\"\n/T 0.5\n");
        // The file's tokens take the place of the @ argument, so the options before and after it
        // still apply.
        cCliOptions oOptions = cCliParser.Parse(["/OUT", "out.html", "@" + szFile, "/ICO", "12345679"]);
        Assert.Equal(@"srv\inst:db", oOptions.szTarget);
        Assert.Equal("bench", oOptions.szLogin);
        Assert.Equal("my pass # 1", oOptions.szPassword);
        Assert.Equal(0.5, oOptions.dDurationMinutes);
        Assert.Equal("out.html", oOptions.szOutPath);
        Assert.Equal("12345679", oOptions.szIco);
        // Without /P or /TD, the platform defaults to Microsoft SQL and the connection is not
        // trusted.
        Assert.Equal("Microsoft SQL", oOptions.szPlatform);
        Assert.False(oOptions.bTrusted);
    }

    [Fact]
    public void CrcAndExportOptionsNeedNothingElse()
    {
        Assert.Equal("r.html", cCliParser.Parse(["/crc", "r.html"]).szCheckCrcPath);
        // /TD alone supplies the target and sets trusted mode. Without /T, the duration defaults
        // to 5 minutes.
        cCliOptions oOptions = cCliParser.Parse(["/TD", "h:db", "/EXPORT", "draft.json", "/ICO", "1"]);
        Assert.Equal("draft.json", oOptions.szExportBaselinePath);
        Assert.True(oOptions.bTrusted);
        Assert.Equal(5, oOptions.dDurationMinutes);
    }

    /// <summary>
    /// The cases include an unknown switch, a switch missing its value, a blank /ICO, a zero /T, /D
    /// and /TD together, /L with /TD, no target at all, and an argument file that does not exist.
    /// </summary>
    [Theory]
    [InlineData("/X", "1")]
    [InlineData("/D", "h:db", "/L")]
    [InlineData("/D", "h:db", "/ICO", "1", "/T", "1")]
    [InlineData("/D", "h:db", "/ICO", " ")]
    [InlineData("/D", "h:db", "/T", "0", "/ICO", "1")]
    [InlineData("/D", "h:db", "/TD", "h:db", "/ICO", "1")]
    [InlineData("/TD", "h:db", "/L", "sa", "/ICO", "1")]
    [InlineData("/T", "1", "/ICO", "1")]
    [InlineData("@/no/such/file.txt")]
    public void MistakesThrowCliException(params string[] aszArguments)
    {
        Assert.Throws<cCliException>(() => cCliParser.Parse(aszArguments));
    }

    [Fact]
    public void UnclosedQuoteInArgumentFileIsAMistake()
    {
        string szFile = Path.Combine(szFolder, "bad.txt");
        // The quote before "open" is never closed before the end of the file.
        File.WriteAllText(szFile, "/D h:db /H \"open");
        Assert.Throws<cCliException>(() => cCliParser.Parse(["@" + szFile, "/ICO", "1"]));
    }
}
