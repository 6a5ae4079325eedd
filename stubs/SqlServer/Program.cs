// Stand-in for SQL Server: a small TDS 7.4 server that SqlClient connects to. It runs what it
// receives on PostgreSQL. Settings (arguments): listen address, port, PostgreSQL connection string.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

static class Program
{
    static void Main(string[] args)
    {
        Database.Settings = new NpgsqlConnectionStringBuilder(args[2]) { Pooling = false, SearchPath = "public,sys" };
        Database.Open("template1").Dispose();
        var listener = new TcpListener(IPAddress.Parse(args[0]), int.Parse(args[1]));
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on {args[0]}:{args[1]}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }
}

static class Database
{
    public static NpgsqlConnectionStringBuilder Settings;
    static readonly HashSet<string> installed = new();
    static readonly string compat = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "compat.sql"));

    // A connection to database db; the first one to each database installs compat.sql there.
    public static NpgsqlConnection Open(string db)
    {
        var conn = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(Settings.ConnectionString) { Database = db }.ConnectionString);
        conn.Open();
        lock (installed)
            if (!installed.Contains(db))
            {
                using (var cmd = new NpgsqlCommand(compat, conn)) cmd.ExecuteNonQuery();
                installed.Add(db);
            }
        return conn;
    }
}

class Param
{
    public string Name;
    public bool Output;
    public char Kind;
    public object Value;

    public NpgsqlParameter ToNpgsql(bool named) => new()
    {
        ParameterName = named ? Name.TrimStart('@') : "",
        Value = Value ?? DBNull.Value,
        NpgsqlDbType = Kind switch { 'i' => NpgsqlDbType.Integer, 'l' => NpgsqlDbType.Bigint, 'd' => NpgsqlDbType.Timestamp, _ => NpgsqlDbType.Text },
    };
}

class Session
{
    readonly TcpClient client;
    readonly NetworkStream stream;
    string loginDb, currentDb;
    NpgsqlConnection conn;
    byte packetId;

