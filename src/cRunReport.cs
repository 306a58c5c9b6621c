/*
 * Data classes for one run, with no logic of their own. cRunReport owns the client and server
 * descriptions, the per-test results with their per-cycle values and concurrency levels, and the
 * per-cycle summaries. cBaselineFile carries a reference run's description and its metrics. Other
 * code fills them in: cConnections.Connect writes the driver and the connection attempts, and
 * cEnvironmentInspector supplies the client and server parts.
 */
namespace SQLBenchmark;

/// <summary>
/// Everything one run records. cHtmlReport shows it and embeds it as JSON, so the property names
/// are part of the report.
/// </summary>
internal sealed class cRunReport
{
    public string szRunId { get; set; } = "";
    public string szVersion { get; set; } = "";
    public string szPlatform { get; set; } = "";
    public double dRequestedDurationMinutes { get; set; }
    public DateTimeOffset dtStartedUtc { get; set; }
    public DateTimeOffset dtFinishedUtc { get; set; }
    public string szTarget { get; set; } = "";
    public string szAuthentication { get; set; } = "";
    public string szIco { get; set; } = "";
    public bool bIcoVerified { get; set; }
    /// <summary>
    /// Set by cConnections.Connect before it opens. It holds the ODBC driver name for a
    /// host:database target, or "ODBC DSN " plus the target for a DSN, so it is filled even when
    /// the connection fails.
    /// </summary>
    public string? szDriver { get; set; }
    /// <summary>
    /// One entry per attempt: the UTC time in "u" format, the connection string with the password
    /// masked, then the success mark or the masked error text.
    /// </summary>
    public List<string> aszConnectionAttempts { get; set; } = [];
    /// <summary>
    /// Both start as empty objects, so readers need no null check even when inspection never ran.
    /// </summary>
    public cClientInfo oClient { get; set; } = new cClientInfo();
    public cSqlServerInfo oServer { get; set; } = new cSqlServerInfo();
    public string? szMode { get; set; }
    public string? szModeReason { get; set; }
    public string? szProfileId { get; set; }
    public string? szMethodology { get; set; }
    public string? szWorkspacePrefix { get; set; }
    public string? szWorkspaceSchema { get; set; }
    public int iCompletedCycles { get; set; }
    public double dPreparationDurationMs { get; set; }
    public double dMeasurementDurationMs { get; set; }
    public double dCleanupDurationMs { get; set; }
    /// <summary>
    /// The only flag here that starts true, so a run reads as cleaned up unless something sets it
    /// to false.
    /// </summary>
    public bool bCleanupComplete { get; set; } = true;
    public string? szRunError { get; set; }
    public List<string> aszWarnings { get; set; } = [];
    public List<cTestResult> aoTests { get; set; } = [];
    public List<cCycleSummary> aoCycles { get; set; } = [];
    public string? szBaselineStatus { get; set; }
    public string? szBaselineId { get; set; }
    public int iBaselineVersion { get; set; }
    public bool bProvisionalBaseline { get; set; }
}

internal sealed class cTestResult
{
    public string szTestId { get; set; } = "";
    public string szTitle { get; set; } = "";
    public string szDescription { get; set; } = "";
    public int iAlgorithmVersion { get; set; }
    public string szMetric { get; set; } = "";
    public string szUnit { get; set; } = "";
    public bool bLowerIsBetter { get; set; }
    public bool bSuccess { get; set; }
    public bool bSkipped { get; set; }
    public string? szError { get; set; }
    public int iSuccessfulCycles { get; set; }
    public int iValidSamples { get; set; }
    public int iErrorSamples { get; set; }
    public double dElapsedMs { get; set; }
    /// <summary>
    /// Nullable, unlike the counts and dElapsedMs, so a statistic can be absent rather than zero.
    /// </summary>
    public double? dMedian { get; set; }
    public double? dP95 { get; set; }
    public double? dMinimum { get; set; }
    public double? dMaximum { get; set; }
    public double? dThroughputOpsPerSec { get; set; }
    public string szThroughputUnit { get; set; } = "";
    public double? dBaselineValue { get; set; }
    public double? dIndexPct { get; set; }
    public List<cCycleValue> aoCycleValues { get; set; } = [];
    public List<cConcurrencyLevel> aoConcurrency { get; set; } = [];
}

