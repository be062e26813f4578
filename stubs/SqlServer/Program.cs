// Stand-in for SQL Server: a small TDS server on 127.0.0.1 that hands each statement to SQLite
// (Microsoft.Data.Sqlite). It answers PRELOGIN (no encryption), LOGIN7, SQL batches and RPC
// calls of sp_executesql, translates only the T-SQL this project sends (N'..' literals, TOP n,
// GETDATE(), IDENTITY) and returns SQL Server's column types, row counts and errors.
// Usage: SqlServer PORT DATADIR SCHEMA.sql  (database NAME is the file DATADIR/NAME.db, created
// from SCHEMA.sql when it is missing).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

static class Program
{
    static string s_DataDir;
    static string s_Schema;
    static readonly object s_CreateLock = new object();

    static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        s_DataDir = args[1];
        s_Schema = args[2];
        Directory.CreateDirectory(s_DataDir);
        // Listens on the loopback address only, so only clients on this machine can connect,
        // unlike SQL Server, which can listen on any configured address.
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in on 127.0.0.1," + port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }

    /// <summary>Opens the database, creating it from the schema file when its data file is missing.</summary>
    public static SqliteConnection OpenDatabase(string name)
    {
        string file = Path.Combine(s_DataDir, name + ".db");
        lock (s_CreateLock)
        {
            bool create = !File.Exists(file);
            SqliteConnection con = new SqliteConnection("Data Source=" + file);
            con.Open();
            using (SqliteCommand pragma = new SqliteCommand("PRAGMA busy_timeout = 10000", con))
                pragma.ExecuteNonQuery();
            // A database whose file is missing is created from the schema file on first login,
            // unlike SQL Server, which refuses a login to a database that does not exist.
            if (create)
            {
                foreach (string batch in Regex.Split(File.ReadAllText(s_Schema), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim() == "")
                        continue;
                    using (SqliteCommand cmd = new SqliteCommand(Translate(batch), con))
                        cmd.ExecuteNonQuery();
                }
            }
            return con;
        }
    }

