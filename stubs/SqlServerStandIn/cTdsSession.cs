// STAND-IN, NOT SQL SERVER: the TDS 7.4 side of the stand-in, one per client connection. It
// answers PRELOGIN (no encryption), LOGIN7, SQL batches, sp_executesql RPCs, transaction requests
// and attention, and hands every statement to cSqlSession.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

internal sealed class cTdsSession(TcpClient oClient, string szDataFolder, IReadOnlyDictionary<string, string> oLogins, IReadOnlySet<string> oDenyDdl)
{
    private const byte byPrelogin = 0x12, byLogin = 0x10, byBatch = 0x01, byRpc = 0x03, byAttention = 0x06, byTransaction = 0x0E;
    private const byte byDone = 0xFD, byDoneProc = 0xFE, byDoneInProc = 0xFF;
    private const int iDoneMore = 0x01, iDoneError = 0x02, iDoneCount = 0x10, iDoneAttention = 0x20;
    private static int iLastSpid = 50;
    private static long lnLastTransaction;
    private readonly int iSpid = Interlocked.Increment(ref iLastSpid);
    private NetworkStream oStream = null!;
    private int iPacketSize = 4096;
    private byte[] abyTransaction = new byte[8];
    /// <summary>
    /// Only these three procedure IDs have names here, and any other name or ID ends in error 2812,
    /// while SQL Server runs every procedure it has, including sp_prepare and sp_execute by ID.
    /// </summary>
    private static readonly Dictionary<int, string> oProcedures = new() { [10] = "sp_executesql", [13] = "sp_prepexec", [15] = "sp_unprepare" };
    private int iLastHandle;
    private cSqlSession? oSql;

    public void Run()
    {
        try
        {
            oStream = oClient.GetStream();
            for ((byte byType, byte[] aby)? oMessage = Read(); oMessage != null; oMessage = Read())
            {
                (byte byType, byte[] aby) = oMessage.Value;
                if (byType == byPrelogin) { Send(Prelogin()); continue; }
                if (byType == byLogin) { if (!Login(aby)) { return; } continue; }
                if (oSql == null) { return; }
                switch (byType)
                {
                    case byBatch: Send(Execute(Unicode(aby, Headers(aby), aby.Length - Headers(aby)), new Dictionary<string, object?>(), false)); break;
                    case byRpc: Send(Rpc(aby)); break;
                    case byTransaction: Send(Transaction(aby)); break;
                    case byAttention: Send(Tokens(o => o.Done(byDone, iDoneAttention, 0))); break;
                    default: return;
                }
            }
        }
        catch (Exception oException) when (oException is IOException or SocketException or ObjectDisposedException) { }
        finally
        {
            oSql?.Dispose();
            oClient.Dispose();
        }
    }

    private (byte, byte[])? Read()
    {
        using MemoryStream oMessage = new MemoryStream();
        byte[] abyHeader = new byte[8];
        while (true)
        {
            if (!Fill(abyHeader)) { return null; }
            byte[] abyData = new byte[BinaryPrimitives.ReadUInt16BigEndian(abyHeader.AsSpan(2)) - 8];
            if (!Fill(abyData)) { return null; }
            oMessage.Write(abyData);
            if ((abyHeader[1] & 0x01) != 0) { return (abyHeader[0], oMessage.ToArray()); }
        }
    }

    private bool Fill(byte[] aby)
    {
        for (int i = 0, n; i < aby.Length; i += n)
        {
            n = oStream.Read(aby, i, aby.Length - i);
            if (n <= 0) { return false; }
        }
        return true;
    }

