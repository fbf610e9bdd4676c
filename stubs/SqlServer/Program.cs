// Plain stand-in for SQL Server, so that PelteLin.NET's database code (System.Data.SqlClient) can
// run here: a TDS listener on a loopback port that answers PRELOGIN (no encryption), LOGIN7, SQL
// batches, sp_executesql calls and transactions, and runs the SQL on SQLite (Mono.Data.Sqlite), one
// database file per database name. It translates only the T-SQL that PelteLin.NET sends (@@IDENTITY,
// convert(datetime, ...), INFORMATION_SCHEMA.TABLES / COLUMNS / REFERENTIAL_CONSTRAINTS,
// dbo.sysindexes / dbo.sysobjects) and SqlClient's own SET FMTONLY / NO_BROWSETABLE; it is no server.
// Usage: SqlServer.exe <port> [folder of the database files]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    /// <summary>
    /// Accepts each TCP connection on its own background thread and gives it a Session. The Session
    /// reads one TDS message, builds the whole reply in memory and sends it before it reads the
    /// next message. Unlike SQL Server, the login checks no user or password, and a database name
    /// that has no file gets a new, empty SQLite file rather than a failed login. Batches and
    /// sp_executesql calls are rewritten by regular expressions, split at semicolons and run one
    /// statement at a time on SQLite. Column types are inferred from the values returned, not from
    /// declared types.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string folder = Path.GetFullPath(args.Length > 1 ? args[1] : ".");
            Directory.CreateDirectory(folder);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SqlServer stand-in listening on 127.0.0.1:" + args[0] + ", databases in " + folder);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, folder).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>
    /// One client connection: TDS messages in, token streams out.
    /// </summary>
    public class Session
    {
        private const byte DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10, DONE_ATTN = 0x20;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Regex KeyInfo = new Regex(@"SET\s+NO_BROWSETABLE\s+ON", RegexOptions.IgnoreCase);
        private static readonly Regex SchemaOnly = new Regex(@"SET\s+FMTONLY\s+ON", RegexOptions.IgnoreCase);
        private static readonly Regex[] Translations = {
            new Regex(@"\bSET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?", RegexOptions.IgnoreCase),
            new Regex(@"\s*;?\s*SELECT\s+@@IDENTITY\b", RegexOptions.IgnoreCase),
            new Regex(@"convert\s*\(\s*datetime\s*,\s*('[^']*')\s*,\s*\d+\s*\)", RegexOptions.IgnoreCase),
            new Regex(@"INFORMATION_SCHEMA\.TABLES\b", RegexOptions.IgnoreCase),
            new Regex(@"INFORMATION_SCHEMA\.COLUMNS\b", RegexOptions.IgnoreCase),
            new Regex(@"INFORMATION_SCHEMA\.REFERENTIAL_CONSTRAINTS\b", RegexOptions.IgnoreCase),
            new Regex(@"dbo\.sysindexes\b", RegexOptions.IgnoreCase),
            new Regex(@"dbo\.sysobjects\b", RegexOptions.IgnoreCase) };
        private static readonly string[] Replacements = {
            "",
            ";SELECT nullif(last_insert_rowid(), 0)",
            "$1",
            "(SELECT @catalog AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE FROM sqlite_master WHERE type IN ('table', 'view'))",
            "(SELECT @catalog AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, c.name AS COLUMN_NAME, c.type AS DATA_TYPE FROM sqlite_master m JOIN pragma_table_info(m.name) c WHERE m.type = 'table')",
            "(SELECT @catalog AS CONSTRAINT_CATALOG, 'dbo' AS CONSTRAINT_SCHEMA, name AS CONSTRAINT_NAME FROM temp.fk_names)",
            "(SELECT name, tbl_name AS id FROM sqlite_master WHERE type = 'index')",
            "(SELECT name, name AS id FROM sqlite_master WHERE type IN ('table', 'view'))" };

        private readonly TcpClient client;
        private readonly NetworkStream net;
        private readonly string folder;
        private SqliteConnection db;
        private string database = "master";
        private long transaction = 0;
        private byte[] msg;
        private int pos;

        public Session(TcpClient client, string folder)
        {
            this.client = client;
            this.net = client.GetStream();
            this.folder = folder;
        }

        public void Run()
        {
            try
            {
                byte type;
                while ((msg = Read(out type)) != null)
                {
                    pos = 0;
                    var o = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    switch (type)
                    {
                        case 0x12: PreLogin(o); break;
                        case 0x10: Login(o); break;
                        case 0x01: SkipHeaders(); Execute(o, Encoding.Unicode.GetString(msg, pos, msg.Length - pos), new Dictionary<string, object>(), false); break;
                        case 0x03: Rpc(o); break;
                        case 0x0E: Transaction(o); break;
                        case 0x06: Done(o, 0xFD, DONE_ATTN, 0, 0); break;
                        default: Error(o, "unsupported request " + type); Done(o, 0xFD, DONE_ERROR, 0, 0); break;
                    }
                    Send(((MemoryStream)o.BaseStream).ToArray());
                }
            }
            catch (IOException)
            {
                // the client closed the connection
            }
            finally
            {
                if (db != null)
                {
                    db.Close();
                }
                client.Close();
            }
        }

        private byte[] ReadExact(int count)
        {
            byte[] b = new byte[count];
            for (int n = 0, r; n < count; n += r)
            {
                if ((r = net.Read(b, n, count - n)) == 0)
                {
                    return null;
                }
            }
            return b;
        }

        /// <summary>
        /// The packets of one message up to the end-of-message flag.
        /// </summary>
        private byte[] Read(out byte type)
        {
            var all = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExact(8);
                byte[] body = header == null ? null : ReadExact(((header[2] << 8) | header[3]) - 8);
                if (body == null)
                {
                    return null;
                }
                type = header[0];
                all.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return all.ToArray();
                }
            }
        }

        private void Send(byte[] data)
        {
            // Packets are always cut at 4096 bytes, and the packet size the client asks for at
            // login is ignored, whereas SQL Server uses the negotiated size.
            const int max = 4096 - 8;
            byte packet = 1;
            for (int off = 0; off < data.Length || off == 0; off += max)
            {
                int n = Math.Min(max, data.Length - off);
                bool last = off + max >= data.Length;
                net.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packet++, 0 }, 0, 8);
                net.Write(data, off, n);
                if (last)
                {
                    break;
                }
            }
        }

        private void PreLogin(BinaryWriter o)
        {
            // VERSION 15.0.2000, ENCRYPTION not supported, INSTOPT, THREADID, MARS off
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                o.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            o.Write((byte)0xFF);
            foreach (byte[] option in options)
            {
                o.Write(option);
            }
        }

        private void Login(BinaryWriter o)
        {
            // Only the database name is read from LOGIN7; the user name, password and all other
            // fields are ignored, whereas SQL Server authenticates them.
            int length = BitConverter.ToUInt16(msg, 70);
            if (length > 0)
            {
                database = Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, 68), length * 2);
            }
            db = new SqliteConnection("Data Source=" + Path.Combine(folder, database + ".sqlite") + ";Version=3;Default Timeout=10");
            db.Open();
            EnvChange(o, 1, Text(database), Text("master"));
            EnvChange(o, 7, Collation, new byte[0]);
            EnvChange(o, 4, Text("4096"), Text("4096"));
            var ack = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            ack.Write(new byte[] { 1, 0x74, 0, 0, 0x04 });
            BVarchar(ack, "SqlServer stand-in");
            ack.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            Token(o, 0xAD, ack);
            Done(o, 0xFD, 0, 0, 0);
        }

        private static byte[] Text(string s)
        {
            return Encoding.Unicode.GetBytes(s);
        }

        private void EnvChange(BinaryWriter o, byte type, byte[] newValue, byte[] oldValue)
        {
            bool text = type != 7 && type < 8;
            var e = new BinaryWriter(new MemoryStream());
            e.Write(type);
            e.Write((byte)(text ? newValue.Length / 2 : newValue.Length));
            e.Write(newValue);
            e.Write((byte)(text ? oldValue.Length / 2 : oldValue.Length));
            e.Write(oldValue);
            Token(o, 0xE3, e);
        }

        /// <summary>
        /// A token with a USHORT length in front of its data.
        /// </summary>
        private static void Token(BinaryWriter o, byte token, BinaryWriter data)
        {
            byte[] bytes = ((MemoryStream)data.BaseStream).ToArray();
            o.Write(token);
            o.Write((ushort)bytes.Length);
            o.Write(bytes);
        }

        private static void BVarchar(BinaryWriter o, string s)
        {
            o.Write((byte)s.Length);
            o.Write(Text(s));
        }

        private static void Done(BinaryWriter o, byte token, int status, ushort command, long count)
        {
            o.Write(token);
            o.Write((ushort)status);
            o.Write(command);
            o.Write(count);
        }

        private void Error(BinaryWriter o, string text)
        {
            Console.WriteLine("error: " + text);
            var e = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            e.Write(50000);
            e.Write((byte)1);
            e.Write((byte)16);
            e.Write((ushort)text.Length);
            e.Write(Text(text));
            BVarchar(e, "SqlServer");
            BVarchar(e, "");
            e.Write(1);
            Token(o, 0xAA, e);
        }

        private void SkipHeaders()
        {
            pos = BitConverter.ToInt32(msg, 0);
        }

        private ushort U16()
        {
            pos += 2;
            return BitConverter.ToUInt16(msg, pos - 2);
        }

        private byte[] Bytes(int count)
        {
            byte[] b = new byte[count];
            Array.Copy(msg, pos, b, 0, count);
            pos += count;
            return b;
        }

        /// <summary>
        /// A call of sp_executesql: the statement, the parameter declarations, then the parameters.
        /// </summary>
        private void Rpc(BinaryWriter o)
        {
            SkipHeaders();
            ushort nameLength = U16();
            // Any procedure other than sp_executesql, whether called by name or by id, is refused
            // here, whereas SQL Server runs it.
            string proc = nameLength == 0xFFFF ? (U16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(Bytes(nameLength * 2));
            U16();
            var parameters = new List<KeyValuePair<string, object>>();
            while (pos < msg.Length)
            {
                string name = Encoding.Unicode.GetString(Bytes(msg[pos++] * 2));
                pos++;
                parameters.Add(new KeyValuePair<string, object>(name, Value()));
            }
            if (proc != "sp_executesql" || parameters.Count == 0)
            {
                Error(o, "only sp_executesql is supported, not " + proc);
                Done(o, 0xFE, DONE_ERROR, 0, 0);
                return;
            }
            Execute(o, (string)parameters[0].Value, parameters.Skip(2).ToDictionary(p => p.Key, p => p.Value), true);
        }

        /// <summary>
        /// A parameter value with its TYPE_INFO, as SqlClient sends it.
        /// </summary>
        private object Value()
        {
            byte type = msg[pos++];
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F:
                    pos++;
                    int length = msg[pos++];
                    byte[] b = Bytes(length);
                    if (length == 0) return null;
                    if (type == 0x68) return b[0] != 0;
                    if (type == 0x6D) return length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                    if (type == 0x6F) return length == 4
                        ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2))
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
                    return length == 1 ? b[0] : length == 2 ? BitConverter.ToInt16(b, 0) : length == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
                case 0x6A: case 0x6C:
                    pos += 2;
                    int scale = msg[pos++];
                    b = Bytes(msg[pos++]);
                    if (b.Length == 0) return null;
                    decimal d = 0;
                    for (int i = b.Length - 1; i >= 1; i--) d = d * 256 + b[i];
                    for (int i = 0; i < scale; i++) d /= 10;
                    return b[0] == 1 ? d : -d;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    bool plp = U16() == 0xFFFF;
                    bool text = type != 0xA5 && type != 0xAD;
                    if (text) pos += 5;
                    byte[] data;
                    if (plp)
                    {
                        ulong total = BitConverter.ToUInt64(msg, pos);
                        pos += 8;
                        if (total == ulong.MaxValue) return null;
                        var chunks = new MemoryStream();
                        for (int chunk; (chunk = BitConverter.ToInt32(msg, pos)) > 0; pos += 4 + chunk) chunks.Write(msg, pos + 4, chunk);
                        pos += 4;
                        data = chunks.ToArray();
                    }
                    else
                    {
                        ushort size = U16();
                        if (size == 0xFFFF) return null;
                        data = Bytes(size);
                    }
                    if (!text) return data;
                    return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.GetEncoding(1252).GetString(data);
                default:
                    // Other parameter types, such as uniqueidentifier or datetime2, are not read
                    // here, though SQL Server accepts them.
                    throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
            }
        }

        private void Transaction(BinaryWriter o)
        {
            SkipHeaders();
            // The descriptor is a per-session counter mapped onto SQLite's own BEGIN, COMMIT and
            // ROLLBACK; the isolation level and name in the request are ignored, and save points
            // are refused.
            byte[] descriptor = BitConverter.GetBytes(transaction);
            switch (U16())
            {
                case 5:
                    Command("BEGIN").ExecuteNonQuery();
                    EnvChange(o, 8, BitConverter.GetBytes(++transaction), new byte[0]);
                    break;
                case 7:
                    Command("COMMIT").ExecuteNonQuery();
                    EnvChange(o, 9, new byte[0], descriptor);
                    break;
                case 8:
                    Command("ROLLBACK").ExecuteNonQuery();
                    EnvChange(o, 10, new byte[0], descriptor);
                    break;
                default:
                    Error(o, "unsupported transaction request");
                    break;
            }
            Done(o, 0xFD, 0, 0, 0);
        }

        private SqliteCommand Command(string sql)
        {
            var cmd = new SqliteCommand(sql, db);
            if (sql.Contains("@catalog"))
            {
                cmd.Parameters.AddWithValue("@catalog", database);
            }
            return cmd;
        }

        /// <summary>
        /// The statements of a batch, each answered with its result set or row count.
        /// </summary>
        private void Execute(BinaryWriter o, string batch, Dictionary<string, object> parameters, bool rpc)
        {
            Console.WriteLine((rpc ? "rpc: " : "batch: ") + batch.Trim());
            bool keyInfo = KeyInfo.IsMatch(batch), schemaOnly = SchemaOnly.IsMatch(batch);
            string sql = batch;
            for (int i = 0; i < Translations.Length; i++)
            {
                sql = Translations[i].Replace(sql, Replacements[i]);
            }
            List<string> statements = Split(sql);
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            for (int i = 0; i < statements.Count; i++)
            {
                int more = rpc || i < statements.Count - 1 ? DONE_MORE : 0;
                try
                {
                    if (statements[i].Contains("temp.fk_names"))
                    {
                        ForeignKeyNames();
                    }
                    using (SqliteCommand cmd = Command(statements[i]))
                    {
                        // A parameter is bound whenever its name appears anywhere in the statement
                        // text, ignoring case, and its declared type from sp_executesql's second
                        // argument is never used.
                        foreach (var p in parameters.Where(p => statements[i].IndexOf(p.Key, StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
                        }
                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.FieldCount > 0)
                            {
                                int rows = ResultSet(o, reader, keyInfo ? statements[i] : null, schemaOnly);
                                Done(o, done, more | DONE_COUNT, 0xC1, rows);
                            }
                            else if (Regex.IsMatch(statements[i], @"^\s*(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase))
                            {
                                Done(o, done, more | DONE_COUNT, 0xC3, reader.RecordsAffected);
                            }
                            else
                            {
                                Done(o, done, more, 0, 0);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Error(o, e.Message);
                    Done(o, done, (rpc ? DONE_MORE : 0) | DONE_ERROR, 0, 0);
                    // The first failing statement ends the whole batch, whereas SQL Server carries
                    // on after many statement-level errors.
                    break;
                }
            }
            if (statements.Count == 0 && !rpc)
            {
                Done(o, 0xFD, 0, 0, 0);
            }
            if (rpc)
            {
                o.Write((byte)0x79);
                o.Write(0);
                Done(o, 0xFE, 0, 0, 0);
            }
        }

        /// <summary>
        /// Splits at the semicolons outside of quotes and brackets.
        /// </summary>
        private static List<string> Split(string sql)
        {
            var statements = new List<string>();
            char quote = '\0';
            int start = 0;
            for (int i = 0; i <= sql.Length; i++)
            {
                char c = i < sql.Length ? sql[i] : ';';
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == '[') quote = ']';
                else if (c == ';')
                {
                    string statement = sql.Substring(start, Math.Min(i, sql.Length) - start).Trim();
                    if (statement.Length > 0) statements.Add(statement);
                    start = i + 1;
                }
            }
            return statements;
        }

        /// <summary>
        /// The names of the foreign key constraints, from the tables' CREATE statements.
        /// </summary>
        private void ForeignKeyNames()
        {
            Command("CREATE TEMP TABLE IF NOT EXISTS fk_names (name TEXT)").ExecuteNonQuery();
            Command("DELETE FROM temp.fk_names").ExecuteNonQuery();
            var names = new List<string>();
            using (var reader = Command("SELECT sql FROM sqlite_master WHERE type = 'table' AND sql IS NOT NULL").ExecuteReader())
            {
                while (reader.Read())
                {
                    // Only foreign keys declared as CONSTRAINT name FOREIGN KEY are found, whereas
                    // in SQL Server every foreign key has a name.
                    foreach (Match m in Regex.Matches(reader.GetString(0), @"CONSTRAINT\s+\[?(\w+)\]?\s+FOREIGN\s+KEY", RegexOptions.IgnoreCase))
                    {
                        names.Add(m.Groups[1].Value);
                    }
                }
            }
            foreach (string name in names)
            {
                var insert = Command("INSERT INTO temp.fk_names (name) VALUES (@name)");
                insert.Parameters.AddWithValue("@name", name);
                insert.ExecuteNonQuery();
            }
        }

        private enum Kind { TinyInt, SmallInt, Int, BigInt, Bit, Float, Decimal, DateTime, NVarChar, VarBinary }

        private static Kind KindOf(Type t)
        {
            if (t == typeof(byte)) return Kind.TinyInt;
            if (t == typeof(short)) return Kind.SmallInt;
            if (t == typeof(int)) return Kind.Int;
            if (t == typeof(long)) return Kind.BigInt;
            if (t == typeof(bool)) return Kind.Bit;
            if (t == typeof(double) || t == typeof(float)) return Kind.Float;
            if (t == typeof(decimal)) return Kind.Decimal;
            if (t == typeof(DateTime)) return Kind.DateTime;
            if (t == typeof(byte[])) return Kind.VarBinary;
            return Kind.NVarChar;
        }

        /// <summary>
        /// COLMETADATA (with TABNAME and COLINFO for key information), then the rows.
        /// </summary>
        private int ResultSet(BinaryWriter o, SqliteDataReader reader, string keyInfoStatement, bool schemaOnly)
        {
            int n = reader.FieldCount;
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[n];
                for (int i = 0; i < n; i++)
                {
                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
                rows.Add(row);
            }
            var kinds = new Kind[n];
            var scales = new byte[n];
            for (int i = 0; i < n; i++)
            {
                object first = rows.Select(r => r[i]).FirstOrDefault(v => v != null);
                // The type comes from the first non-null value; SQLite's reported type is used
                // only when every value is null. An integer column not declared bigint is narrowed
                // to int when every value fits in 32 bits, so 42 gives int but 3000000000 stays
                // bigint.
                kinds[i] = KindOf(first != null ? first.GetType() : reader.GetFieldType(i));
                if (kinds[i] == Kind.BigInt && !string.Equals(reader.GetDataTypeName(i), "bigint", StringComparison.OrdinalIgnoreCase)
                    && rows.All(r => r[i] == null || Convert.ToInt64(r[i]) == (int)Convert.ToInt64(r[i])))
                {
                    kinds[i] = Kind.Int;
                }
                scales[i] = (byte)rows.Select(r => r[i]).OfType<decimal>().Select(d => (decimal.GetBits(d)[3] >> 16) & 0xFF).DefaultIfEmpty(0).Max();
            }
            string table = null;
            var columns = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // Only the first table after FROM is described, so a join gets key information for
            // that one table only.
            Match from = keyInfoStatement == null ? Match.Empty : Regex.Match(keyInfoStatement, @"\bFROM\s+\[?(\w+)\]?", RegexOptions.IgnoreCase);
            if (from.Success)
            {
                table = from.Groups[1].Value;
                using (var info = Command("SELECT name, pk, type FROM pragma_table_info(@table)"))
                {
                    info.Parameters.AddWithValue("@table", table);
                    using (var r = info.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            columns[r.GetString(0)] = Convert.ToInt32(r.GetValue(1)) > 0;
                        }
                    }
                }
            }

            o.Write((byte)0x81);
            o.Write((ushort)n);
            for (int i = 0; i < n; i++)
            {
                bool key = columns.ContainsKey(reader.GetName(i)) && columns[reader.GetName(i)];
                o.Write(0);
                // Every column is marked nullable, and an integer primary key is marked identity,
                // whereas SQL Server reports the declared nullability and identity.
                o.Write((ushort)(0x01 | 0x08 | (key && (kinds[i] == Kind.Int || kinds[i] == Kind.BigInt) ? 0x10 : 0)));
                switch (kinds[i])
                {
                    case Kind.TinyInt: o.Write(new byte[] { 0x26, 1 }); break;
                    case Kind.SmallInt: o.Write(new byte[] { 0x26, 2 }); break;
                    case Kind.Int: o.Write(new byte[] { 0x26, 4 }); break;
                    case Kind.BigInt: o.Write(new byte[] { 0x26, 8 }); break;
                    case Kind.Bit: o.Write(new byte[] { 0x68, 1 }); break;
                    case Kind.Float: o.Write(new byte[] { 0x6D, 8 }); break;
                    case Kind.Decimal: o.Write(new byte[] { 0x6A, 17, 38, scales[i] }); break;
                    case Kind.DateTime: o.Write(new byte[] { 0x6F, 8 }); break;
                    case Kind.VarBinary: o.Write((byte)0xA5); o.Write((ushort)0xFFFF); break;
                    default: o.Write((byte)0xE7); o.Write((ushort)8000); o.Write(Collation); break;
                }
                BVarchar(o, reader.GetName(i));
            }
            if (table != null)
            {
                var names = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                names.Write((byte)1);
                names.Write((ushort)table.Length);
                names.Write(Text(table));
                Token(o, 0xA4, names);
                var info = new BinaryWriter(new MemoryStream());
                for (int i = 0; i < n; i++)
                {
                    bool inTable = columns.ContainsKey(reader.GetName(i));
                    info.Write(new byte[] { (byte)(i + 1), (byte)(inTable ? 1 : 0), (byte)(!inTable ? 0x04 : columns[reader.GetName(i)] ? 0x08 : 0) });
                }
                Token(o, 0xA5, info);
            }
            // SET FMTONLY ON has already been stripped from the SQL, so the statements did run on
            // SQLite, including any that change data; only the rows are left out of the reply.
            if (schemaOnly)
            {
                return 0;
            }
            foreach (object[] row in rows)
            {
                o.Write((byte)0xD1);
                for (int i = 0; i < n; i++)
                {
                    Write(o, kinds[i], scales[i], row[i]);
                }
            }
            return rows.Count;
        }

        private static void Write(BinaryWriter o, Kind kind, byte scale, object v)
        {
            if (kind == Kind.VarBinary)
            {
                byte[] data = (byte[])v;
                o.Write(data == null ? ulong.MaxValue : (ulong)data.Length);
                if (data != null && data.Length > 0)
                {
                    o.Write(data.Length);
                    o.Write(data);
                }
                if (data != null)
                {
                    o.Write(0);
                }
                return;
            }
            if (kind == Kind.NVarChar)
            {
                string s = v == null ? null : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                // Text longer than 4000 characters is cut to 4000, whereas SQL Server returns an
                // nvarchar(max) value whole.
                o.Write(s == null ? (ushort)0xFFFF : (ushort)(Math.Min(s.Length, 4000) * 2));
                if (s != null)
                {
                    o.Write(Text(s.Length > 4000 ? s.Substring(0, 4000) : s));
                }
                return;
            }
            if (v == null)
            {
                o.Write((byte)0);
                return;
            }
            switch (kind)
            {
                case Kind.TinyInt: o.Write((byte)1); o.Write(Convert.ToByte(v)); break;
                case Kind.SmallInt: o.Write((byte)2); o.Write(Convert.ToInt16(v)); break;
                case Kind.Int: o.Write((byte)4); o.Write(Convert.ToInt32(v)); break;
                case Kind.BigInt: o.Write((byte)8); o.Write(Convert.ToInt64(v)); break;
                case Kind.Bit: o.Write((byte)1); o.Write(Convert.ToBoolean(v) ? (byte)1 : (byte)0); break;
                case Kind.Float: o.Write((byte)8); o.Write(Convert.ToDouble(v)); break;
                case Kind.DateTime:
                    DateTime dt = Convert.ToDateTime(v);
                    o.Write((byte)8);
                    o.Write((dt.Date - new DateTime(1900, 1, 1)).Days);
                    o.Write((uint)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                case Kind.Decimal:
                    decimal d = Convert.ToDecimal(v);
                    int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(d) * (decimal)Math.Pow(10, scale)));
                    o.Write((byte)17);
                    o.Write((byte)(d < 0 ? 0 : 1));
                    o.Write(bits[0]);
                    o.Write(bits[1]);
                    o.Write(bits[2]);
                    o.Write(0);
                    break;
            }
        }
    }
}
