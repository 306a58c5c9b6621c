/*
 * Gathers the machine and server details for the report. ReadClient reads the local OS and runtime
 * without a database. ReadSqlServer runs one query on an open connection, returning the server's
 * properties together with this session's own connection row. Anything not found stays null.
 */
using System.Data.Odbc;
using System.Globalization;
using System.Runtime.InteropServices;

namespace SQLBenchmark;

/// <summary>
/// Reads who measured and what was measured. Whatever cannot be found out stays null, which the
/// report shows as "nezjištěno".
/// </summary>
internal static class cEnvironmentInspector
{
    private const string szServerSql =
        "SELECT CONVERT(nvarchar(128),SERVERPROPERTY('MachineName')), CONVERT(nvarchar(128),SERVERPROPERTY('InstanceName')), DB_NAME(),\n" +
        "       CONVERT(nvarchar(128),SERVERPROPERTY('ProductVersion')), CONVERT(nvarchar(128),SERVERPROPERTY('ProductLevel')),\n" +
        "       CONVERT(nvarchar(128),SERVERPROPERTY('Edition')), CONVERT(nvarchar(128),SERVERPROPERTY('EngineEdition')),\n" +
        "       (SELECT CONVERT(nvarchar(16),compatibility_level) FROM sys.databases WHERE name=DB_NAME()),\n" +
        "       c.net_transport, c.protocol_type, c.client_net_address, c.encrypt_option, @@VERSION\n" +
        "FROM sys.dm_exec_connections AS c WHERE c.session_id=@@SPID";

    internal static cClientInfo ReadClient()
    {
        // This is the memory the garbage collector may use, which honours limits on the process
        // and can be below the machine's total. Zero or less is stored as null.
        long lnMemory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return new cClientInfo
        {
            szMachine = Environment.MachineName,
            szOperatingSystem = RuntimeInformation.OSDescription,
            szCpuName = ReadCpuName(),
            iLogicalProcessors = Environment.ProcessorCount,
            ulPhysicalMemoryBytes = lnMemory > 0 ? (ulong)lnMemory : null,
            szOsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
            szProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
            szDotNet = RuntimeInformation.FrameworkDescription,
            szTimeZone = TimeZoneInfo.Local.Id
        };
    }

    /// <summary>
    /// Windows names the processor in its environment and Linux in /proc/cpuinfo.
    /// </summary>
    private static string? ReadCpuName()
    {
        string? szName = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");
        // A set PROCESSOR_IDENTIFIER wins. Without it, and without /proc/cpuinfo, the name is
        // null.
        if (szName != null || !File.Exists("/proc/cpuinfo")) { return szName; }
        try
        {
            string? szLine = File.ReadLines("/proc/cpuinfo").FirstOrDefault(szItem => szItem.StartsWith("model name", StringComparison.Ordinal));
            // Keeps the trimmed text after the first colon of the first "model name" line. With no
            // colon, IndexOf gives -1, so the whole line is kept.
            return szLine?[(szLine.IndexOf(':') + 1)..].Trim();
        }
        catch (IOException) { return null; }
    }

    internal static cSqlServerInfo ReadSqlServer(OdbcConnection oConnection)
    {
        using OdbcCommand oCommand = new OdbcCommand(szServerSql, oConnection);
        using OdbcDataReader oReader = oCommand.ExecuteReader();
        // A query with no row gives an all-null cSqlServerInfo. Errors from the query itself are
        // not caught here.
        if (!oReader.Read()) { return new cSqlServerInfo(); }
        string? Text(int i) => oReader.IsDBNull(i) ? null : Convert.ToString(oReader.GetValue(i), CultureInfo.InvariantCulture);
        return new cSqlServerInfo
        {
            szMachine = Text(0),
            szInstance = Text(1),
            szDatabase = Text(2),
            szProductVersion = Text(3),
            szProductLevel = Text(4),
            szEdition = Text(5),
            szEngineEdition = Text(6),
            szCompatibilityLevel = Text(7),
            szNetTransport = Text(8),
            szProtocolType = Text(9),
            szClientNetAddress = Text(10),
            szEncryption = Text(11),
            szSqlVersion = Text(12)
        };
    }
}