    /// <summary>Sends a reply split into packets of the negotiated size.</summary>
    private void Send(byte[] aby)
    {
        int iOffset = 0;
        byte byPacket = 1;
        do
        {
            int n = Math.Min(iPacketSize - 8, aby.Length - iOffset);
            byte[] abyPacket = new byte[n + 8];
            abyPacket[0] = 0x04;
            abyPacket[1] = (byte)(iOffset + n >= aby.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(abyPacket.AsSpan(2), (ushort)(n + 8));
            BinaryPrimitives.WriteUInt16BigEndian(abyPacket.AsSpan(4), (ushort)iSpid);
            abyPacket[6] = byPacket++;
            aby.AsSpan(iOffset, n).CopyTo(abyPacket.AsSpan(8));
            oStream.Write(abyPacket);
            iOffset += n;
        } while (iOffset < aby.Length);
    }

    private static byte[] Tokens(Action<cTokenWriter> fnWrite)
    {
        cTokenWriter o = new cTokenWriter();
        fnWrite(o);
        return o.ToArray();
    }

    private static int Headers(byte[] aby) => BinaryPrimitives.ReadInt32LittleEndian(aby);
    private static int UShort(byte[] aby, int iAt) => BinaryPrimitives.ReadUInt16LittleEndian(aby.AsSpan(iAt));
    private static string Unicode(byte[] aby, int iAt, int iBytes) => Encoding.Unicode.GetString(aby, iAt, iBytes);

    /// <summary>VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off).</summary>
    private static byte[] Prelogin()
    {
        byte[] abyData = [1, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00];
        (byte byOption, int iOffset, int iLength)[] aoOptions = [(0, 0, 6), (1, 6, 1), (2, 7, 1), (3, 8, 0), (4, 8, 1)];
        cTokenWriter o = new cTokenWriter();
        int iHeader = aoOptions.Length * 5 + 1;
        foreach ((byte byOption, int iOffset, int iLength) in aoOptions)
        {
            o.Byte(byOption);
            o.Bytes([(byte)((iHeader + iOffset) >> 8), (byte)(iHeader + iOffset), 0, (byte)iLength]);
        }
        o.Byte(0xFF);
        o.Bytes(abyData);
        return o.ToArray();
    }

    private bool Login(byte[] aby)
    {
        string Text(int iAt) => Unicode(aby, UShort(aby, iAt), UShort(aby, iAt + 2) * 2);
        int iRequested = BinaryPrimitives.ReadInt32LittleEndian(aby.AsSpan(8));
        if (iRequested is >= 512 and <= 32767) { iPacketSize = iRequested; }
        string szUser = Text(40);
        // The password travels with each byte's nibbles swapped and XORed with 0xA5.
        byte[] abyPassword = aby.AsSpan(UShort(aby, 44), UShort(aby, 46) * 2).ToArray();
        for (int i = 0; i < abyPassword.Length; i++)
        {
            int iByte = abyPassword[i] ^ 0xA5;
            abyPassword[i] = (byte)((iByte >> 4) | ((iByte & 0x0F) << 4));
        }
        string szDatabase = Text(68);
        // An empty database name always means master here, whereas SQL Server uses the login's
        // default database.
        if (szDatabase.Length == 0) { szDatabase = "master"; }

        cTokenWriter o = new cTokenWriter();
        // Integrated (Windows) authentication is always refused here, though SQL Server supports
        // it; only the logins given to this process can connect.
        if ((aby[25] & 0x80) != 0)
        {
            o.Error(18452, 14, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.");
        }
        else if (!oLogins.TryGetValue(szUser, out string? szPassword) || szPassword != Encoding.Unicode.GetString(abyPassword))
        {
            o.Error(18456, 14, "Login failed for user '" + szUser + "'.");
        }
        else
        {
            try
            {
                string szAddress = ((IPEndPoint)oClient.Client.RemoteEndPoint!).Address.ToString();
                oSql = new cSqlSession(szDataFolder, szDatabase, iSpid, oDenyDdl.Contains(szUser), szAddress);
            }
            catch (cSqlError oError) { o.Error(oError.iNumber, 11, oError.Message); }
        }
        if (oSql == null)
        {
            o.Done(byDone, iDoneError, 0);
            Send(o.ToArray());
            return false;
        }
        // Collation and language are fixed, whatever the database, where SQL Server reports the
        // database's collation and the login's language.
        o.EnvChange(1, szDatabase, "master");
        o.EnvChange(7, cTokenWriter.abyCollation, []);
        o.EnvChange(2, "us_english", "");
        o.LoginAck();
        string szSize = iPacketSize.ToString(CultureInfo.InvariantCulture);
        o.EnvChange(4, szSize, szSize);
        o.Done(byDone, 0, 0);
        Send(o.ToArray());
        return true;
    }

    /// <summary>
    /// Runs a batch and writes each statement's result set and DONE, the last without "more". In a
    /// procedure the DONEs are DONEINPROC, followed by the return status and DONEPROC.
    /// </summary>
    private byte[] Execute(string szSql, Dictionary<string, object?> oParameters, bool bInProcedure, int? iHandle = null)
    {
        (List<cResult> aoResults, cSqlError? oError) = oSql!.Execute(szSql, oParameters);
        cTokenWriter o = new cTokenWriter();
        byte byStatementDone = bInProcedure ? byDoneInProc : byDone;
        for (int i = 0; i < aoResults.Count; i++)
        {
            cResult oResult = aoResults[i];
            if (oResult.aoColumns != null) { o.Rows(oResult.aoColumns, oResult.aoRows); }
            bool bLast = i == aoResults.Count - 1 && oError == null && !bInProcedure;
            o.Done(byStatementDone, (bLast ? 0 : iDoneMore) | (oResult.lnRows >= 0 ? iDoneCount : 0), Math.Max(0, oResult.lnRows));
        }
        if (oError != null)
        {
            o.Error(oError.iNumber, 16, oError.Message);
            if (!bInProcedure) { o.Done(byDone, iDoneError, 0); }
        }
        if (bInProcedure)
        {
            o.Byte(0x79);
            o.Int(oError == null ? 0 : -6);
            if (iHandle != null) { o.ReturnValue(iHandle.Value); }
            o.Done(byDoneProc, oError == null ? 0 : iDoneError, 0);
        }
        if (aoResults.Count == 0 && oError == null && !bInProcedure) { o.Done(byDone, 0, 0); }
        return o.ToArray();
    }

    /// <summary>
    /// sp_executesql (10), and what FreeTDS sends for a prepared statement run once (isql does):
    /// sp_prepexec (13), whose handle goes back as an output parameter, and sp_unprepare (15).
    /// </summary>
    private byte[] Rpc(byte[] aby)
    {
        int iAt = Headers(aby);
        int iNameLength = UShort(aby, iAt);
        iAt += 2;
        string szProcedure;
        if (iNameLength == 0xFFFF) { szProcedure = oProcedures.GetValueOrDefault(UShort(aby, iAt), "#" + UShort(aby, iAt)); iAt += 2; }
        else { szProcedure = Unicode(aby, iAt, iNameLength * 2).ToLowerInvariant(); iAt += iNameLength * 2; }
        iAt += 2;
        List<(string szName, object? oValue)> aoParameters = [];
        // A batch separator ends the reading, so of several RPCs sent in one request only the
        // first runs, unlike SQL Server.
        while (iAt < aby.Length && aby[iAt] is not (0x80 or 0xFF))
        {
            string szName = Unicode(aby, iAt + 1, aby[iAt] * 2);
            // Each parameter's status byte is skipped, so no output parameter comes back except
            // the sp_prepexec handle, unlike SQL Server.
            iAt += 1 + aby[iAt] * 2 + 1;
            aoParameters.Add((szName, cTokenReader.Value(aby, ref iAt)));
        }
        object? Argument(int i) => i < aoParameters.Count ? aoParameters[i].oValue : null;
        int? iHandle = null;
        (string? szSql, string? szDeclarations, int iValues) = (null, null, 0);
        switch (szProcedure)
        {
            case "sp_executesql": (szSql, szDeclarations, iValues) = (Argument(0) as string, Argument(1) as string, 2); break;
            case "sp_prepexec":
                iHandle = ++iLastHandle;
                (szSql, szDeclarations, iValues) = (Argument(2) as string, Argument(1) as string, 3);
                break;
            // sp_unprepare does nothing, and sp_prepexec hands out a counter without keeping the
            // statement, so the handle cannot be run again as on SQL Server.
            case "sp_unprepare": break;
            default:
                return Tokens(o =>
                {
                    o.Error(2812, 16, "Could not find stored procedure '" + szProcedure + "'.");
                    o.Done(byDoneProc, iDoneError, 0);
                });
        }
        // Values without a name take the declared names in order.
        List<string> aszDeclared = szDeclarations == null ? [] : System.Text.RegularExpressions.Regex.Matches(szDeclarations, @"@\w+").Select(oMatch => oMatch.Value).ToList();
        Dictionary<string, object?> oValues = aoParameters.Skip(iValues).Select((oItem, i) =>
            (oItem.szName.Length > 0 ? oItem.szName : i < aszDeclared.Count ? aszDeclared[i] : "@P" + (i + 1), oItem.oValue)).ToDictionary();
        return Execute(szSql ?? "", oValues, true, iHandle);
    }

    /// <summary>Transaction manager requests: begin (5), commit (7) and rollback (8), each maybe beginning anew.</summary>
    private byte[] Transaction(byte[] aby)
    {
        int iAt = Headers(aby);
        int iRequest = UShort(aby, iAt);
        iAt += 2;
        cTokenWriter o = new cTokenWriter();
        try
        {
            // The isolation level and name in a begin request are not read, and the descriptor is
            // just a process-wide counter.
            bool bBegin = iRequest == 5;
            if (iRequest is 7 or 8)
            {
                iAt += 1 + aby[iAt] * 2;
                bBegin = iAt < aby.Length && (aby[iAt] & 0x01) != 0;
                oSql!.EndTransaction(iRequest == 7);
                o.EnvChange((byte)(iRequest == 7 ? 9 : 10), [], abyTransaction);
            }
            if (bBegin)
            {
                oSql!.BeginTransaction();
                abyTransaction = BitConverter.GetBytes(Interlocked.Increment(ref lnLastTransaction));
                o.EnvChange(8, abyTransaction, []);
            }
            o.Done(byDone, 0, 0);
        }
        catch (cSqlError oError)
        {
            o.Error(oError.iNumber, 16, oError.Message);
            o.Done(byDone, iDoneError, 0);
        }
        return o.ToArray();
    }
}

/// <summary>Writes TDS tokens in little-endian order.</summary>
internal sealed class cTokenWriter
{
    // Latin1_General_CI_AS
    internal static readonly byte[] abyCollation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private readonly MemoryStream oBuffer = new MemoryStream();

    public byte[] ToArray() => oBuffer.ToArray();
    public void Byte(byte by) => oBuffer.WriteByte(by);
    public void Bytes(ReadOnlySpan<byte> aby) => oBuffer.Write(aby);
    public void UShort(int i) { Span<byte> aby = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(aby, (ushort)i); Bytes(aby); }
    public void Int(int i) { Span<byte> aby = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(aby, i); Bytes(aby); }
    public void Long(long ln) { Span<byte> aby = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(aby, ln); Bytes(aby); }
    public void BVarchar(string sz) { Byte((byte)sz.Length); Bytes(Encoding.Unicode.GetBytes(sz)); }
    public void UsVarchar(string sz) { UShort(sz.Length); Bytes(Encoding.Unicode.GetBytes(sz)); }

    private void Token(byte byToken, Action<cTokenWriter> fnBody)
    {
        cTokenWriter oBody = new cTokenWriter();
        fnBody(oBody);
        byte[] aby = oBody.ToArray();
        Byte(byToken);
        UShort(aby.Length);
        Bytes(aby);
    }

    public void Done(byte byToken, int iStatus, long lnRows)
    {
        Byte(byToken);
        UShort(iStatus);
        UShort(0);
        Long(lnRows);
    }

    /// <summary>
    /// State and line number are always 1 and the server name is fixed, where SQL Server reports
    /// the error's own state and the failing line of the batch.
    /// </summary>
    public void Error(int iNumber, byte byClass, string szMessage) => Token(0xAA, o =>
    {
        o.Int(iNumber);
        o.Byte(1);
        o.Byte(byClass);
        o.UsVarchar(szMessage);
        o.BVarchar("SQLSERVER-STANDIN");
        o.BVarchar("");
        o.Int(1);
    });

    /// <summary>RETURNVALUE of the first, int output parameter: a prepared statement's handle.</summary>
    public void ReturnValue(int iValue)
    {
        Byte(0xAC);
        UShort(0);
        BVarchar("");
        Byte(0x01);
        Int(0);
        UShort(0x0001);
        Bytes([0x26, 4, 4]);
        Int(iValue);
    }

    public void EnvChange(byte byType, string szNew, string szOld) => Token(0xE3, o => { o.Byte(byType); o.BVarchar(szNew); o.BVarchar(szOld); });

    public void EnvChange(byte byType, byte[] abyNew, byte[] abyOld) => Token(0xE3, o =>
    {
        o.Byte(byType);
        o.Byte((byte)abyNew.Length);
        o.Bytes(abyNew);
        o.Byte((byte)abyOld.Length);
        o.Bytes(abyOld);
    });

    public void LoginAck() => Token(0xAD, o =>
    {
        o.Byte(1);
        // TDS 7.4 is acknowledged whatever version the client asked for; SQL Server answers with a
        // version both sides support.
        o.Bytes([0x74, 0x00, 0x00, 0x04]);
        o.BVarchar("SQL Server stand-in");
        o.Bytes([1, 0, 0, 0]);
    });

    /// <summary>COLMETADATA and one ROW per row; long text and all binary values go as PLP (MAX) data.</summary>
    public void Rows(List<(string szName, eColumnKind eKind)> aoColumns, List<object?[]> aoRows)
    {
        bool[] abMax = aoColumns.Select((oColumn, i) => oColumn.eKind == eColumnKind.Binary ||
            (oColumn.eKind == eColumnKind.Text && aoRows.Any(aoRow => Text(aoRow[i])?.Length > 4000))).ToArray();
        Byte(0x81);
        UShort(aoColumns.Count);
        for (int i = 0; i < aoColumns.Count; i++)
        {
            Int(0);
            UShort(0x0001);
            switch (aoColumns[i].eKind)
            {
                case eColumnKind.Int: Bytes([0x26, 4]); break;
                case eColumnKind.BigInt: Bytes([0x26, 8]); break;
                case eColumnKind.Float: Bytes([0x6D, 8]); break;
                case eColumnKind.Binary: Byte(0xA5); UShort(0xFFFF); break;
                // Every text column goes as nvarchar(4000) or nvarchar(max), never as varchar,
                // char or the declared length SQL Server would send.
                default: Byte(0xE7); UShort(abMax[i] ? 0xFFFF : 8000); Bytes(abyCollation); break;
            }
            BVarchar(aoColumns[i].szName.Length > 128 ? aoColumns[i].szName[..128] : aoColumns[i].szName);
        }
        foreach (object?[] aoRow in aoRows)
        {
            Byte(0xD1);
            for (int i = 0; i < aoColumns.Count; i++)
            {
                object? oValue = aoRow[i];
                switch (aoColumns[i].eKind)
                {
                    case eColumnKind.Int: if (oValue == null) { Byte(0); } else { Byte(4); Int(Convert.ToInt32(oValue, CultureInfo.InvariantCulture)); } break;
                    case eColumnKind.BigInt: if (oValue == null) { Byte(0); } else { Byte(8); Long(Convert.ToInt64(oValue, CultureInfo.InvariantCulture)); } break;
                    case eColumnKind.Float: if (oValue == null) { Byte(0); } else { Byte(8); Long(BitConverter.DoubleToInt64Bits(Convert.ToDouble(oValue, CultureInfo.InvariantCulture))); } break;
                    default:
                        byte[]? aby = oValue == null ? null : oValue as byte[] ?? Encoding.Unicode.GetBytes(Text(oValue)!);
                        if (abMax[i]) { Plp(aby); }
                        else if (aby == null) { UShort(0xFFFF); }
                        else { UShort(aby.Length); Bytes(aby); }
                        break;
                }
            }
        }
    }

    private static string? Text(object? oValue) => oValue == null ? null : Convert.ToString(oValue, CultureInfo.InvariantCulture);

    private void Plp(byte[]? aby)
    {
        if (aby == null) { Long(-1); return; }
        Long(aby.Length);
        if (aby.Length > 0) { Int(aby.Length); Bytes(aby); }
        Int(0);
    }
}

/// <summary>Reads one RPC parameter: its TYPE_INFO, then its value.</summary>
internal static class cTokenReader
{
    public static object? Value(byte[] aby, ref int iAt)
    {
        byte byType = aby[iAt++];
        switch (byType)
        {
            case 0x26 or 0x6D or 0x68:
            {
                int n = aby[iAt + 1];
                iAt += 2 + n;
                ReadOnlySpan<byte> abyValue = aby.AsSpan(iAt - n, n);
                if (n == 0) { return null; }
                if (byType == 0x68) { return abyValue[0] != 0; }
                if (byType == 0x6D) { return n == 4 ? BinaryPrimitives.ReadSingleLittleEndian(abyValue) : BinaryPrimitives.ReadDoubleLittleEndian(abyValue); }
                return n switch { 1 => (long)abyValue[0], 2 => BinaryPrimitives.ReadInt16LittleEndian(abyValue), 4 => BinaryPrimitives.ReadInt32LittleEndian(abyValue), _ => BinaryPrimitives.ReadInt64LittleEndian(abyValue) };
            }
            case 0xE7 or 0xA7 or 0xEF or 0xAF or 0xA5 or 0xAD:
            {
                int iMax = BinaryPrimitives.ReadUInt16LittleEndian(aby.AsSpan(iAt));
                iAt += byType is 0xA5 or 0xAD ? 2 : 7;
                byte[]? abyValue;
                if (iMax == 0xFFFF) { abyValue = Plp(aby, ref iAt); }
                else
                {
                    int n = BinaryPrimitives.ReadUInt16LittleEndian(aby.AsSpan(iAt));
                    iAt += 2;
                    abyValue = n == 0xFFFF ? null : aby[iAt..(iAt + n)];
                    if (abyValue != null) { iAt += n; }
                }
                return Decode(byType, abyValue);
            }
            case 0x63 or 0x23 or 0x22:
            {
                iAt += byType == 0x22 ? 4 : 9;
                int n = BinaryPrimitives.ReadInt32LittleEndian(aby.AsSpan(iAt));
                iAt += 4;
                if (n < 0) { return null; }
                iAt += n;
                return Decode(byType, aby[(iAt - n)..iAt]);
            }
            // Other types, such as decimal, date and time types or GUIDs, end in error 8016 here,
            // while SQL Server accepts them as parameters.
            default: throw new cSqlError(8016, "The stand-in does not take parameters of TDS type 0x" + byType.ToString("X2", CultureInfo.InvariantCulture) + ".");
        }
    }

    /// <summary>
    /// varchar and char values are decoded as Latin-1 whatever collation came with them, where SQL
    /// Server uses that collation's code page.
    /// </summary>
    private static object? Decode(byte byType, byte[]? aby) => aby == null ? null : byType switch
    {
        0xE7 or 0xEF or 0x63 => Encoding.Unicode.GetString(aby),
        0xA7 or 0xAF or 0x23 => Encoding.Latin1.GetString(aby),
        _ => aby
    };

    private static byte[]? Plp(byte[] aby, ref int iAt)
    {
        long lnTotal = BinaryPrimitives.ReadInt64LittleEndian(aby.AsSpan(iAt));
        iAt += 8;
        if (lnTotal == -1) { return null; }
        using MemoryStream oValue = new MemoryStream();
        for (int n = BinaryPrimitives.ReadInt32LittleEndian(aby.AsSpan(iAt)); n != 0; n = BinaryPrimitives.ReadInt32LittleEndian(aby.AsSpan(iAt)))
        {
            oValue.Write(aby, iAt + 4, n);
            iAt += 4 + n;
        }
        iAt += 4;
        return oValue.ToArray();
    }
}
