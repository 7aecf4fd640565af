// Stand-in for SQL Server, for running and testing the program where SQL Server can't be had. It
// speaks just enough of TDS 7.4 on 127.0.0.1:PORT for Microsoft.Data.SqlClient to connect unchanged
// (with Encrypt=False), and executes the statement forms that SearchRepository sends against the
// databases kept in the JSON data file (see SqlEngine.cs).
// Usage: SqlServer PORT DATA_FILE
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SqlServerStandIn;

var store = new Store(args[1]);
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{args[0]}, data in {args[1]}");

while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => new TdsSession(client, store).RunAsync());
}

/// <summary>One client connection: PRELOGIN, LOGIN7, then SQL batches and RPC calls.</summary>
internal sealed class TdsSession(TcpClient client, Store store)
{
    private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03;
    private const byte Done = 0xFD, DoneInProc = 0xFF, DoneProc = 0xFE;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
    private const byte IntN = 0x26, NVarChar = 0xE7, DateN = 0x28, TimeN = 0x29;

    /// <summary>SQL_Latin1_General_CP1_CI_AS, the collation SqlClient then sends with NVARCHAR parameters.</summary>
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly NetworkStream _stream = client.GetStream();
    private string _database = "master";

    public async Task RunAsync()
    {
        using (client)
        {
            try
            {
                while (true)
                {
                    (byte type, byte[] message) = await ReadMessageAsync();
                    var reply = new BinaryWriter(new MemoryStream());
                    bool keepOpen = type switch
                    {
                        PreLogin => AnswerPreLogin(reply),
                        Login7 => AnswerLogin(message, reply),
                        SqlBatch => Answer(reply, isRpc: false, () => (BatchText(message), [])),
                        Rpc => Answer(reply, isRpc: true, () => ReadExecuteSql(message)),
                        _ => false
                    };
                    await SendAsync(((MemoryStream)reply.BaseStream).ToArray());
                    if (!keepOpen)
                    {
                        return;
                    }
                }
            }
            catch (Exception exception) when (exception is EndOfStreamException or IOException)
            {
                // The client closed the connection.
            }
        }
    }

