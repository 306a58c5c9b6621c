// STAND-IN, NOT SQL SERVER: a small test host that speaks TDS 7.4 on 127.0.0.1 to FreeTDS and runs
// each statement for real on SQLite (one file per database in --data, one SQLite connection per TDS
// connection). It carries only the T-SQL that SQLBenchmark sends; it stands in for Microsoft SQL
// Server on machines where none can be had.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn;

internal static class Program
{
    private static int Main(string[] aszArguments)
    {
        int iPort = 14330;
        string szData = "standin-data";
        Dictionary<string, string> oLogins = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> oDenyDdl = new(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i + 1 < aszArguments.Length; i += 2)
        {
            string szValue = aszArguments[i + 1];
            switch (aszArguments[i])
            {
                case "--port": iPort = int.Parse(szValue, System.Globalization.CultureInfo.InvariantCulture); break;
                case "--data": szData = szValue; break;
                case "--login":
                    int iColon = szValue.IndexOf(':');
                    if (iColon <= 0) { Console.Error.WriteLine("--login expects NAME:PASSWORD"); return 2; }
                    oLogins[szValue[..iColon]] = szValue[(iColon + 1)..];
                    break;
                case "--deny-ddl": oDenyDdl.Add(szValue); break;
                default: Console.Error.WriteLine("Unknown option " + aszArguments[i]); return 2;
            }
        }
        if (oLogins.Count == 0) { Console.Error.WriteLine("Usage: --port N --data DIR --login NAME:PASSWORD [--login …] [--deny-ddl NAME]"); return 2; }
        Directory.CreateDirectory(szData);

        TcpListener oListener = new TcpListener(IPAddress.Loopback, iPort);
        oListener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + ((IPEndPoint)oListener.LocalEndpoint).Port + ", data in " + Path.GetFullPath(szData));
        while (true)
        {
            TcpClient oClient = oListener.AcceptTcpClient();
            cTdsSession oSession = new cTdsSession(oClient, szData, oLogins, oDenyDdl);
            new Thread(oSession.Run) { IsBackground = true }.Start();
        }
    }
}
