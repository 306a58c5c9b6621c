/*
 * Covers comparison against baselines, export of a draft baseline, masking of secrets in text, and
 * percentile calculation. Report() builds the shared fixture with three tests: one successful test
 * with full metric data, one failed test and one skipped test.
 */
using System.Text.Json;
using Xunit;

namespace SQLBenchmark.Tests;

public class cReportTests
{
    private static cRunReport Report() => new cRunReport
    {
        szRunId = "run-1",
        szPlatform = "Microsoft SQL",
        szProfileId = "EXTENDED-03",
        szMethodology = cBenchmarkRunner.szMethodology,
        aoTests =
        [
            new cTestResult { szTestId = "NET-01", szMetric = "median_sql_roundtrip_ms", szUnit = "ms", bLowerIsBetter = true, bSuccess = true, dMedian = 2.5, dP95 = 3, iValidSamples = 12 },
            new cTestResult { szTestId = "CPU-01", bSuccess = false, dMedian = 4 },
            new cTestResult { szTestId = "TX-01", bSkipped = true }
        ]
    };

    [Fact]
    public void ShippedCatalogueHasNoCompatibleBaseline()
    {
        cRunReport oReport = Report();
        // With methodology v3, Compare returns an explanatory message. It does not set a baseline
        // id or any index percentage.
        Assert.StartsWith("Nová cyklická metodika v3 nemá kompatibilní etalon.", cBaselines.Compare(oReport));
        Assert.Null(oReport.szBaselineId);
        Assert.All(oReport.aoTests, oTest => Assert.Null(oTest.dIndexPct));
    }

    [Fact]
    public void ExportCandidateWritesOnlySuccessfulTestsAsUnapprovedDraft()
    {
        string szPath = Path.Combine(cProgram.TempFolder(), "draft.json");
        cBaselines.ExportCandidate(Report(), szPath);
        byte[] aby = File.ReadAllBytes(szPath);
        // The first byte is not 0xEF, so the file has no UTF-8 byte order mark. The last byte is a
        // newline.
        Assert.NotEqual(0xEF, aby[0]);
        Assert.Equal((byte)'\n', aby[^1]);
        cBaselineFile oFile = JsonSerializer.Deserialize<cBaselineFile>(aby)!;
        Assert.Equal("DRAFT-run-1", oFile.szBaselineId);
        Assert.False(oFile.bApproved);
        // Only NET-01 is exported, because CPU-01 failed and TX-01 was skipped.
        cBaselineMetric oMetric = Assert.Single(oFile.aoMetrics);
        Assert.Equal(("NET-01", 2.5, 12), (oMetric.szTestId, oMetric.dReferenceValue, oMetric.iValidSamples));
    }

    [Fact]
    public void SanitizeMasksThePasswordAndEveryPasswordValue()
    {
        Assert.Equal("Login failed: *** for bench", cSecurity.Sanitize("Login failed: s3cret for bench", "s3cret"));
        // Even without a known password, the value after PWD= is masked.
        Assert.Equal("Server=h;UID=u;PWD=***", cSecurity.Sanitize("Server=h;UID=u;PWD=other", null));
        // A braced value may hold ';', and "}}" stands for a literal '}'. The whole value up to
        // the final closing brace is masked.
        Assert.Equal("DSN=x;Password=***;UID=u", cSecurity.Sanitize("DSN=x;Password={a;b}}c};UID=u", null));
        // An empty password leaves the text unchanged.
        Assert.Equal("plain text", cSecurity.Sanitize("plain text", ""));
    }

    [Fact]
    public void PercentileInterpolatesBetweenRanks()
    {
        // These values sort to 10, 20, 30, 40. At p=0.5 the rank is 1.5, which lies between 20 and
        // 30 and gives 25. At p=0.95 the rank is 2.85, giving 30 + 0.85 × 10 = 38.5.
        double[] ad = [40, 10, 30, 20];
        Assert.Equal(25, cBenchmarkRunner.Percentile(ad, 0.5), 9);
        Assert.Equal(38.5, cBenchmarkRunner.Percentile(ad, 0.95), 9);
        // A single value is returned as is, and an empty array throws.
        Assert.Equal(7, cBenchmarkRunner.Percentile([7], 0.95));
        Assert.Throws<ArgumentException>(() => cBenchmarkRunner.Percentile([], 0.5));
    }
}