    public Session(TcpClient client)
    {
        this.client = client;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, data) = Receive();
                var r = new BinaryReader(new MemoryStream(data));
                // SQL Server resets the whole session state on this flag; here only the database
                // goes back to the login one.
                if ((status & 0x08) != 0) Use(loginDb); // a pooled connection was reset
                if (type == 0x01 || type == 0x03) r.BaseStream.Position = r.ReadInt32(); // ALL_HEADERS
                // A transaction manager request, or any other packet type not handled below, gets
                // no reply here, while SQL Server answers it.
                if (type == 0x12) Send(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 }); // PRELOGIN: encryption not supported
                else if (type == 0x10) Login(data);
                else if (type == 0x01) Respond(0xFD, w => Execute(w, Encoding.Unicode.GetString(r.ReadBytes(data.Length)), new List<Param>(), 0xFD));
                else if (type == 0x03) Rpc(r);
                else if (type == 0x06) Respond(0xFD, w => { }, 0x20); // ATTENTION
            }
        }
        catch (Exception e)
        {
            if (e is not (EndOfStreamException or IOException)) Console.Error.WriteLine(e);
        }
        finally
        {
            conn?.Dispose();
            client.Close();
        }
    }

    (byte, byte, byte[]) Receive()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        byte type = 0, status = 0;
        for (bool first = true; ; first = false)
        {
            stream.ReadExactly(header);
            if (first) (type, status) = (header[0], header[1]);
            var packet = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(packet);
            body.Write(packet);
            if ((header[1] & 0x01) != 0) return (type, status, body.ToArray());
        }
    }

    void Send(byte[] data)
    {
        int offset = 0;
        do
        {
            int n = Math.Min(4088, data.Length - offset);
            var packet = new byte[n + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + n == data.Length ? 0x01 : 0x00);
            packet[2] = (byte)((n + 8) >> 8);
            packet[3] = (byte)(n + 8);
            packet[6] = ++packetId;
            Array.Copy(data, offset, packet, 8, n);
            stream.Write(packet);
            offset += n;
        } while (offset < data.Length);
    }

    void Respond(byte done, Action<Tokens> body, ushort status = 0)
    {
        var w = new Tokens();
        try
        {
            body(w);
            w.Done(done, status, 0);
        }
        catch (Exception e)
        {
            // Every error goes out as number 50000, state 1, class 16, whatever the failure; SQL
            // Server sends the error's own number, state and severity.
            w.Error(e is PostgresException pe ? pe.MessageText : e.Message);
            w.Done(done, 0x02, 0);
        }
        Send(w.ToArray());
    }

    void Use(string db)
    {
        if (db == currentDb) return;
        var c = Database.Open(db);
        conn?.Dispose();
        (conn, currentDb) = (c, db);
    }

    void Login(byte[] d)
    {
        // Only the database name is read from LOGIN7, so any user name and password are accepted,
        // unlike SQL Server, which checks them.
        int offset = BitConverter.ToUInt16(d, 68), length = BitConverter.ToUInt16(d, 70);
        loginDb = length > 0 ? Encoding.Unicode.GetString(d, offset, length * 2) : "master";
        Respond(0xFD, w =>
        {
            Use(loginDb);
            w.Write((byte)0xE3); // ENVCHANGE: collation
            w.Write((ushort)8);
            w.Write((byte)7);
            w.Write((byte)5);
            w.Write(Tokens.Collation);
            w.Write((byte)0);
            const string name = "SQL Server stand-in";
            w.Write((byte)0xAD); // LOGINACK
            w.Write((ushort)(10 + name.Length * 2));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.BVarChar(name);
            w.Write(new byte[] { 12, 0, 0, 0 });
        });
    }

    void Rpc(BinaryReader r)
    {
        int length = r.ReadUInt16();
        string name = length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length * 2));
        int id = length == 0xFFFF ? r.ReadUInt16() : 0;
        r.ReadUInt16(); // option flags
        Respond(0xFE, w =>
        {
            var ps = new List<Param>();
            while (r.BaseStream.Position < r.BaseStream.Length) ps.Add(ReadParam(r));
            if (name != null) Procedure(w, name, ps);
            else if (id == 10) Execute(w, (string)ps[0].Value, ps.Skip(2).ToList(), 0xFF); // sp_executesql
            else throw new NotSupportedException($"RPC {id}");
        });
    }

    void Execute(Tokens w, string sql, List<Param> ps, byte done)
    {
        var (text, use, db) = TSql.Rewrite(sql);
        if (use != null) Use(use);
        var c = db == null ? conn : Database.Open(db);
        try
        {
            using var cmd = new NpgsqlCommand(text, c);
            foreach (var p in ps) cmd.Parameters.Add(p.ToNpgsql(true));
            using var reader = cmd.ExecuteReader();
            do if (reader.FieldCount > 0) w.Result(reader, done); while (reader.NextResult());
        }
        finally
        {
            if (c != conn) c.Dispose();
        }
    }

    // A stored procedure is the PostgreSQL function of that name. Columns of type refcursor are
    // result sets that it opened; an output parameter takes the first row's column of its name.
    void Procedure(Tokens w, string name, List<Param> ps)
    {
        var args = ps.Select((p, i) => $"\"{p.Name.TrimStart('@').ToLowerInvariant()}\" => ${i + 1}");
        using var tx = conn.BeginTransaction();
        var cmd = new NpgsqlCommand($"SELECT * FROM {name}({string.Join(", ", args)})", conn, tx);
        foreach (var p in ps) cmd.Parameters.Add(p.ToNpgsql(false));
        var first = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var cursors = new List<string>();
        using (var reader = cmd.ExecuteReader())
            if (reader.FieldCount == 1 && reader.GetDataTypeName(0) == "refcursor")
                while (reader.Read()) cursors.Add(reader.GetString(0));
            else w.Result(reader, 0xFF, first);
        foreach (var cursor in cursors)
        {
            using var fetch = new NpgsqlCommand($"FETCH ALL FROM \"{cursor.Replace("\"", "\"\"")}\"", conn, tx);
            using var reader = fetch.ExecuteReader();
            w.Result(reader, 0xFF);
        }
        tx.Commit();
        // No RETURNSTATUS token is sent after a procedure, as SQL Server does.
        for (int i = 0; i < ps.Count; i++)
            if (ps[i].Output)
                w.ReturnValue(i, ps[i], first.GetValueOrDefault(ps[i].Name.TrimStart('@')));
    }

    static Param ReadParam(BinaryReader r)
    {
        var p = new Param { Name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)), Output = (r.ReadByte() & 0x01) != 0 };
        byte type = r.ReadByte();
        if (type == 0xE7) // NVARCHAR
        {
            int max = r.ReadUInt16();
            r.ReadBytes(5); // collation
            p.Kind = 's';
            if (max == 0xFFFF) p.Value = ReadPlp(r);
            else
            {
                int n = r.ReadUInt16();
                p.Value = n == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(n));
            }
        }
        else if (type == 0x26) // INTN
        {
            p.Kind = r.ReadByte() == 8 ? 'l' : 'i';
            int n = r.ReadByte();
            p.Value = n switch { 0 => null, 1 => r.ReadByte(), 2 => r.ReadInt16(), 4 => r.ReadInt32(), _ => (object)r.ReadInt64() };
        }
        else if (type == 0x6F) // DATETIMN
        {
            r.ReadByte();
            p.Kind = 'd';
            if (r.ReadByte() == 8) p.Value = Tokens.Epoch.AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * 100000L / 3);
        }
        else throw new NotSupportedException($"parameter type 0x{type:X2}");
        return p;
    }

    static string ReadPlp(BinaryReader r)
    {
        if (r.ReadUInt64() == ulong.MaxValue) return null;
        var b = new MemoryStream();
        for (int n; (n = r.ReadInt32()) != 0;) b.Write(r.ReadBytes(n));
        return Encoding.Unicode.GetString(b.ToArray());
    }
}

