// SQL Server stand-in, for the tests and the example only: SQL Server can't be had on these machines.
// It listens for TDS, the protocol of System.Data.SqlClient, on 127.0.0.1, accepts any login in the clear
// and hands each batch and procedure call on to MariaDB, which keeps the tables, rows and procedures.
// It translates only the T-SQL that this project sends; result values go back as nvarchar text.
// Usage: TdsStandIn <port> <MariaDB connection string>; the database is the one the login names.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

// Accepts TDS clients on the loopback port and serves each on its own background thread through a
// Session. The Session turns logins, SQL batches and RPC calls into MariaDB commands over one
// connection per client, and writes its answers as TDS tokens through Out. Each request message is
// read whole and answered whole, one at a time.
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine("TDS stand-in listening on 127.0.0.1:" + args[0]);
while (true)
{
    var client = listener.AcceptTcpClient();
    client.NoDelay = true;
    new Thread(() => new Session(client, args[1]).Run()) { IsBackground = true }.Start();
}

class Session(TcpClient client, string mariaDb)
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly Regex Tok = new(@"--[^\n]*|/\*.*?\*/|N?'(?:[^']|'')*'|\[[^\]]*\]|@@?\w+|\w+|\S", RegexOptions.Singleline);
    static readonly HashSet<string> Starts = new(StringComparer.OrdinalIgnoreCase)
        { "SET", "INSERT", "UPDATE", "DELETE", "SELECT", "DECLARE", "IF", "WHILE", "EXEC", "BEGIN", "END", "CREATE", "ALTER" };
    const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    // Rewrites from T-SQL to MariaDB's sql_mode=MSSQL, which already takes [name] quoting.
    static readonly (string, string)[] Rules =
    {
        (@"\(\s*nolock\s*\)", ""), (@"\[dbo\]\.", ""), (@"OBJECT_ID\(N'\[(\w+)\]'\)", "'$1'"), (@"\bsys\.(\w+)", "sys_$1"),
        (@"\bTable_Catalog\b", "Table_Schema"), (@"'\s*\+", "' ||"), (@"\+\s*'", "|| '"), (@"^EXEC\s*\(", "EXECUTE IMMEDIATE ("),
        (@"WITH\s+CHECK\s+ADD", "ADD"), (@"ADD\s+CONSTRAINT\s+\[\w+\]\s+DEFAULT\s+(.+?)\s+FOR\s+(\[\w+\])", "ALTER COLUMN $2 SET DEFAULT $1"),
    };
    static readonly (string, string)[] TableRules =
    {
        (@"IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "AUTO_INCREMENT"), (@"\s+ON\s+\[PRIMARY\]", ""), (@"\bCLUSTERED\b", ""),
        (@"WITH\s*\([^)]*\)", ""), (@"(\[\w+\]\s+)\[(\w+)\]", "$1$2"), (@"([^,(\s])(\s+CONSTRAINT\b)", "$1,$2"),
    };
    // sys.objects (tables U, procedures P, foreign keys F, and defaults D, which MariaDB does not name, as DF_Table_Column) and the views over it, with the name as object_id.
    const string Catalog = @"
        CREATE VIEW IF NOT EXISTS sys_objects AS
        SELECT TABLE_NAME object_id, TABLE_NAME name, 'U' type, NULL parent_object_id FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE'
        UNION ALL SELECT ROUTINE_NAME, ROUTINE_NAME, 'P', NULL FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = DATABASE()
        UNION ALL SELECT CONSTRAINT_NAME, CONSTRAINT_NAME, 'F', TABLE_NAME FROM information_schema.TABLE_CONSTRAINTS WHERE CONSTRAINT_SCHEMA = DATABASE() AND CONSTRAINT_TYPE = 'FOREIGN KEY'
        UNION ALL SELECT CONCAT('DF_', TABLE_NAME, '_', COLUMN_NAME), CONCAT('DF_', TABLE_NAME, '_', COLUMN_NAME), 'D', TABLE_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND COLUMN_DEFAULT <> 'NULL';
        CREATE VIEW IF NOT EXISTS sys_tables AS SELECT object_id, name FROM sys_objects WHERE type = 'U';
        CREATE VIEW IF NOT EXISTS sys_foreign_keys AS SELECT object_id, name, parent_object_id FROM sys_objects WHERE type = 'F'";

    readonly NetworkStream net = client.GetStream();
    MySqlConnection? db;

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, data) = Receive();
                var o = new Out();
                try
                {
                    switch (type)
                    {
                        case 0x12: o.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2, 0, 0 }); break;
                        case 0x10: Login(data, o); break;
                        case 0x01: Batch(Encoding.Unicode.GetString(data[BitConverter.ToInt32(data)..]), o, null); o.Done(0xFD, 0, 0); break;
                        case 0x03: Rpc(data, o); break;
                        case 0x06: o.Done(0xFD, 0x20, 0); break;
                        default: throw new NotSupportedException("TDS message type " + type);
                    }
                }
                catch (Exception e) // MariaDB's errors and what the stand-in does not take go back as TDS errors
                {
                    // Every error goes back as number 50000, state 1 and class 16 with the
                    // exception's message, where SQL Server sends each error's own number, state
                    // and severity.
                    o.Token(0xAA, b => { b.Write(50000); b.Write((byte)1); b.Write((byte)16); b.UsVar(e.Message); b.BVar("standin"); b.BVar(""); b.Write(1); });
                    o.Done(0xFD, 2, 0);
                }
                Send(o.ToArray());
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        finally { db?.Dispose(); client.Dispose(); }
    }

    (byte, byte[]) Receive()
    {
        var ms = new MemoryStream();
        byte[] h = new byte[8];
        do
        {
            net.ReadExactly(h);
            var body = new byte[(h[2] << 8 | h[3]) - 8];
            net.ReadExactly(body);
            ms.Write(body);
        } while ((h[1] & 1) == 0);
        return (h[0], ms.ToArray());
    }

    void Send(byte[] d)
    {
        for (int i = 0; ; i += 4088)
        {
            int n = Math.Min(4088, d.Length - i);
            bool last = i + n >= d.Length;
            net.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 });
            net.Write(d, i, n);
            if (last) return;
        }
    }

    void Login(byte[] d, Out o)
    {
        string name = Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, 68), BitConverter.ToUInt16(d, 70) * 2);
        db = new MySqlConnection(new MySqlConnectionStringBuilder(mariaDb) { Database = name, AllowUserVariables = true, TreatTinyAsBoolean = false }.ConnectionString);
        db.Open();
        Exec("SET sql_mode = 'MSSQL'");
        Exec(Catalog);
        o.Token(0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); b.BVar("TDS stand-in"); b.Write(new byte[] { 11, 0, 0, 0 }); });
        o.Token(0xE3, b => { b.Write((byte)1); b.BVar(name); b.BVar(name); });
        o.Token(0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
        o.Token(0xE3, b => { b.Write((byte)4); b.BVar("4096"); b.BVar("4096"); });
        o.Done(0xFD, 0, 0);
    }

    // A batch runs statement by statement here: IF and BEGIN ... END are decided by the stand-in.
    void Batch(string sql, Out o, List<MySqlParameter>? ps)
    {
        var t = Tokens(sql);
        for (int i = 0; i < t.Count;) Statement(sql, t, ref i, o, ps, true);
    }

    void Statement(string sql, List<Match> t, ref int i, Out o, List<MySqlParameter>? ps, bool run)
    {
        string kw = t[i].Value.ToUpperInvariant();
        if (kw == "BEGIN")
        {
            for (i++; !Is(t[i], "END");) Statement(sql, t, ref i, o, ps, run);
            i++;
            return;
        }
        if (kw == "CREATE" && Is(t[i + 1], "PROCEDURE"))
        {
            if (run) CreateProcedure(sql[t[i].Index..]);
            i = t.Count;
            return;
        }
        string text = Text(sql, t, ref i);
        if (kw == "IF")
        {
            // An IF condition is run on MariaDB as a SELECT and counts as true only when it gives
            // 1. The statement under a false IF is still walked but is neither translated nor run.
            bool yes = run && Convert.ToInt32(Scalar("SELECT " + Translate(text[2..], false), ps)) == 1;
            Statement(sql, t, ref i, o, ps, yes);
            return;
        }
        if (!run) return;
        // MariaDB's SET DEFAULT would replace a default; SQL Server refuses a second constraint of that name.
        var df = Regex.Match(text, @"ADD\s+CONSTRAINT\s+\[(\w+)\]\s+DEFAULT", Opt);
        if (df.Success && Convert.ToInt32(Scalar("SELECT COUNT(*) FROM sys_objects WHERE name = @n", new() { new("@n", df.Groups[1].Value) })) > 0)
            throw new InvalidOperationException($"There is already an object named '{df.Groups[1].Value}' in the database.");
        var exec = Regex.Match(text, @"^EXEC\s+dbo\.sp_executesql\s+@statement\s*=\s*N'((?:[^']|'')*)'$", Opt);
        if (exec.Success) Batch(exec.Groups[1].Value.Replace("''", "'"), o, ps);
        else if (Translate(text, false) is var my && my != "") Query(my, o, ps, 0xFD);
    }

    // The text of one statement: up to the next word that starts a statement outside parentheses.
    static string Text(string sql, List<Match> t, ref int i)
    {
        int start = i, depth = 0;
        for (i++; i < t.Count; i++)
        {
            string v = t[i].Value;
            depth += v == "(" ? 1 : v == ")" ? -1 : 0;
            if (depth == 0 && Starts.Contains(v) && !(Is(t[i], "SET") && Is(t[start], "UPDATE"))) break;
        }
        return sql[t[start].Index..(t[i - 1].Index + t[i - 1].Length)];
    }

    // Comments are passed over.
    static List<Match> Tokens(string sql) => Tok.Matches(sql).Where(m => !m.Value.StartsWith("--") && !m.Value.StartsWith("/*")).ToList();

    static bool Is(Match m, string word) => string.Equals(m.Value, word, StringComparison.OrdinalIgnoreCase);

    static string Translate(string s, bool body)
    {
        s = s.Trim();
        if (Regex.IsMatch(s, @"^SET\s+(ANSI_NULLS|QUOTED_IDENTIFIER|ANSI_PADDING|DATEFORMAT)\s+\w+$", Opt)) return "";
        foreach (var (p, r) in Rules) s = Regex.Replace(s, p, r, Opt);
        if (Regex.IsMatch(s, @"^CREATE\s+TABLE", Opt)) foreach (var (p, r) in TableRules) s = Regex.Replace(s, p, r, Opt);
        // In a procedure, @name is a parameter or variable; quoted, it keeps its name and shadows no column.
        return body ? Regex.Replace(s, @"(?<![@\w])@(\w+)", "`@$1`") : s;
    }

    // A procedure's body becomes a MariaDB compound statement; its T-SQL parameter list, kept as the
    // procedure's comment, gives the order and the defaults of a call.
    void CreateProcedure(string text)
    {
        var m = Regex.Match(text, @"^CREATE\s+PROCEDURE\s+(?:\[dbo\]\.)?\[(\w+)\](.*?)\bAS\b(.*)$", Opt);
        if (!m.Success) throw new NotSupportedException("Incorrect syntax near 'CREATE PROCEDURE'.");
        string body = m.Groups[3].Value, compound = "";
        var t = Tokens(body);
        for (int i = 0; i < t.Count;) compound += Compound(body, t, ref i);
        string list = string.Join(", ", Params(m.Groups[2].Value).Select(p => $"IN `{p.Name}` {p.Type}"));
        Exec($"CREATE PROCEDURE [{m.Groups[1].Value}]({list}) COMMENT @c\nBEGIN\n{compound}END", new MySqlParameter("@c", m.Groups[2].Value.Trim()));
    }

    static string Compound(string sql, List<Match> t, ref int i)
    {
        string kw = t[i].Value.ToUpperInvariant(), inner = "";
        if (kw == "BEGIN")
        {
            for (i++; !Is(t[i], "END");) inner += Compound(sql, t, ref i);
            i++;
            return inner;
        }
        string text = Text(sql, t, ref i);
        if (kw is "IF" or "WHILE")
        {
            string cond = Translate(text[kw.Length..], true);
            inner = Compound(sql, t, ref i);
            return kw == "IF" ? $"IF {cond} THEN\n{inner}END IF;\n" : $"WHILE {cond} DO\n{inner}END WHILE;\n";
        }
        string my = Translate(text, true);
        return my == "" ? "" : my + ";\n";
    }

    static IEnumerable<(string Name, string Type, string? Default)> Params(string list) =>
        Regex.Matches(list, @"(@\w+)\s+(\w+(?:\s*\([^)]*\))?)(?:\s*=\s*(N?'(?:[^']|'')*'|[^\s,]+))?")
            .Select(m => (m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Success ? m.Groups[3].Value : null));

    void Rpc(byte[] d, Out o)
    {
        var r = new BinaryReader(new MemoryStream(d));
        r.ReadBytes(r.ReadInt32() - 4);
        ushort len = r.ReadUInt16();
        string proc = len != 0xFFFF ? Encoding.Unicode.GetString(r.ReadBytes(len * 2))
            : r.ReadUInt16() == 10 ? "sp_executesql" : throw new NotSupportedException("RPC procedure id");
        r.ReadUInt16();
        var args = new List<(string Name, object? Value, bool Default)>();
        while (r.BaseStream.Position < d.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            byte status = r.ReadByte();
            args.Add((name, Value(r), (status & 2) != 0));
        }
        var ps = new List<MySqlParameter>();
        if (proc == "sp_executesql")
        {
            ps.AddRange(args.Skip(2).Select(a => new MySqlParameter(a.Name, a.Value ?? DBNull.Value)));
            Batch((string)args[0].Value!, o, ps);
            o.Done(0xFD, 0, 0);
            return;
        }
        proc = Regex.Replace(proc, @"^(\[?dbo\]?\.)?\[?|\]$", "");
        var comment = Scalar("SELECT ROUTINE_COMMENT FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = DATABASE() AND ROUTINE_NAME = @n",
            new List<MySqlParameter> { new("@n", proc) }) as string ?? throw new InvalidOperationException($"Could not find stored procedure '{proc}'.");
        // Arguments are matched by name against the declared list, and an argument that names no
        // declared parameter is dropped, where SQL Server refuses it. An argument flagged as
        // default takes the declared default.
        foreach (var p in Params(comment))
        {
            var a = args.FirstOrDefault(x => string.Equals(x.Name, p.Name, StringComparison.OrdinalIgnoreCase));
            object? v = a.Name != null && !a.Default ? a.Value
                : p.Default != null ? Regex.Replace(p.Default, @"^N?'(.*)'$", "$1", RegexOptions.Singleline).Replace("''", "'")
                : throw new InvalidOperationException($"Procedure or function '{proc}' expects parameter '{p.Name}', which was not supplied.");
            ps.Add(new MySqlParameter("@p" + ps.Count, v ?? DBNull.Value));
        }
        Query($"CALL [{proc}]({string.Join(", ", ps.Select(p => p.ParameterName))})", o, ps, 0xFF);
        // No RETURNSTATUS token comes before DONEPROC here, unlike SQL Server, so a call gives
        // back no return value.
        o.Done(0xFE, 0, 0);
    }

    // A parameter's TYPE_INFO and value, for the types AddWithValue sends.
    static object? Value(BinaryReader r)
    {
        byte type = r.ReadByte();
        if (type is 0xE7 or 0xA7)
        {
            ushort max = r.ReadUInt16();
            r.ReadBytes(5);
            var enc = type == 0xE7 ? Encoding.Unicode : Encoding.Latin1;
            if (max != 0xFFFF)
            {
                ushort n = r.ReadUInt16();
                return n == 0xFFFF ? null : enc.GetString(r.ReadBytes(n));
            }
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            for (uint n; (n = r.ReadUInt32()) > 0;) ms.Write(r.ReadBytes((int)n));
            return enc.GetString(ms.ToArray());
        }
        if (type is 0x6A or 0x6C)
        {
            r.ReadBytes(2);
            byte scale = r.ReadByte(), size = r.ReadByte();
            if (size == 0) return null;
            bool negative = r.ReadByte() == 0;
            var mag = new byte[16];
            r.ReadBytes(size - 1).CopyTo(mag, 0);
            return new decimal(BitConverter.ToInt32(mag, 0), BitConverter.ToInt32(mag, 4), BitConverter.ToInt32(mag, 8), negative, scale);
        }
        // Only these parameter types are read and any other gives an error, where SQL Server
        // accepts every TDS type.
        if (type is not (0x26 or 0x68 or 0x6F or 0x6D)) throw new NotSupportedException($"parameter type 0x{type:X2}");
        r.ReadByte();
        var b = r.ReadBytes(r.ReadByte());
        return b.Length == 0 ? null : type switch
        {
            0x68 => b[0] != 0,
            0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(BitConverter.ToUInt32(b, 4) * 10 / 3.0),
            0x6D => b.Length == 8 ? BitConverter.ToDouble(b) : BitConverter.ToSingle(b),
            _ => b.Length switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
        };
    }

    MySqlCommand Command(string sql, List<MySqlParameter>? ps)
    {
        var cmd = new MySqlCommand(sql, db);
        foreach (var p in ps ?? new()) cmd.Parameters.Add(p.Clone());
        return cmd;
    }

    void Exec(string sql, params MySqlParameter[] ps) { using var cmd = Command(sql, ps.ToList()); cmd.ExecuteNonQuery(); }

    object? Scalar(string sql, List<MySqlParameter>? ps) { using var cmd = Command(sql, ps); return cmd.ExecuteScalar(); }

    // Every result set goes back as COLMETADATA of nvarchar columns, its rows, and a DONE with the count.
    void Query(string sql, Out o, List<MySqlParameter>? ps, byte done)
    {
        using var cmd = Command(sql, ps);
        using var rd = cmd.ExecuteReader();
        do
        {
            if (rd.FieldCount == 0) continue;
            o.Write((byte)0x81);
            o.Write((ushort)rd.FieldCount);
            for (int c = 0; c < rd.FieldCount; c++)
            {
                o.Write(0); o.Write((ushort)1); o.Write((byte)0xE7); o.Write((ushort)8000); o.Write(Collation); o.BVar(rd.GetName(c));
            }
            long rows = 0;
            for (; rd.Read(); rows++)
            {
                o.Write((byte)0xD1);
                for (int c = 0; c < rd.FieldCount; c++)
                {
                    object v = rd.GetValue(c);
                    if (v is DBNull) { o.Write((ushort)0xFFFF); continue; }
                    var b = Encoding.Unicode.GetBytes(v is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss.fff") : Convert.ToString(v, CultureInfo.InvariantCulture)!);
                    o.Write((ushort)b.Length); o.Write(b);
                }
            }
            o.Done(done, 0x11, rows);
        } while (rd.NextResult());
    }
}

class Out() : BinaryWriter(new MemoryStream())
{
    public byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();
    public void BVar(string s) { Write((byte)s.Length); Write(Encoding.Unicode.GetBytes(s)); }
    public void UsVar(string s) { Write((ushort)s.Length); Write(Encoding.Unicode.GetBytes(s)); }
    public void Done(byte token, ushort status, long rows) { Write(token); Write(status); Write((ushort)0); Write(rows); }
    public void Token(byte token, Action<Out> body)
    {
        var b = new Out();
        body(b);
        Write(token); Write((ushort)b.BaseStream.Length); Write(b.ToArray());
    }
}
