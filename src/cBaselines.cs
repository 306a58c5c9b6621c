/*
 * Matches a finished run against a JSON baseline catalog embedded in the assembly. Compare picks
 * one catalog entry and writes a reference value and an index percentage into each comparable
 * test. ExportCandidate does the reverse: it turns the current run's successful medians into an
 * unapproved draft entry in the same format. cCrcReport appends a salted CRC-32 marker to the
 * saved HTML and later checks that the bytes before the marker are unchanged.
 */
using System.Reflection;
using System.Text.Json;

namespace SQLBenchmark;

/// <summary>
/// One reference figure for a single test. Compare uses its test id, algorithm version, metric,
/// unit and direction as a combined key, so all five must equal the live test's values.
/// </summary>
internal sealed class cBaselineMetric
{
    public string szTestId { get; set; } = "";
    public int iAlgorithmVersion { get; set; }
    public string szMetric { get; set; } = "";
    public string szUnit { get; set; } = "";
    public bool bLowerIsBetter { get; set; }
    public double dReferenceValue { get; set; }
    public int iValidSamples { get; set; }
    public double? dP95 { get; set; }
}

internal static class cBaselines
{
    /// <summary>
    /// Property names are matched case-sensitively, so catalog JSON keys must match the property
    /// names exactly; indentation only affects exported drafts.
    /// </summary>
    private static readonly JsonSerializerOptions oJsonOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = false };

    internal static string Compare(cRunReport oReport)
    {
        try
        {
            using Stream? oStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SQLBenchmark.baselines.json");
            // A missing embedded catalog yields a status message instead of an exception, so the
            // report is still produced.
            if (oStream == null) { return "Etalon není k dispozici: chybí katalog."; }

            List<cBaselineFile>? aoFiles = JsonSerializer.Deserialize<List<cBaselineFile>>(oStream, oJsonOptions);
            // Entries without metrics are ignored. Sorting by bApproved descending puts approved
            // entries first, so an approved version 1 beats an unapproved version 3; among equals
            // the highest iBaselineVersion wins.
            cBaselineFile? oMatch = (aoFiles ?? new List<cBaselineFile>())
                .Where(oItem => oItem.szPlatform == oReport.szPlatform &&
                                oItem.szProfileId == oReport.szProfileId &&
                                oItem.szMethodology == oReport.szMethodology &&
                                oItem.aoMetrics.Count > 0)
                .OrderByDescending(oItem => oItem.bApproved)
                .ThenByDescending(oItem => oItem.iBaselineVersion)
                .FirstOrDefault();
            if (oMatch == null) { return "Nová cyklická metodika v3 nemá kompatibilní etalon. Starší v1/v2 jsou ponechány v katalogu pouze jako archiv."; }

            oReport.szBaselineId = oMatch.szBaselineId;
            oReport.iBaselineVersion = oMatch.iBaselineVersion;
            oReport.bProvisionalBaseline = !oMatch.bApproved;

            // Compared case-insensitively; if the catalog entry has no reference server, the null
            // transport counts as different unless the run's transport is null too.
            bool bDifferentTransport = !string.Equals(oMatch.oReferenceServer?.szNetTransport, oReport.oServer.szNetTransport, StringComparison.OrdinalIgnoreCase);
            int iCompared = 0;
            // Requiring a positive median keeps the lower-is-better division below from dividing
            // by zero.
            foreach (cTestResult oTest in oReport.aoTests.Where(oTest => oTest.bSuccess && oTest.dMedian is > 0))
            {
                if (oTest.szTestId == "NET-01" && bDifferentTransport) { continue; }
                // The reference must also be positive and finite, so the higher-is-better division
                // never divides by zero or yields infinity.
                cBaselineMetric? oReference = oMatch.aoMetrics.FirstOrDefault(oItem =>
                    oItem.szTestId == oTest.szTestId &&
                    oItem.iAlgorithmVersion == oTest.iAlgorithmVersion &&
                    oItem.szMetric == oTest.szMetric &&
                    oItem.szUnit == oTest.szUnit &&
                    oItem.bLowerIsBetter == oTest.bLowerIsBetter &&
                    oItem.dReferenceValue > 0 && double.IsFinite(oItem.dReferenceValue));
                if (oReference == null) { continue; }
                oTest.dBaselineValue = oReference.dReferenceValue;
                // Above 100 means better than the reference in both directions. Lower is better:
                // reference 20 ms, median 16 ms gives 100 × 20 / 16 = 125. Higher is better:
                // reference 1000, median 800 gives 80.
                oTest.dIndexPct = oTest.bLowerIsBetter
                    ? 100 * (oReference.dReferenceValue / oTest.dMedian!.Value)
                    : 100 * (oTest.dMedian!.Value / oReference.dReferenceValue);
                iCompared++;
            }

            List<string> aszNotes = new List<string>();
            if (!oMatch.bApproved) { aszNotes.Add("pracovní neschválený etalon"); }
            if (bDifferentTransport) { aszNotes.Add("NET-01 vyřazen – jiný transport"); }
            return $"Etalon {oMatch.szBaselineId}: porovnáno {iCompared} testů" + (aszNotes.Count == 0 ? "." : " (" + string.Join("; ", aszNotes) + ").");
        }
        catch (Exception oException)
        {
            // Any failure, such as malformed catalog JSON, is reduced to the exception type name
            // so the run can still be saved.
            return "Etalon nelze načíst: " + oException.GetType().Name;
        }
    }

    /// <summary>
    /// The draft uses the same filter as Compare, so every exported metric has a positive
    /// reference. It is always version 1 and unapproved, which Compare ranks below any approved
    /// entry.
    /// </summary>
    internal static void ExportCandidate(cRunReport oReport, string szPath)
    {
        cBaselineFile oFile = new cBaselineFile
        {
            szBaselineId = "DRAFT-" + oReport.szRunId,
            iBaselineVersion = 1,
            szPlatform = oReport.szPlatform,
            szProfileId = oReport.szProfileId,
            szMethodology = oReport.szMethodology,
            szSourceRunId = oReport.szRunId,
            szReferenceDriver = oReport.szDriver,
            szReferenceAuthentication = oReport.szAuthentication,
            oReferenceClient = oReport.oClient,
            oReferenceServer = oReport.oServer,
            dtCreatedUtc = DateTimeOffset.UtcNow,
            szReferenceDescription = "NÁVRH Z JEDINÉHO MĚŘENÍ – před schválením provést sérii kontrolních běhů.",
            bApproved = false,
            aoMetrics = oReport.aoTests
                .Where(oTest => oTest.bSuccess && oTest.dMedian is > 0)
                .Select(oTest => new cBaselineMetric
                {
                    szTestId = oTest.szTestId,
                    iAlgorithmVersion = oTest.iAlgorithmVersion,
                    szMetric = oTest.szMetric,
                    szUnit = oTest.szUnit,
                    bLowerIsBetter = oTest.bLowerIsBetter,
                    dReferenceValue = oTest.dMedian!.Value,
                    dP95 = oTest.dP95,
                    iValidSamples = oTest.iValidSamples
                })
                .ToList()
        };

        string szJson = JsonSerializer.Serialize(oFile, oJsonOptions);
        // Written as UTF-8 without a byte order mark, with a trailing newline.
        File.WriteAllText(szPath, szJson + "\n", new System.Text.UTF8Encoding(false));
    }
}