internal sealed class cCycleValue
{
    public int iCycle { get; set; }
    public double dValue { get; set; }
    public int iSamples { get; set; }
    public double dElapsedMs { get; set; }
    public DateTimeOffset dtFinishedUtc { get; set; }
    public double? dThroughput { get; set; }
}

internal sealed class cCycleSummary
{
    public int iCycle { get; set; }
    public DateTimeOffset dtFinishedUtc { get; set; }
    public double dElapsedMs { get; set; }
    public double dCumulativeMs { get; set; }
    public int iErrors { get; set; }
}

internal sealed class cConcurrencyLevel
{
    public int iCycle { get; set; }
    public int iWorkers { get; set; }
    public int iCompletedQueries { get; set; }
    public double dElapsedMs { get; set; }
    public double dOpsPerSec { get; set; }
}

/// <summary>
/// The client machine as cEnvironmentInspector.ReadClient finds it; null means not found out.
/// </summary>
internal sealed class cClientInfo
{
    public string? szMachine { get; set; }
    public string? szOperatingSystem { get; set; }
    public string? szCpuName { get; set; }
    /// <summary>
    /// Environment.ProcessorCount: the processors .NET reports for this process, which affinity or
    /// container limits can lower below the machine's count.
    /// </summary>
    public int iLogicalProcessors { get; set; }
    /// <summary>
    /// Null when the garbage collector reported no available memory. Otherwise it is the amount the
    /// collector may use, which can be below the installed total.
    /// </summary>
    public ulong? ulPhysicalMemoryBytes { get; set; }
    public string? szOsArchitecture { get; set; }
    public string? szProcessArchitecture { get; set; }
    public string? szDotNet { get; set; }
    /// <summary>
    /// TimeZoneInfo.Local.Id, whose form depends on the operating system: a Windows zone name or an
    /// IANA id.
    /// </summary>
    public string? szTimeZone { get; set; }
}

/// <summary>
/// The server and this session as the server itself reports them (cEnvironmentInspector.ReadSqlServer).
/// </summary>
internal sealed class cSqlServerInfo
{
    public string? szMachine { get; set; }
    public string? szInstance { get; set; }
    public string? szDatabase { get; set; }
    public string? szProductVersion { get; set; }
    public string? szProductLevel { get; set; }
    public string? szEdition { get; set; }
    public string? szEngineEdition { get; set; }
    /// <summary>
    /// Text even for numeric properties, like every field here: the query converts them to
    /// nvarchar, and ReadSqlServer turns any column into invariant text.
    /// </summary>
    public string? szCompatibilityLevel { get; set; }
    public string? szNetTransport { get; set; }
    public string? szProtocolType { get; set; }
    public string? szClientNetAddress { get; set; }
    public string? szEncryption { get; set; }
    public string? szSqlVersion { get; set; }
}

/// <summary>
/// One entry of the baseline catalogue (baselines.json), or a draft written by ExportCandidate.
/// </summary>
internal sealed class cBaselineFile
{
    public string szBaselineId { get; set; } = "";
    public int iBaselineVersion { get; set; }
    public bool bApproved { get; set; }
    public string? szPlatform { get; set; }
    public string? szProfileId { get; set; }
    public string? szMethodology { get; set; }
    public string? szSourceRunId { get; set; }
    public string? szReferenceDriver { get; set; }
    public string? szReferenceAuthentication { get; set; }
    public string? szReferenceDescription { get; set; }
    public DateTimeOffset dtCreatedUtc { get; set; }
    /// <summary>
    /// Nullable here, whereas cRunReport's oClient and oServer always start as objects.
    /// </summary>
    public cClientInfo? oReferenceClient { get; set; }
    public cSqlServerInfo? oReferenceServer { get; set; }
    public List<cBaselineMetric> aoMetrics { get; set; } = [];
}