// The token stream of a response.
class Tokens : BinaryWriter
{
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    public static readonly DateTime Epoch = new(1900, 1, 1);

    public Tokens() : base(new MemoryStream()) { }

    public byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();

    public void BVarChar(string s)
    {
        Write((byte)s.Length);
        Write(Encoding.Unicode.GetBytes(s));
    }

    public void Done(byte token, ushort status, long rows)
    {
        Write(token);
        Write(status);
        Write((ushort)0xC1);
        Write(rows);
    }

    public void Error(string message)
    {
        var body = new Tokens();
        body.Write(50000);
        body.Write((byte)1);
        body.Write((byte)16);
        body.Write((ushort)message.Length);
        body.Write(Encoding.Unicode.GetBytes(message));
        body.BVarChar("");
        body.BVarChar("");
        body.Write(1);
        var b = body.ToArray();
        Write((byte)0xAA);
        Write((ushort)b.Length);
        Write(b);
    }

    static char Kind(Type t) =>
        t == typeof(int) || t == typeof(short) ? 'i' : t == typeof(long) || t == typeof(uint) ? 'l' : t == typeof(bool) ? 'b'
        : t == typeof(double) || t == typeof(float) ? 'f' : t == typeof(DateTime) ? 'd' : 's';

    void TypeInfo(char kind)
    {
        switch (kind)
        {
            case 'i': Write((byte)0x26); Write((byte)4); break;
            case 'l': Write((byte)0x26); Write((byte)8); break;
            case 'b': Write((byte)0x68); Write((byte)1); break;
            case 'f': Write((byte)0x6D); Write((byte)8); break;
            case 'd': Write((byte)0x6F); Write((byte)8); break;
            default: Write((byte)0xE7); Write((ushort)0xFFFF); Write(Collation); break; // nvarchar(max)
        }
    }

    void Value(char kind, object v)
    {
        if (v == null || v is DBNull)
        {
            if (kind == 's') Write(ulong.MaxValue);
            else Write((byte)0);
            return;
        }
        switch (kind)
        {
            case 'i': Write((byte)4); Write(Convert.ToInt32(v)); break;
            case 'l': Write((byte)8); Write(Convert.ToInt64(v)); break;
            case 'b': Write((byte)1); Write((bool)v); break;
            case 'f': Write((byte)8); Write(Convert.ToDouble(v)); break;
            case 'd':
                var d = (DateTime)v;
                Write((byte)8);
                Write((int)(d.Date - Epoch).TotalDays);
                Write((uint)(d.TimeOfDay.Ticks * 3 / 100000));
                break;
            default:
                var b = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                Write((ulong)b.Length);
                if (b.Length > 0)
                {
                    Write(b.Length);
                    Write(b);
                }
                Write(0);
                break;
        }
    }

    public void Result(NpgsqlDataReader r, byte done, IDictionary<string, object> first = null)
    {
        var kinds = Enumerable.Range(0, r.FieldCount).Select(i => Kind(r.GetFieldType(i))).ToArray();
        Write((byte)0x81); // COLMETADATA
        Write((ushort)kinds.Length);
        for (int i = 0; i < kinds.Length; i++)
        {
            Write(0);
            Write((ushort)0x0001); // nullable
            TypeInfo(kinds[i]);
            BVarChar(r.GetName(i));
        }
        long rows = 0;
        for (; r.Read(); rows++)
        {
            Write((byte)0xD1); // ROW
            for (int i = 0; i < kinds.Length; i++)
            {
                var v = r.GetValue(i);
                Value(kinds[i], v);
                if (rows == 0 && first != null) first[r.GetName(i)] = v;
            }
        }
        Done(done, 0x11, rows);
    }

    public void ReturnValue(int ordinal, Param p, object v)
    {
        Write((byte)0xAC);
        Write((ushort)ordinal);
        BVarChar(p.Name);
        Write((byte)0x01);
        Write(0);
        Write((ushort)0x0001);
        TypeInfo(p.Kind);
        Value(p.Kind, v);
    }
}
