// SQL Server stand-in for MyChat: SQL Server can't be had here, so this small TDS 7.4 server takes what
// Mono's System.Data.SqlClient sends for MyChat's calls (PRELOGIN, LOGIN7, SQL batches, RPC: sp_executesql
// and stored procedures by name) and hands each statement on to PostgreSQL through Npgsql.
// Start: dotnet stubs/SqlServer/bin/SqlServer.dll [port, default 1433] [PostgreSQL connection string, else $CHAT_PG]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
string pg = args.Length > 1 ? args[1]
    : Environment.GetEnvironmentVariable("CHAT_PG") ?? "Host=127.0.0.1;Username=chat;Password=chat;Database=chat";
NpgsqlDataSource db = NpgsqlDataSource.Create(pg);
TcpListener listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() =>
    {
        using (client)
            try { new Session(client.GetStream(), db).Run(); }
            catch (Exception e) when (e is IOException || e is EndOfStreamException) { }
    }) { IsBackground = true }.Start();
}

class Session
{
    readonly Stream net;
    readonly NpgsqlDataSource db;
    readonly MemoryStream output = new MemoryStream();
    readonly BinaryWriter w;
    int packetSize = 4096;

    public Session(Stream net, NpgsqlDataSource db)
    {
        this.net = net;
        this.db = db;
        w = new BinaryWriter(output, Encoding.Unicode);
    }

