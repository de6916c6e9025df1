// Stand-in for Microsoft SQL Server: one client connection (login, batches, RPC, transactions) on a SQLite connection.
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    internal sealed record QueryResult(List<string> Names, List<SqlType> Types, List<object?[]> Rows);

    internal sealed class Session(Server server, TcpClient? client) : IDisposable
    {
        private readonly TdsWriter w = new();
        private readonly HashSet<string> attached = new(StringComparer.OrdinalIgnoreCase);
        private SqliteConnection? conn;
        private Stream? stream;
        private string database = "master";
        private string loginDatabase = "master";
        private int packetSize = 4096;
        private long transaction;
        private long nextTransaction;
        private bool inRpc;

        private sqlite3 Db => conn!.Handle!;
        private byte DoneToken => inRpc ? (byte)0xFF : (byte)0xFD;

        public void Dispose()
        {
            conn?.Dispose();
            client?.Dispose();
        }

        public void Run()
        {
            try
            {
                stream = client!.GetStream();
                var msg = Read();
                if (msg.Type == 18)
                {
                    w.Bytes([0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 16, 0, 3, 0xE8, 0, 0, 2, 0, 0]);
                    w.Send(stream, packetSize);
                    msg = Read();
                }
                if (msg.Type != 16 || !Login(new TdsReader(msg.Data)))
                    return;
                while (Read() is var (type, status, data))
                {
                    if ((status & 0x18) != 0)
                        Reset();
                    Handle(type, new TdsReader(data));
                    w.Send(stream, packetSize);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                Dispose();
            }
        }

        private (byte Type, byte Status, byte[] Data) Read()
        {
            var header = new byte[8];
            var data = new MemoryStream();
            byte type = 0, status = 0;
            for (bool first = true; ; first = false)
            {
                stream!.ReadExactly(header);
                var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
                stream!.ReadExactly(body);
                data.Write(body);
                (type, status) = first ? (header[0], header[1]) : (type, status);
                if ((header[1] & 1) != 0)
                    return (type, status, data.ToArray());
            }
        }

        private bool Login(TdsReader r)
        {
            // Only the packet size and database name are read from the login packet, so any user
            // name and password get in here; SQL Server checks them and refuses a bad login with
            // error 18456.
            r.Pos = 8;
            packetSize = Math.Clamp(r.Int(), 512, 32767);
            r.Pos = 68;
            int offset = r.UShort(), length = r.UShort();
            r.Pos = offset;
            string name = length == 0 ? "master" : r.Unicode(length);
            if (!DatabaseExists(name))
            {
                w.Error(4060, 11, $"Cannot open database \"{name}\" requested by the login. The login failed.");
                w.Error(18456, 14, "Login failed for user.");
                w.Done(0xFD, 0x02, 0);
                w.Send(stream!, packetSize);
                return false;
            }
            loginDatabase = name;
            Open(name);
            w.EnvChange(1, name, "master");
            w.Collate();
            w.LoginAck();
            w.EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
            w.Done(0xFD, 0, 0);
            w.Send(stream!, packetSize);
            return true;
        }

        /// <summary>
        /// A connection reset here only rolls back an open transaction and returns to the login
        /// database; SQL Server's reset also drops temporary tables and restores session SET
        /// options.
        /// </summary>
        private void Reset()
        {
            if (transaction != 0)
            {
                Execute("ROLLBACK");
                transaction = 0;
            }
            if (!database.Equals(loginDatabase, StringComparison.OrdinalIgnoreCase))
                Open(loginDatabase);
        }

        private void Handle(byte type, TdsReader r)
        {
            inRpc = type == 3;
            try
            {
                switch (type)
                {
                    case 1:
                        r.SkipAllHeaders();
                        new Interpreter(this).Run(Parser.Parse(r.Unicode(r.Remaining / 2)));
                        w.Done(0xFD, 0, 0);
                        break;
                    case 3:
                        r.SkipAllHeaders();
                        Rpc(r);
                        break;
                    case 14:
                        r.SkipAllHeaders();
                        Transaction(r.UShort());
                        w.Done(0xFD, 0, 0);
                        break;
                    // An attention request only gets a DONE reply here, since each request has run
                    // to its end before the next is read; SQL Server cancels the request still
                    // running.
                    case 6:
                        w.Done(0xFD, 0x20, 0);
                        break;
                }
            }
            catch (Exception e) when (e is TsqlException or SqliteException or FormatException or InvalidCastException or OverflowException or NotSupportedException or ArgumentException or IndexOutOfRangeException or KeyNotFoundException)
            {
                w.Error(e is TsqlException t ? t.Number : 50000, 16, e.Message);
                w.Done(inRpc ? (byte)0xFE : (byte)0xFD, 0x02, 0);
            }
        }

        private void Rpc(TdsReader r)
        {
            while (!r.End)
            {
                int nameLength = r.UShort();
                // A procedure sent by id resolves only for id 10, which the code maps to
                // sp_executesql; any other id becomes the name sp_unsupported, which fails lookup
                // with error 2812 unless a procedure of that name was saved, whereas SQL Server
                // also runs its other special procedures by id.
                string name = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "sp_unsupported") : r.Unicode(nameLength);
                r.UShort();
                var prms = new List<(string Name, bool Output, object? Value, string Type)>();
                while (!r.End && r.Peek() is not (0x80 or 0xFF or 0xFE))
                {
                    string pn = r.BVarChar();
                    bool output = (r.Byte() & 1) != 0;
                    var (value, typeName) = r.TypedValue();
                    prms.Add((pn, output, Values.ToSqlite(value), typeName));
                }
                if (!r.End)
                    r.Byte();
                name = name.Split('.')[^1].Trim('[', ']');
                Interpreter scope;
                int ret = 0;
                var types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    scope = new Interpreter(this).RunDynamic(prms[0].Value, prms.Skip(2).Select(p => (p.Name, p.Value)));
                else
                {
                    (ret, scope) = Interpreter.Call(this, name, prms.Select(p => (p.Name, p.Value)).ToList());
                    foreach (var p in FindProcedure(name) is { } source ? Interpreter.ParametersOf(source) : [])
                        types[p.Name] = p.Type;
                }
                w.ReturnStatus(ret);
                for (int i = 0; i < prms.Count; i++)
                {
                    if (prms[i].Output && scope.Vars.TryGetValue(prms[i].Name, out var v))
                    {
                        var type = ColumnType.FromName(types.GetValueOrDefault(prms[i].Name, prms[i].Type))!.Value;
                        w.ReturnValue(i, prms[i].Name, type, v);
                    }
                }
                w.Done(0xFE, r.End ? 0 : 1, 0);
            }
        }

        /// <summary>Transaction manager requests: 5 begin, 7 commit, 8 rollback.</summary>
        private void Transaction(int request)
        {
            if (request == 5 && transaction == 0)
            {
                // BEGIN IMMEDIATE takes SQLite's write lock on the whole database file at once, so
                // another session's writes wait up to the 30-second busy timeout set in Open and
                // then fail; SQL Server locks only the rows and pages touched.
                Execute("BEGIN IMMEDIATE");
                transaction = ++nextTransaction + ((long)Environment.CurrentManagedThreadId << 32);
                w.EnvChangeBytes(8, BitConverter.GetBytes(transaction), []);
            }
            else if (request is 7 or 8 && transaction != 0)
            {
                Execute(request == 7 ? "COMMIT" : "ROLLBACK");
                w.EnvChangeBytes((byte)(request == 7 ? 9 : 10), [], BitConverter.GetBytes(transaction));
                transaction = 0;
            }
        }

        /// <summary>Runs every batch of a script (split on GO lines) as the master login; throws on the first error.</summary>
        public void RunScript(string text, string path)
        {
            Open("master");
            foreach (var batch in Regex.Split(text, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                try
                {
                    new Interpreter(this).Run(Parser.Parse(batch));
                }
                catch (Exception e) when (e is TsqlException or SqliteException)
                {
                    throw new InvalidOperationException($"{path}: {e.Message}\n{batch.Trim()}", e);
                }
            }
        }

        private void Open(string name)
        {
            conn?.Dispose();
            attached.Clear();
            conn = new SqliteConnection($"Data Source={server.PathOf(name)};Pooling=False");
            conn.Open();
            Execute("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=30000;");
            Functions.Register(conn);
            database = name;
        }

        public void Use(string name)
        {
            if (!DatabaseExists(name))
                throw new TsqlException(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            string old = database;
            Open(name);
            w.EnvChange(1, name, old);
        }

        public bool DatabaseExists(string name) => File.Exists(server.PathOf(name));

        public void CreateDatabase(string name)
        {
            if (DatabaseExists(name))
                throw new TsqlException(1801, $"Database '{name}' already exists. Choose a different database name.");
            server.CreateDatabase(name);
        }

        /// <summary>The SQLite schema a database name maps to: main for the current one, else an attached file.</summary>
        public string SchemaFor(string name)
        {
            if (name.Equals(database, StringComparison.OrdinalIgnoreCase) || name.Equals("main", StringComparison.OrdinalIgnoreCase))
                return "main";
            if (attached.Add(name))
                Execute($"ATTACH DATABASE '{server.PathOf(name).Replace("'", "''")}' AS [{name}]");
            return $"[{name}]";
        }

        /// <summary>Whether a table of the current database exists ([dbo].[X], [X] or X).</summary>
        public bool ObjectExists(string name)
        {
            string table = name.Split('.')[^1].Trim('[', ']');
            return Scalar("SELECT count(*) FROM sqlite_master WHERE name = @n COLLATE NOCASE", table) is > 0L;
        }

        /// <summary>Keeps a procedure's text (its tokens after the name) in the database's __procs table.</summary>
        public void SaveProcedure(string name, string source)
        {
            Scalar("INSERT OR REPLACE INTO __procs(name, source) VALUES (@n, @s)", name, source);
            w.Done(DoneToken, 0x01, 0);
        }

        public string? FindProcedure(string name) => Scalar("SELECT source FROM __procs WHERE name = @n", name) as string;

        private void Execute(string sql)
        {
            if (raw.sqlite3_exec(Db, sql) != raw.SQLITE_OK)
                throw new TsqlException(50000, raw.sqlite3_errmsg(Db).utf8_to_string());
        }

        private object? Scalar(string sql, string? n, string? s = null)
        {
            using var cmd = conn!.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("@n", (object?)n ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@s", (object?)s ?? DBNull.Value);
            var v = cmd.ExecuteScalar();
            return v is DBNull ? null : v;
        }

        /// <summary>Translates and runs one statement, with the scope's variables as parameters, and returns its rows.</summary>
        public QueryResult Query(List<Token> tokens, Interpreter scope)
        {
            var tr = Translator.Translate(tokens, this);
            if (raw.sqlite3_prepare_v2(Db, tr.Sql, out sqlite3_stmt stmt) != raw.SQLITE_OK)
            {
                string message = raw.sqlite3_errmsg(Db).utf8_to_string();
                // Every prepare failure other than a missing table reports error 102 here, while
                // SQL Server gives distinct numbers, such as 207 for an invalid column name.
                throw new TsqlException(message.StartsWith("no such table") ? 208 : 102, message + " in: " + tr.Sql);
            }
            using (stmt)
            {
                for (int i = 1; i <= raw.sqlite3_bind_parameter_count(stmt); i++)
                {
                    string name = raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string();
                    object? v = scope.Vars.TryGetValue(name, out var value) ? value : throw Interpreter.Undeclared(name);
                    _ = v switch
                    {
                        null => raw.sqlite3_bind_null(stmt, i),
                        long l => raw.sqlite3_bind_int64(stmt, i, l),
                        double d => raw.sqlite3_bind_double(stmt, i, d),
                        byte[] b => raw.sqlite3_bind_blob(stmt, i, b),
                        _ => raw.sqlite3_bind_text(stmt, i, Convert.ToString(Values.ToSqlite(v), CultureInfo.InvariantCulture)),
                    };
                }
                int count = raw.sqlite3_column_count(stmt);
                var rows = new List<object?[]>();
                int rc;
                while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
                {
                    var row = new object?[count];
                    for (int i = 0; i < count; i++)
                    {
                        row[i] = raw.sqlite3_column_type(stmt, i) switch
                        {
                            raw.SQLITE_INTEGER => raw.sqlite3_column_int64(stmt, i),
                            raw.SQLITE_FLOAT => raw.sqlite3_column_double(stmt, i),
                            raw.SQLITE_TEXT => raw.sqlite3_column_text(stmt, i).utf8_to_string(),
                            raw.SQLITE_BLOB => raw.sqlite3_column_blob(stmt, i).ToArray(),
                            _ => null,
                        };
                    }
                    rows.Add(row);
                }
                // When step returns the plain constraint code, every kind of constraint failure
                // maps to 2627; SQL Server reports 2627 only for primary key and unique
                // violations, and 515 or 547 for NOT NULL, CHECK and foreign key ones.
                if (rc != raw.SQLITE_DONE)
                    throw new TsqlException(rc == raw.SQLITE_CONSTRAINT ? 2627 : 50000, raw.sqlite3_errmsg(Db).utf8_to_string());
                foreach (var (column, type) in tr.Identities)
                {
                    server.IdentityTypes[column] = type;
                    Scalar("INSERT INTO __identity VALUES (@n, @s)", column, type);
                }
                var names = new List<string>();
                var types = new List<SqlType>();
                for (int i = 0; i < count; i++)
                {
                    string name = raw.sqlite3_column_name(stmt, i).utf8_to_string();
                    names.Add(Regex.IsMatch(name, @"^[\w\s#$-]*$") ? name : "");
                    string? decl = raw.sqlite3_column_decltype(stmt, i).utf8_to_string();
                    if (decl != null && decl.Equals("INTEGER", StringComparison.OrdinalIgnoreCase))
                    {
                        string key = raw.sqlite3_column_table_name(stmt, i).utf8_to_string() + "." + raw.sqlite3_column_origin_name(stmt, i).utf8_to_string();
                        decl = server.IdentityTypes.GetValueOrDefault(key, "int");
                    }
                    types.Add(TypeOf(ColumnType.FromName(decl) ?? (i < tr.Hints.Count ? tr.Hints[i] : null), rows, i));
                }
                return new QueryResult(names, types, rows);
            }
        }

        private static SqlType TypeOf(SqlType? declared, List<object?[]> rows, int i)
        {
            var values = rows.Select(r => r[i]).Where(v => v != null).ToList();
            return declared ?? values.FirstOrDefault() switch
            {
                long => values.All(v => v is long l && l is >= int.MinValue and <= int.MaxValue) ? SqlType.Int : SqlType.BigInt,
                double => SqlType.Float,
                byte[] => SqlType.VarBinary,
                _ => SqlType.NVarChar,
            };
        }

        /// <summary>Runs one statement and sends its rows (if it has columns) and its DONE.</summary>
        public void RunSql(List<Token> tokens, Interpreter scope)
        {
            long before = raw.sqlite3_total_changes(Db);
            var result = Query(tokens, scope);
            if (result.Names.Count > 0)
            {
                w.ColMetadata(result.Names.Zip(result.Types).ToList());
                foreach (var row in result.Rows)
                {
                    w.Byte(0xD1);
                    for (int i = 0; i < row.Length; i++)
                        w.Value(result.Types[i], row[i]);
                }
                w.Done(DoneToken, 0x11, result.Rows.Count);
            }
            else
            {
                int command = tokens[0].Is("INSERT") ? 0xC3 : tokens[0].Is("DELETE") ? 0xC4 : tokens[0].Is("UPDATE") ? 0xC5 : 0;
                w.Done(DoneToken, command != 0 ? 0x11 : 0x01, command != 0 ? raw.sqlite3_total_changes(Db) - before : 0, command);
            }
        }
    }
}