internal static class cCrcReport
{
    /// <summary>
    /// The strict encoder throws on invalid UTF-8, so a corrupted or non-UTF-8 file becomes a
    /// format error in Verify rather than being silently decoded.
    /// </summary>
    private static readonly System.Text.UTF8Encoding oUtf8Strict = new System.Text.UTF8Encoding(false, true);
    private const string szMarker = "<!-- UNIQUE_ID: ";
    private const string szSalt = "CRC_SALT_PLACEHOLDER";

    internal static void Write(string szPath, string szHtml)
    {
        // The checksum covers the HTML plus one newline; the marker is appended after it and is
        // not part of the checked bytes.
        byte[] aby = oUtf8Strict.GetBytes(szHtml + "\n");
        uint uiCrc = Compute(aby);
        // X8 gives exactly eight uppercase hex digits, which the pattern in Verify requires.
        byte[] abyTail = System.Text.Encoding.ASCII.GetBytes(szMarker + uiCrc.ToString("X8") + " -->");
        using (FileStream oFile = new FileStream(szPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            oFile.Write(aby);
            oFile.Write(abyTail);
        }
    }

    internal static (bool bOk, string szMessage) Verify(string szPath)
    {
        try
        {
            byte[] aby = File.ReadAllBytes(szPath);
            string szText = oUtf8Strict.GetString(aby);
            // The last marker is taken, so marker-like text inside the HTML body does not confuse
            // the split.
            int iIndex = szText.LastIndexOf(szMarker, StringComparison.Ordinal);
            if (iIndex < 0) { return (false, "CHYBA FORMÁTU: chybí závěrečný UNIQUE_ID."); }
            string szTail = szText.Substring(iIndex);
            // The \A and \z anchors mean nothing may follow the closing marker, not even a
            // newline.
            System.Text.RegularExpressions.Match oMatch = System.Text.RegularExpressions.Regex.Match(szTail, @"\A<!-- UNIQUE_ID: ([0-9A-F]{8}) -->\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (!oMatch.Success) { return (false, "CHYBA FORMÁTU: neplatný formát UNIQUE_ID nebo následující bajty."); }
            // The text before the marker came from strict decoding, so re-encoding it gives
            // exactly the original byte length of the checked part.
            int iPayload = oUtf8Strict.GetByteCount(szText.Substring(0, iIndex));
            uint uiComputed = Compute(aby.AsSpan(0, iPayload));
            uint uiExpected = uint.Parse(oMatch.Groups[1].Value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            return uiExpected == uiComputed ? (true, "CRC: soubor je v pořádku.") : (false, "CRC: nesouhlasí – obsah HTML byl změněn.");
        }
        catch (Exception oException) { return (false, "CHYBA FORMÁTU: " + oException.Message); }
    }

    private static uint Compute(ReadOnlySpan<byte> abyPayload)
    {
        // Standard CRC-32 start and final inversion, but the salt bytes are fed in first, so the
        // result differs from a plain CRC-32 of the file.
        uint uiCrc = 0xFFFFFFFFu;
        foreach (byte byValue in System.Text.Encoding.UTF8.GetBytes(szSalt)) { uiCrc = Update(uiCrc, byValue); }
        foreach (byte byValue in abyPayload) { uiCrc = Update(uiCrc, byValue); }
        return ~uiCrc;
    }

    private static uint Update(uint uiCrc, byte byValue)
    {
        uiCrc ^= byValue;
        for (int i = 0; i < 8; i++)
        {
            // Bitwise step of the reflected CRC-32 polynomial 0xEDB88320, run eight times per
            // byte.
            uiCrc = (uiCrc & 1u) != 0u ? (uiCrc >> 1) ^ 0xEDB88320u : uiCrc >> 1;
        }
        return uiCrc;
    }
}
