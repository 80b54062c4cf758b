// SQL Server stand-in, not SQL Server: a small TDS listener on 127.0.0.1:1433 that answers
// PRELOGIN, LOGIN7 and RPC requests and runs each RPC as the stored procedure of the same name
// in MariaDB. The MariaDB connection string is the first argument or MARIADB_CONNECTION.
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

var mariaDb = args.FirstOrDefault() ?? Environment.GetEnvironmentVariable("MARIADB_CONNECTION")
    ?? "Server=127.0.0.1;Database=replication;User ID=replication;Password=replication";
var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

void Serve(TcpClient client)
{
    using var stream = client.GetStream();
    try
    {
        while (true)
        {
            var (type, request) = Read(stream);
            var reply = new MemoryStream();
            var w = new BinaryWriter(reply);
            if (type == 0x12)
                w.Write(new byte[] { 1, 0, 6, 0, 1, 0xFF, 2 });
            else if (type == 0x10)
            {
                // The login request is never read, so any user name and password are accepted,
                // unlike SQL Server, which rejects a login it cannot authenticate.
                var ack = new BinaryWriter(new MemoryStream());
                ack.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                Text(ack, "StandIn", false);
                ack.Write(0);
                Token(w, 0xAD, ((MemoryStream)ack.BaseStream).ToArray());
                w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0 });
                Done(w, 0xFD, 0, 0);
            }
            else
                Call(request, w);
            Send(stream, reply.ToArray());
        }
    }
    catch (IOException) { }
}

void Call(byte[] request, BinaryWriter w)
{
    var r = new BinaryReader(new MemoryStream(request));
    r.ReadBytes(r.ReadInt32() - 4);
    var name = Chars(r, r.ReadUInt16());
    r.ReadUInt16();
    var parameters = new List<(string Name, bool ByRef, byte[] Type)>();
    using var conn = new MySqlConnection(mariaDb);
    var cmd = new MySqlCommand(name, conn) { CommandType = CommandType.StoredProcedure };
    while (r.BaseStream.Position < request.Length)
    {
        // Each parameter's type info is 2 or 8 bytes here, chosen only by its first byte, unlike
        // SQL Server, which reads each type's own layout and accepts many more types.
        var parameter = (Name: Chars(r, r.ReadByte()), ByRef: (r.ReadByte() & 1) == 1, Type: r.ReadBytes(request[r.BaseStream.Position] == 0x26 ? 2 : 8));
        object value = parameter.Type[0] == 0x26
            ? (r.ReadByte() == 0 ? DBNull.Value : r.ReadInt32())
            : (r.ReadUInt16() is var length && length == 0xFFFF ? DBNull.Value : Chars(r, length / 2));
        parameters.Add(parameter);
        cmd.Parameters.Add(new MySqlParameter(parameter.Name.TrimStart('@'), value)
            { Direction = parameter.ByRef ? ParameterDirection.InputOutput : ParameterDirection.Input });
    }
    try
    {
        conn.Open();
        cmd.ExecuteNonQuery();
    }
    catch (Exception e)
    {
        var error = new BinaryWriter(new MemoryStream());
        // Error numbers and messages are MariaDB's, with number 0 for any other exception, unlike
        // SQL Server, which reports its own, such as 2812 for a missing procedure.
        error.Write((e as MySqlException)?.Number ?? 0);
        error.Write(new byte[] { 1, 16 });
        Text(error, e.Message, true);
        Text(error, "StandIn", false);
        Text(error, name, false);
        error.Write(0);
        Token(w, 0xAA, ((MemoryStream)error.BaseStream).ToArray());
        Done(w, 0xFE, 2, 0xE0);
        return;
    }
    for (var i = 0; i < parameters.Count; i++)
    {
        if (!parameters[i].ByRef)
            continue;
        w.Write((byte)0xAC);
        w.Write((ushort)i);
        Text(w, parameters[i].Name, false);
        w.Write(new byte[] { 1, 0, 0, 0, 0, 0, 0 });
        w.Write(parameters[i].Type);
        var value = cmd.Parameters[i].Value;
        if (parameters[i].Type[0] == 0x26)
        {
            w.Write((byte)(value is DBNull ? 0 : 4));
            if (value is not DBNull)
                w.Write(Convert.ToInt32(value));
        }
        else if (value is DBNull)
            w.Write(ushort.MaxValue);
        else
        {
            var bytes = Encoding.Unicode.GetBytes(value.ToString()!);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }
    }
    Done(w, 0xFE, 0, 0xE0);
}

static (byte, byte[]) Read(Stream stream)
{
    var message = new MemoryStream();
    var header = new byte[8];
    do
    {
        stream.ReadExactly(header);
        var body = new byte[(header[2] << 8 | header[3]) - 8];
        stream.ReadExactly(body);
        message.Write(body);
    } while ((header[1] & 1) == 0);
    return (header[0], message.ToArray());
}

static void Send(Stream stream, byte[] payload)
{
    for (int at = 0, id = 1; ; at += 4088, id++)
    {
        var size = Math.Min(4088, payload.Length - at);
        var last = at + size == payload.Length;
        stream.Write([4, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, (byte)id, 0]);
        stream.Write(payload, at, size);
        if (last)
            return;
    }
}

static string Chars(BinaryReader r, int count) => Encoding.Unicode.GetString(r.ReadBytes(count * 2));

// B_VARCHAR, or US_VARCHAR when wide.
static void Text(BinaryWriter w, string text, bool wide)
{
    if (wide)
        w.Write((ushort)text.Length);
    else
        w.Write((byte)text.Length);
    w.Write(Encoding.Unicode.GetBytes(text));
}

static void Token(BinaryWriter w, byte token, byte[] body)
{
    w.Write(token);
    w.Write((ushort)body.Length);
    w.Write(body);
}

static void Done(BinaryWriter w, byte token, ushort status, ushort command)
{
    w.Write(token);
    w.Write(status);
    w.Write(command);
    w.Write(0L);
}
