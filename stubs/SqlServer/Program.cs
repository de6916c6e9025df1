// Stand-in for Microsoft SQL Server: entry point, listener, database files and the SQL functions T-SQL code calls.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer <port> <data folder> [script.sql...]");
                return 2;
            }
            try
            {
                using var server = Server.Start(int.Parse(args[0], CultureInfo.InvariantCulture), args[1], args.Skip(2));
                Console.WriteLine($"listening on 127.0.0.1:{server.Port}");
                Thread.Sleep(Timeout.Infinite);
                return 0;
            }
            catch (Exception e) when (e is InvalidOperationException or IOException or SocketException)
            {
                Console.Error.WriteLine($"error: {e.Message}");
                return 1;
            }
        }
    }

    /// <summary>Listens on 127.0.0.1 and serves each TDS connection on its own thread.</summary>
    public sealed class Server : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string folder;

        private Server(int port, string dataFolder)
        {
            folder = Path.GetFullPath(dataFolder);
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get; private set; }

        /// <summary>Declared types of identity columns ("table.column" -> "int"/"bigint"), which SQLite keeps as INTEGER.</summary>
        internal ConcurrentDictionary<string, string> IdentityTypes { get; } = new(StringComparer.OrdinalIgnoreCase);

        public static Server Start(int port, string dataFolder, IEnumerable<string> scriptPaths)
        {
            var server = new Server(port, dataFolder);
            Directory.CreateDirectory(server.folder);
            if (!File.Exists(server.PathOf("master")))
                server.CreateDatabase("master");
            foreach (var file in Directory.GetFiles(server.folder, "*.db"))
            {
                using var conn = new SqliteConnection($"Data Source={file};Pooling=False");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT tbl || '.' || col, type FROM __identity WHERE EXISTS (SELECT 1 FROM sqlite_master WHERE name = '__identity')";
                try
                {
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                        server.IdentityTypes[reader.GetString(0)] = reader.GetString(1);
                }
                catch (SqliteException)
                {
                }
            }
            foreach (var path in scriptPaths)
            {
                using var session = new Session(server, null);
                session.RunScript(File.ReadAllText(path), path);
            }
            server.listener.Start();
            server.Port = ((IPEndPoint)server.listener.LocalEndpoint).Port;
            new Thread(server.Accept) { IsBackground = true, Name = "sql-standin" }.Start();
            return server;
        }

        public void Dispose() => listener.Stop();
        internal string PathOf(string database) => Path.Combine(folder, database + ".db");

        internal void CreateDatabase(string name)
        {
            using var conn = new SqliteConnection($"Data Source={PathOf(name)};Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA journal_mode=WAL";
            cmd.ExecuteNonQuery();
        }

        internal void RememberIdentity(sqlite3 db, string schema, string table, string column, string type)
        {
            IdentityTypes[table + "." + column] = type;
            string sql = $"CREATE TABLE IF NOT EXISTS {schema}.__identity(tbl TEXT, col TEXT, type TEXT);"
                + $"INSERT INTO {schema}.__identity VALUES ('{table.Replace("'", "''")}', '{column.Replace("'", "''")}', '{type}')";
            raw.sqlite3_exec(db, sql);
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException)
                {
                    return;
                }
                client.NoDelay = true;
                new Thread(() => new Session(this, client).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>T-SQL built-in functions that SQLite lacks.</summary>
    internal static class Functions
    {
        private static string Now(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);

        public static void Register(SqliteConnection c)
        {
            c.CreateFunction("getdate", () => Now(DateTime.Now), isDeterministic: false);
            c.CreateFunction("sysdatetime", () => Now(DateTime.Now), isDeterministic: false);
            c.CreateFunction("getutcdate", () => Now(DateTime.UtcNow), isDeterministic: false);
            c.CreateFunction("sysutcdatetime", () => Now(DateTime.UtcNow), isDeterministic: false);
            c.CreateFunction("sysdatetimeoffset", () => DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", CultureInfo.InvariantCulture), isDeterministic: false);
            c.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), isDeterministic: false);
            c.CreateFunction("serverproperty", (string _) => 3L);
            c.CreateFunction("len", (string? s) => s?.TrimEnd(' ').Length);
            c.CreateFunction("datalength", (object? s) => s is string t ? t.Length * 2 : s is byte[] b ? b.Length : (int?)null);
            c.CreateFunction<string?, string?, long?>("charindex", (find, s) => s == null || find == null ? null : s.IndexOf(find, StringComparison.OrdinalIgnoreCase) + 1);
            c.CreateFunction<string?, string?, long, long?>("charindex", (find, s, start) => s == null || find == null ? null : s.IndexOf(find, (int)Math.Clamp(start - 1, 0, s.Length), StringComparison.OrdinalIgnoreCase) + 1);
            c.CreateFunction("left", (string? s, long n) => s?[..(int)Math.Min(n, s.Length)]);
            c.CreateFunction("right", (string? s, long n) => s?[^(int)Math.Min(n, s.Length)..]);
            c.CreateFunction("dateadd", (string part, long n, string? d) => d == null ? null : Now(Add(part, n, Values.ToDateTime(d))));
            c.CreateFunction("datediff", (string part, string? a, string? b) => a == null || b == null ? null : Diff(part, Values.ToDateTime(a), Values.ToDateTime(b)));
        }

        private static DateTime Add(string p, long n, DateTime d) => p switch
        {
            "year" or "yy" or "yyyy" => d.AddYears((int)n), "month" or "mm" or "m" => d.AddMonths((int)n), "week" or "wk" => d.AddDays(7 * n),
            "day" or "dd" or "d" => d.AddDays(n), "hour" or "hh" => d.AddHours(n), "minute" or "mi" or "n" => d.AddMinutes(n),
            "second" or "ss" or "s" => d.AddSeconds(n), _ => d.AddMilliseconds(n),
        };

        private static long? Diff(string p, DateTime a, DateTime b) => p switch
        {
            "year" or "yy" or "yyyy" => b.Year - a.Year, "month" or "mm" or "m" => (b.Year - a.Year) * 12 + b.Month - a.Month,
            "day" or "dd" or "d" => (long)(b.Date - a.Date).TotalDays, "hour" or "hh" => (long)(b - a).TotalHours,
            "minute" or "mi" or "n" => (long)(b - a).TotalMinutes, "second" or "ss" or "s" => (long)(b - a).TotalSeconds,
            _ => (long)(b - a).TotalMilliseconds,
        };
    }
}