    /// <summary>T-SQL to SQLite, for what this project sends.</summary>
    public static string Translate(string sql)
    {
        // N'..' literals lose their prefix; text inside literals is left alone.
        StringBuilder sb = new StringBuilder();
        bool inString = false;
        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i];
            if (c == '\'')
                inString = !inString;
            else if (!inString && (c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\'' &&
                     (i == 0 || !(char.IsLetterOrDigit(sql[i - 1]) || sql[i - 1] == '_')))
                continue;
            sb.Append(c);
        }
        sql = sb.ToString();
        sql = Regex.Replace(sql, @"GETDATE\(\)", "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)(\s+NOT\s+NULL)?(\s+PRIMARY\s+KEY)?", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
        // SQL Server compares text without regard to case by default.
        sql = Regex.Replace(sql, @"\bnvarchar\s*\(\s*(\d+|max)\s*\)", "nvarchar($1) COLLATE NOCASE", RegexOptions.IgnoreCase);
        Match top = Regex.Match(sql, @"\bTOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
        if (top.Success)
            sql = sql.Remove(top.Index, top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
        return sql;
    }

    public static string FormatDateTime(DateTime dt)
    {
        return dt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }
}

/// <summary>One client connection.</summary>
class Session
{
    const byte PacketSqlBatch = 0x01, PacketRpc = 0x03, PacketReply = 0x04, PacketLogin7 = 0x10, PacketPrelogin = 0x12;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly TcpClient m_Client;
    readonly NetworkStream m_Stream;
    SqliteConnection m_Db;
    int m_PacketSize = 4096;

    public Session(TcpClient client)
    {
        m_Client = client;
        m_Stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            byte type;
            byte[] payload;
            while ((payload = ReadMessage(out type)) != null)
            {
                switch (type)
                {
                    case PacketPrelogin: Send(Prelogin()); break;
                    case PacketLogin7: Send(Login(payload)); break;
                    case PacketSqlBatch: Send(Batch(payload)); break;
                    case PacketRpc: Send(Rpc(payload)); break;
                    // Any other packet type gets an error reply here, including an attention
                    // (cancel) request, whereas SQL Server cancels the running request on an
                    // attention and acknowledges it with a DONE token.
                    default: Send(Error("Unsupported request " + type, true)); break;
                }
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        finally
        {
            if (m_Db != null)
                m_Db.Dispose();
            m_Client.Close();
        }
    }

    byte[] ReadMessage(out byte type)
    {
        type = 0;
        MemoryStream ms = new MemoryStream();
        byte[] header = new byte[8];
        while (true)
        {
            if (!ReadExact(header, 8))
                return null;
            type = header[0];
            int length = (header[2] << 8) | header[3];
            byte[] body = new byte[length - 8];
            if (!ReadExact(body, body.Length))
                return null;
            ms.Write(body, 0, body.Length);
            if ((header[1] & 0x01) != 0)
                return ms.ToArray();
        }
    }

    bool ReadExact(byte[] buffer, int count)
    {
        int read = 0;
        while (read < count)
        {
            int n = m_Stream.Read(buffer, read, count - read);
            if (n <= 0)
                return false;
            read += n;
        }
        return true;
    }

    void Send(byte[] payload)
    {
        int max = m_PacketSize - 8;
        int offset = 0;
        byte id = 1;
        do
        {
            int n = Math.Min(max, payload.Length - offset);
            byte[] packet = new byte[n + 8];
            packet[0] = PacketReply;
            packet[1] = (byte)(offset + n >= payload.Length ? 0x01 : 0x00);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[6] = id++;
            Array.Copy(payload, offset, packet, 8, n);
            m_Stream.Write(packet, 0, packet.Length);
            offset += n;
        }
        while (offset < payload.Length);
    }

    static byte[] Prelogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator; then data.
        byte[][] data = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int offset = data.Length * 5 + 1;
        MemoryStream ms = new MemoryStream();
        for (int i = 0; i < data.Length; i++)
        {
            ms.WriteByte((byte)i);
            ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
            ms.WriteByte((byte)(data[i].Length >> 8)); ms.WriteByte((byte)data[i].Length);
            offset += data[i].Length;
        }
        ms.WriteByte(0xFF);
        foreach (byte[] d in data)
            ms.Write(d, 0, d.Length);
        return ms.ToArray();
    }

    /// <summary>
    /// Accepts every LOGIN7 without checking the user name or password, unlike SQL Server, which
    /// authenticates each login before it sends LOGINACK.
    /// </summary>
    byte[] Login(byte[] p)
    {
        int requested = BitConverter.ToInt32(p, 8);
        if (requested >= 512 && requested <= 32767)
            m_PacketSize = requested;
        int dbOffset = BitConverter.ToUInt16(p, 68), dbLength = BitConverter.ToUInt16(p, 70);
        string database = Encoding.Unicode.GetString(p, dbOffset, dbLength * 2);
        if (database == "")
            database = "master";
        Tokens t = new Tokens();
        try
        {
            m_Db = Program.OpenDatabase(database);
        }
        catch (Exception ex)
        {
            return Error("Cannot open database \"" + database + "\": " + ex.Message, true);
        }
        // LOGINACK
        MemoryStream ack = new MemoryStream();
        ack.WriteByte(1);
        ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4);
        WriteBVarChar(ack, "Microsoft SQL Server");
        ack.Write(new byte[] { 16, 0, 0x07, 0xD0 }, 0, 4);
        t.Byte(0xAD); t.UShort(ack.Length); t.Bytes(ack.ToArray());
        EnvChange(t, 1, Encoding.Unicode.GetBytes(database), true);
        EnvChange(t, 7, Collation, false);
        EnvChange(t, 4, Encoding.Unicode.GetBytes(m_PacketSize.ToString()), true);
        t.Done(0xFD, 0, 0, false);
        return t.ToArray();
    }

    static void EnvChange(Tokens t, byte type, byte[] value, bool chars)
    {
        MemoryStream ms = new MemoryStream();
        ms.WriteByte(type);
        ms.WriteByte((byte)(chars ? value.Length / 2 : value.Length));
        ms.Write(value, 0, value.Length);
        ms.WriteByte(0);
        t.Byte(0xE3); t.UShort(ms.Length); t.Bytes(ms.ToArray());
    }

    static void WriteBVarChar(Stream s, string text)
    {
        s.WriteByte((byte)text.Length);
        byte[] b = Encoding.Unicode.GetBytes(text);
        s.Write(b, 0, b.Length);
    }

    static int SkipAllHeaders(byte[] p)
    {
        return BitConverter.ToInt32(p, 0);
    }

    byte[] Batch(byte[] p)
    {
        int start = SkipAllHeaders(p);
        string sql = Encoding.Unicode.GetString(p, start, p.Length - start);
        return Execute(sql, new List<SqliteParameter>(), false);
    }

    byte[] Rpc(byte[] p)
    {
        int pos = SkipAllHeaders(p);
        int nameLength = BitConverter.ToUInt16(p, pos); pos += 2;
        string proc;
        if (nameLength == 0xFFFF)
        {
            proc = BitConverter.ToUInt16(p, pos) == 10 ? "sp_executesql" : "proc#" + BitConverter.ToUInt16(p, pos);
            pos += 2;
        }
        else
        {
            proc = Encoding.Unicode.GetString(p, pos, nameLength * 2);
            pos += nameLength * 2;
        }
        pos += 2; // option flags
        // Any procedure other than sp_executesql is refused with SQL Server's not-found message,
        // even one that SQL Server would run, such as sp_prepare or a stored procedure in the
        // database.
        if (proc != "sp_executesql")
            return Error("Could not find stored procedure '" + proc + "'.", true);
        try
        {
            string sql = null;
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            int index = 0;
            while (pos < p.Length)
            {
                int len = p[pos++];
                string name = Encoding.Unicode.GetString(p, pos, len * 2);
                pos += len * 2;
                pos++; // status flags
                object value = ReadValue(p, ref pos);
                // The second sp_executesql argument, the parameter declaration list, is read and
                // dropped, so declared types are not checked or applied as SQL Server does; each
                // value keeps the type it had on the wire.
                if (index == 0)
                    sql = (string)value;
                else if (index > 1)
                    parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
                index++;
            }
            return Execute(sql, parameters, true);
        }
        catch (Exception ex)
        {
            return Error(ex.Message, true);
        }
    }

    static object ReadValue(byte[] p, ref int pos)
    {
        byte type = p[pos++];
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            {
                pos++;
                int len = p[pos++];
                long v = len == 1 ? p[pos] : len == 2 ? BitConverter.ToInt16(p, pos) : len == 4 ? BitConverter.ToInt32(p, pos) : len == 8 ? BitConverter.ToInt64(p, pos) : 0;
                pos += len;
                return len == 0 ? null : (object)v;
            }
            case 0x6F: // DATETIMN
            {
                pos++;
                int len = p[pos++];
                if (len == 0)
                    return null;
                DateTime dt = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(p, pos));
                dt = dt.AddMilliseconds(Math.Round(BitConverter.ToUInt32(p, pos + 4) * 10 / 3.0));
                pos += len;
                return Program.FormatDateTime(dt);
            }
            case 0xE7: // NVARCHAR
            case 0xA7: // VARCHAR
            {
                int maxLength = BitConverter.ToUInt16(p, pos);
                pos += 2 + 5;
                Encoding enc = type == 0xE7 ? Encoding.Unicode : Encoding.Latin1;
                if (maxLength == 0xFFFF)
                {
                    ulong total = BitConverter.ToUInt64(p, pos); pos += 8;
                    if (total == ulong.MaxValue)
                        return null;
                    MemoryStream ms = new MemoryStream();
                    int chunk;
                    while ((chunk = BitConverter.ToInt32(p, pos)) != 0)
                    {
                        ms.Write(p, pos + 4, chunk);
                        pos += 4 + chunk;
                    }
                    pos += 4;
                    return enc.GetString(ms.ToArray());
                }
                int len = BitConverter.ToUInt16(p, pos); pos += 2;
                if (len == 0xFFFF)
                    return null;
                string s = enc.GetString(p, pos, len);
                pos += len;
                return s;
            }
            // Only integer, bit, datetime, varchar and nvarchar parameters are read; any other TDS
            // type fails the whole call, where SQL Server accepts every parameter type.
            default:
                throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported");
        }
    }

    byte[] Execute(string sql, List<SqliteParameter> parameters, bool rpc)
    {
        Tokens t = new Tokens();
        try
        {
            using (SqliteCommand cmd = new SqliteCommand(Program.Translate(sql), m_Db))
            {
                foreach (SqliteParameter parameter in parameters)
                    cmd.Parameters.Add(parameter);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                            continue;
                        List<object[]> rows = new List<object[]>();
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        WriteResult(t, reader, rows);
                        t.Done(rpc ? (byte)0xFF : (byte)0xFD, 0x01 | 0x10, rows.Count, true);
                    }
                    while (reader.NextResult());
                    int affected = reader.RecordsAffected;
                    if (rpc)
                    {
                        if (affected >= 0)
                            t.Done(0xFF, 0x10, affected, false);
                        t.Byte(0x79); t.Int(0);
                        t.Done(0xFE, 0, 0, false);
                    }
                    else
                        t.Done(0xFD, affected >= 0 ? 0x10 : 0, Math.Max(affected, 0), false);
                }
            }
            return t.ToArray();
        }
        catch (Exception ex)
        {
            return Error(ex.Message, !rpc);
        }
    }

    enum Kind { SmallInt, Int, BigInt, DateTime, Text }

    static Kind KindOf(SqliteDataReader reader, int i, List<object[]> rows)
    {
        string decl = "";
        try { decl = reader.GetDataTypeName(i).ToLowerInvariant(); } catch { }
        if (decl.StartsWith("smallint")) return Kind.SmallInt;
        if (decl.StartsWith("bigint")) return Kind.BigInt;
        if (decl.StartsWith("int")) return Kind.Int;
        if (decl.StartsWith("datetime")) return Kind.DateTime;
        if (decl.Contains("char") || decl.Contains("text")) return Kind.Text;
        foreach (object[] row in rows)
        {
            if (row[i] is long) return Kind.Int;
            if (row[i] != null && !(row[i] is DBNull)) return Kind.Text;
        }
        return Kind.Text;
    }

    static void WriteResult(Tokens t, SqliteDataReader reader, List<object[]> rows)
    {
        int count = reader.FieldCount;
        Kind[] kinds = new Kind[count];
        t.Byte(0x81); t.UShort(count);
        for (int i = 0; i < count; i++)
        {
            kinds[i] = KindOf(reader, i, rows);
            t.Int(0); t.UShort(0x0001); // user type, nullable
            switch (kinds[i])
            {
                case Kind.SmallInt: t.Byte(0x26); t.Byte(2); break;
                case Kind.Int: t.Byte(0x26); t.Byte(4); break;
                case Kind.BigInt: t.Byte(0x26); t.Byte(8); break;
                case Kind.DateTime: t.Byte(0x6F); t.Byte(8); break;
                // Every column that is not an integer or datetime is described as nvarchar of 8000
                // bytes, unlike SQL Server, which reports each column's declared type and length.
                default: t.Byte(0xE7); t.UShort(8000); t.Bytes(Collation); break;
            }
            string name = reader.GetName(i);
            t.Byte((byte)name.Length); t.Bytes(Encoding.Unicode.GetBytes(name));
        }
        foreach (object[] row in rows)
        {
            t.Byte(0xD1);
            for (int i = 0; i < count; i++)
            {
                object v = row[i];
                bool isNull = v == null || v is DBNull;
                switch (kinds[i])
                {
                    case Kind.SmallInt:
                        if (isNull) t.Byte(0); else { t.Byte(2); t.Bytes(BitConverter.GetBytes(Convert.ToInt16(v))); }
                        break;
                    case Kind.Int:
                        if (isNull) t.Byte(0); else { t.Byte(4); t.Int(Convert.ToInt32(v)); }
                        break;
                    case Kind.BigInt:
                        if (isNull) t.Byte(0); else { t.Byte(8); t.Bytes(BitConverter.GetBytes(Convert.ToInt64(v))); }
                        break;
                    case Kind.DateTime:
                        if (isNull) t.Byte(0);
                        else
                        {
                            DateTime dt = DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                            TimeSpan since = dt - new DateTime(1900, 1, 1);
                            t.Byte(8); t.Int(since.Days);
                            t.Bytes(BitConverter.GetBytes((uint)Math.Round((since - TimeSpan.FromDays(since.Days)).TotalMilliseconds * 3 / 10)));
                        }
                        break;
                    default:
                        if (isNull) t.UShort(0xFFFF);
                        else
                        {
                            byte[] b = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                            t.UShort(b.Length); t.Bytes(b);
                        }
                        break;
                }
            }
        }
    }

    static byte[] Error(string message, bool batch)
    {
        Tokens t = new Tokens();
        MemoryStream ms = new MemoryStream();
        // Every error carries number 50000, state 1, class 16 and the SQLite message text, unlike
        // SQL Server, which reports the number, severity and wording of the actual error.
        ms.Write(BitConverter.GetBytes(50000), 0, 4);
        ms.WriteByte(1); ms.WriteByte(16);
        byte[] text = Encoding.Unicode.GetBytes(message);
        ms.Write(BitConverter.GetBytes((ushort)message.Length), 0, 2);
        ms.Write(text, 0, text.Length);
        WriteBVarChar(ms, "127.0.0.1");
        WriteBVarChar(ms, "");
        ms.Write(BitConverter.GetBytes(1), 0, 4);
        t.Byte(0xAA); t.UShort(ms.Length); t.Bytes(ms.ToArray());
        t.Done(batch ? (byte)0xFD : (byte)0xFE, 0x02, 0, false);
        return t.ToArray();
    }
}

/// <summary>A token stream under construction.</summary>
class Tokens
{
    readonly MemoryStream m_Stream = new MemoryStream();

    public void Byte(byte b) { m_Stream.WriteByte(b); }
    public void UShort(long v) { Bytes(BitConverter.GetBytes((ushort)v)); }
    public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
    public void Bytes(byte[] b) { m_Stream.Write(b, 0, b.Length); }

    /// <summary>DONE, DONEPROC or DONEINPROC; a count is a row count unless the command was a
    /// SELECT, as the client reads it.</summary>
    public void Done(byte token, int status, long rows, bool select)
    {
        Byte(token);
        Bytes(BitConverter.GetBytes((ushort)status));
        Bytes(BitConverter.GetBytes((ushort)(select ? 0xC1 : 0)));
        Bytes(BitConverter.GetBytes(rows));
    }

    public byte[] ToArray() { return m_Stream.ToArray(); }
}