    public void Run()
    {
        while (true)
        {
            byte type = ReadMessage(out byte[] body);
            BinaryReader r = new BinaryReader(new MemoryStream(body));
            try
            {
                switch (type)
                {
                    case 0x12: // PRELOGIN: VERSION 15.0.2000, ENCRYPTION 2 (not supported)
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 2 });
                        break;
                    case 0x10: // LOGIN7
                        int size = BitConverter.ToInt32(body, 8);
                        if (size > 0)
                            packetSize = size;
                        Token(0xE3, t => t.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }));
                        Token(0xAD, t =>
                        {
                            t.Write((byte)1);
                            t.Write(new byte[] { 0x74, 0, 0, 0x04 });
                            BVarChar(t, "SqlServer stand-in");
                            t.Write(new byte[] { 15, 0, 0x07, 0xD0 });
                        });
                        Done(0, 0);
                        break;
                    case 0x01: // SQL batch
                        SkipAllHeaders(r);
                        Execute(Encoding.Unicode.GetString(body, (int)r.BaseStream.Position, body.Length - (int)r.BaseStream.Position),
                            new List<NpgsqlParameter>());
                        break;
                    case 0x03:
                        Rpc(r);
                        break;
                    case 0x06: // attention: acknowledge it
                        Done(0x20, 0);
                        break;
                    default:
                        Done(0, 0);
                        break;
                }
            }
            catch (Exception e) when (!(e is IOException))
            {
                output.SetLength(0);
                // Every failure goes back as error number 50000, state 1 and class 16, carrying
                // PostgreSQL's message. SQL Server would instead send each error's own number.
                Token(0xAA, t =>
                {
                    t.Write(50000);
                    t.Write((byte)1);
                    t.Write((byte)16);
                    t.Write((ushort)e.Message.Length);
                    t.Write(Encoding.Unicode.GetBytes(e.Message));
                    BVarChar(t, "SqlServer stand-in");
                    BVarChar(t, "");
                    t.Write(1);
                });
                Done(0x02, 0);
            }
            Send();
        }
    }

    void Rpc(BinaryReader r)
    {
        SkipAllHeaders(r);
        int nameLength = r.ReadUInt16();
        string proc = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : Text(r, nameLength);
        r.ReadUInt16(); // option flags
        List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = Text(r, r.ReadByte());
            r.ReadByte(); // status flags
            object value = ReadValue(r);
            NpgsqlParameter parameter = new NpgsqlParameter(name, value ?? DBNull.Value);
            if (value is DateTime)
                parameter.NpgsqlDbType = NpgsqlDbType.Timestamp;
            else if (value == null || value is string)
                parameter.NpgsqlDbType = NpgsqlDbType.Unknown;
            parameters.Add(parameter);
        }
        // A procedure's parameters reach the PostgreSQL function by position, in the order they
        // arrive, while SQL Server matches them to the procedure's declared names.
        if (proc == "#10") // sp_executesql: the statement, the declarations, then the named parameters
            Execute((string)parameters[0].Value, parameters.Skip(2).ToList());
        else
            Execute("select * from " + proc + "(" + string.Join(",", parameters.Select(p => p.ParameterName)) + ")", parameters);
    }

    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case 0xE7: // NVARCHAR, PLP chunks when declared as max
                int max = r.ReadUInt16();
                r.ReadBytes(5);
                if (max != 0xFFFF)
                {
                    int length = r.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                }
                if (r.ReadUInt64() == ulong.MaxValue)
                    return null;
                MemoryStream chunks = new MemoryStream();
                for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
                    chunks.Write(r.ReadBytes((int)chunk));
                return Encoding.Unicode.GetString(chunks.ToArray());
            case 0x26: // INTN
                r.ReadByte();
                switch (r.ReadByte())
                {
                    case 0: return null;
                    case 1: return (int)r.ReadByte();
                    case 2: return (int)r.ReadInt16();
                    case 4: return r.ReadInt32();
                    default: return r.ReadInt64();
                }
            case 0x6F: // DATETIMN: days since 1900-01-01, then 1/300 s since midnight
                r.ReadByte();
                if (r.ReadByte() == 0)
                    return null;
                int days = r.ReadInt32();
                return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(r.ReadUInt32() * 10000000.0 / 300));
            default:
                // Only NVARCHAR, INTN and DATETIMN parameters are read, and any other type is
                // refused, whereas SQL Server accepts all of its types.
                throw new NotSupportedException("parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in");
        }
    }

    void Execute(string sql, List<NpgsqlParameter> parameters)
    {
        // Only bracketed identifiers and an insert without into are rewritten. All other T-SQL
        // reaches PostgreSQL unchanged.
        sql = Regex.Replace(sql, @"\[(\w+)\]", "\"$1\"");
        sql = Regex.Replace(sql, @"^\s*insert\s+(?!into\b)", "insert into ", RegexOptions.IgnoreCase);
        using NpgsqlConnection connection = db.OpenConnection();
        using NpgsqlCommand command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddRange(parameters.ToArray());
        using NpgsqlDataReader reader = command.ExecuteReader();
        do
        {
            if (reader.FieldCount == 0)
                continue;
            // TYPE_INFO per column: INTN of 4 or 8 bytes, DATETIME2N (100 ns), else NVARCHAR(max)
            byte[][] typeInfo = Enumerable.Range(0, reader.FieldCount).Select(reader.GetFieldType).Select(t =>
                t == typeof(int) || t == typeof(short) ? new byte[] { 0x26, 4 }
                : t == typeof(long) ? new byte[] { 0x26, 8 }
                : t == typeof(DateTime) ? new byte[] { 0x2A, 7 }
                : new byte[] { 0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34 }).ToArray();
            w.Write((byte)0x81); // COLMETADATA
            w.Write((ushort)typeInfo.Length);
            for (int i = 0; i < typeInfo.Length; i++)
            {
                w.Write(0);
                w.Write((ushort)1); // nullable
                w.Write(typeInfo[i]);
                BVarChar(w, reader.GetName(i));
            }
            long rows = 0;
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1); // ROW
                for (int i = 0; i < typeInfo.Length; i++)
                {
                    object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    if (typeInfo[i][0] == 0x26)
                    {
                        w.Write((byte)(value == null ? 0 : typeInfo[i][1]));
                        if (value != null)
                            w.Write(BitConverter.GetBytes(Convert.ToInt64(value)), 0, typeInfo[i][1]);
                    }
                    else if (typeInfo[i][0] == 0x2A)
                    {
                        w.Write((byte)(value == null ? 0 : 8));
                        if (value != null)
                        {
                            DateTime time = (DateTime)value;
                            w.Write(BitConverter.GetBytes(time.TimeOfDay.Ticks), 0, 5);
                            w.Write(BitConverter.GetBytes((int)(time.Ticks / TimeSpan.TicksPerDay)), 0, 3);
                        }
                    }
                    else if (value == null)
                        w.Write(ulong.MaxValue);
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(value.ToString());
                        w.Write((ulong)text.Length);
                        if (text.Length > 0)
                        {
                            w.Write(text.Length);
                            w.Write(text);
                        }
                        w.Write(0);
                    }
                }
            }
            Done(0x11, rows); // MORE | COUNT
        } while (reader.NextResult());
        reader.Close();
        Done(reader.RecordsAffected >= 0 ? 0x10 : 0, Math.Max(reader.RecordsAffected, 0));
    }

    byte ReadMessage(out byte[] body)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        while (true)
        {
            net.ReadExactly(header);
            byte[] part = new byte[(header[2] << 8 | header[3]) - 8];
            net.ReadExactly(part);
            message.Write(part);
            if ((header[1] & 0x01) != 0) // end of message; the reset bit 0x08 is ignored
            {
                body = message.ToArray();
                return header[0];
            }
        }
    }

    void Send()
    {
        byte[] data = output.ToArray();
        output.SetLength(0);
        int offset = 0;
        for (byte id = 1; ; id++)
        {
            int length = Math.Min(packetSize - 8, data.Length - offset);
            bool last = offset + length == data.Length;
            net.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id, 0 });
            net.Write(data, offset, length);
            offset += length;
            if (last)
                return;
        }
    }

    void Done(int status, long count)
    {
        w.Write((byte)0xFD);
        w.Write((ushort)status);
        w.Write((ushort)0);
        w.Write(count);
    }

    void Token(byte type, Action<BinaryWriter> write)
    {
        MemoryStream body = new MemoryStream();
        write(new BinaryWriter(body, Encoding.Unicode));
        w.Write(type);
        w.Write((ushort)body.Length);
        w.Write(body.ToArray());
    }

    static void BVarChar(BinaryWriter t, string s)
    {
        t.Write((byte)s.Length);
        t.Write(Encoding.Unicode.GetBytes(s));
    }

    static string Text(BinaryReader r, int chars) => Encoding.Unicode.GetString(r.ReadBytes(chars * 2));

    static void SkipAllHeaders(BinaryReader r)
    {
        uint length = r.ReadUInt32(); // it counts its own 4 bytes
        r.BaseStream.Position += length - 4;
    }
}