    private async Task<(byte Type, byte[] Message)> ReadMessageAsync()
    {
        var message = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            await _stream.ReadExactlyAsync(header);
            byte[] body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - header.Length];
            await _stream.ReadExactlyAsync(body);
            message.Write(body);
        }
        while ((header[1] & 0x01) == 0);

        return (header[0], message.ToArray());
    }

    /// <summary>Sends a reply as tabular result packets of at most 4096 bytes.</summary>
    private async Task SendAsync(byte[] data)
    {
        int offset = 0;
        byte packetId = 1;
        do
        {
            int size = Math.Min(4096 - 8, data.Length - offset);
            byte[] packet = new byte[size + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + size == data.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = packetId++;
            data.AsSpan(offset, size).CopyTo(packet.AsSpan(8));
            await _stream.WriteAsync(packet);
            offset += size;
        }
        while (offset < data.Length);
    }

    /// <summary>Answers with the server version and ENCRYPT_NOT_SUP, so nothing is encrypted.</summary>
    private static bool AnswerPreLogin(BinaryWriter reply)
    {
        byte[][] options = [[16, 0, 0, 0, 0, 0], [0x02]];
        ushort offset = (ushort)(options.Length * 5 + 1);
        byte[] header = new byte[4];
        for (int option = 0; option < options.Length; option++)
        {
            BinaryPrimitives.WriteUInt16BigEndian(header, offset);
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)options[option].Length);
            reply.Write((byte)option);
            reply.Write(header);
            offset += (ushort)options[option].Length;
        }

        reply.Write((byte)0xFF);
        foreach (byte[] data in options)
        {
            reply.Write(data);
        }

        return true;
    }

    /// <summary>Accepts any user and password for a database that exists.</summary>
    private bool AnswerLogin(byte[] message, BinaryWriter reply)
    {
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(message.AsSpan(68));
        int length = BinaryPrimitives.ReadUInt16LittleEndian(message.AsSpan(70));
        string database = length == 0 ? "master" : Encoding.Unicode.GetString(message, offset, length * 2);

        if (!store.HasDatabase(database))
        {
            WriteError(reply, new SqlError(4060, $"Cannot open database \"{database}\" requested by the login. The login failed."));
            WriteDone(reply, Done, DoneError, 0, 0);
            return false;
        }

        _database = database;
        WriteToken(reply, 0xE3, body =>
        {
            body.Write((byte)1);
            WriteBVarChar(body, database);
            WriteBVarChar(body, "master");
        });
        WriteToken(reply, 0xE3, body =>
        {
            body.Write((byte)7);
            body.Write((byte)Collation.Length);
            body.Write(Collation);
            body.Write((byte)0);
        });
        WriteToken(reply, 0xAD, body =>
        {
            body.Write((byte)1);
            body.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(body, "SQL Server stand-in");
            body.Write(new byte[] { 16, 0, 0, 0 });
        });
        WriteDone(reply, Done, 0, 0, 0);
        return true;
    }

    /// <summary>
    /// Runs one request and writes its results: DONE tokens for a batch, DONEINPROC, RETURNSTATUS
    /// and DONEPROC for an RPC, or an ERROR token with the final DONE marked as an error.
    /// </summary>
    private bool Answer(BinaryWriter reply, bool isRpc, Func<(string Sql, Dictionary<string, object?> Parameters)> request)
    {
        byte finalDone = isRpc ? DoneProc : Done;
        try
        {
            (string sql, Dictionary<string, object?> parameters) = request();
            foreach (StatementResult result in store.Execute(_database, sql, parameters))
            {
                if (result.Values is not null)
                {
                    WriteIntColumn(reply, result.Values);
                }

                WriteDone(reply, isRpc ? DoneInProc : Done, DoneMore | DoneCount, result.Command, result.RowCount);
            }

            if (isRpc)
            {
                reply.Write((byte)0x79);
                reply.Write(0);
            }

            WriteDone(reply, finalDone, 0, 0, 0);
        }
        catch (SqlError error)
        {
            WriteError(reply, error);
            WriteDone(reply, finalDone, DoneError, 0, 0);
        }

        return true;
    }

    /// <summary>The SQL text of a batch, after its ALL_HEADERS.</summary>
    private static string BatchText(byte[] message)
    {
        int headersLength = BinaryPrimitives.ReadInt32LittleEndian(message);
        return Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength);
    }

    /// <summary>
    /// Reads an RPC call of sp_executesql: the statement, the parameter declarations, then the
    /// parameters by name.
    /// </summary>
    private static (string Sql, Dictionary<string, object?> Parameters) ReadExecuteSql(byte[] message)
    {
        var reader = new BinaryReader(new MemoryStream(message));
        reader.BaseStream.Position = reader.ReadInt32();
        ushort nameLength = reader.ReadUInt16();
        // Only sp_executesql can be run, whether the call names it or gives procedure ID 10. Any
        // other procedure name gets error 2812, whereas SQL Server runs any stored procedure that
        // exists.
        string procedure = nameLength == 0xFFFF
            ? reader.ReadUInt16() == 10 ? "sp_executesql" : "unknown"
            : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
        if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            throw new SqlError(2812, $"Could not find stored procedure '{procedure}'.");
        }

        reader.ReadUInt16();
        var values = new List<(string Name, object? Value)>();
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
            reader.ReadByte();
            values.Add((name, ReadValue(reader)));
        }

        return ((string)values[0].Value!, values.Skip(2).ToDictionary(
            value => value.Name, value => value.Value, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>A parameter's TYPE_INFO and value, for the types SqlClient sends for Int, NVarChar, Date and Time.</summary>
    private static object? ReadValue(BinaryReader reader)
    {
        // Any parameter type other than these four fails the whole call with error 8016, whereas
        // SQL Server accepts all its data types as RPC parameters.
        byte type = reader.ReadByte();
        switch (type)
        {
            case IntN:
                reader.ReadByte();
                int size = reader.ReadByte();
                return size == 0 ? null : (int)ReadUnsigned(reader, size);
            case NVarChar:
                reader.ReadUInt16();
                reader.ReadBytes(Collation.Length);
                ushort length = reader.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
            case DateN:
                return reader.ReadByte() == 0 ? null : DateTime.MinValue.AddDays(ReadUnsigned(reader, 3));
            case TimeN:
                int scale = reader.ReadByte();
                int timeSize = reader.ReadByte();
                return timeSize == 0 ? null : TimeSpan.FromTicks(ReadUnsigned(reader, timeSize) * (long)Math.Pow(10, 7 - scale));
            default:
                throw new SqlError(8016, $"The incoming tabular data stream (TDS) remote procedure call (RPC) protocol stream is incorrect. Parameter type 0x{type:X2} is not supported.");
        }
    }

    private static long ReadUnsigned(BinaryReader reader, int size)
    {
        long value = 0;
        for (int i = 0; i < size; i++)
        {
            value |= (long)reader.ReadByte() << (8 * i);
        }

        return value;
    }

    /// <summary>COLMETADATA for one unnamed, nullable INT column, then a ROW for each value.</summary>
    private static void WriteIntColumn(BinaryWriter reply, List<object?> values)
    {
        reply.Write((byte)0x81);
        reply.Write((ushort)1);
        reply.Write(0u);
        reply.Write((ushort)0x0001);
        reply.Write(IntN);
        reply.Write((byte)4);
        WriteBVarChar(reply, "");
        foreach (object? value in values)
        {
            reply.Write((byte)0xD1);
            reply.Write((byte)(value is null ? 0 : 4));
            if (value is not null)
            {
                reply.Write(Convert.ToInt32(value));
            }
        }
    }

    private static void WriteError(BinaryWriter reply, SqlError error)
    {
        WriteToken(reply, 0xAA, body =>
        {
            body.Write(error.Number);
            body.Write((byte)1);
            body.Write((byte)16);
            body.Write((ushort)error.Message.Length);
            body.Write(Encoding.Unicode.GetBytes(error.Message));
            WriteBVarChar(body, "SQL Server stand-in");
            WriteBVarChar(body, "");
            body.Write(1);
        });
    }

    private static void WriteDone(BinaryWriter reply, byte token, ushort status, ushort command, long rowCount)
    {
        reply.Write(token);
        reply.Write(status);
        reply.Write(command);
        reply.Write(rowCount);
    }

    /// <summary>A token whose body is preceded by its length.</summary>
    private static void WriteToken(BinaryWriter reply, byte token, Action<BinaryWriter> writeBody)
    {
        var body = new MemoryStream();
        writeBody(new BinaryWriter(body));
        reply.Write(token);
        reply.Write((ushort)body.Length);
        reply.Write(body.ToArray());
    }

    private static void WriteBVarChar(BinaryWriter writer, string text)
    {
        writer.Write((byte)text.Length);
        writer.Write(Encoding.Unicode.GetBytes(text));
    }
}
