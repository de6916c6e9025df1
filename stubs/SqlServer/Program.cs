// Stand-in for Microsoft SQL Server: entry point, listener, database files and the SQL functions T-SQL code calls.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;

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
                cmd.CommandText = "SELECT col, type FROM __identity";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    server.IdentityTypes[reader.GetString(0)] = reader.GetString(1);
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

        /// <summary>Makes a database file with the stand-in's own tables: procedure texts and identity column types.</summary>
        internal void CreateDatabase(string name)
        {
            using var conn = new SqliteConnection($"Data Source={PathOf(name)};Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE __procs(name TEXT PRIMARY KEY COLLATE NOCASE, source TEXT);"
                + "CREATE TABLE __identity(col TEXT, type TEXT);";
            cmd.ExecuteNonQuery();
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

    /// <summary>T-SQL built-in functions that SQLite lacks (serverproperty for EF's CREATE DATABASE step).</summary>
    internal static class Functions
    {
        public static void Register(SqliteConnection c)
        {
            // getdate and sysdatetime run the same code here and so yield the same value and type,
            // where SQL Server returns datetime from getdate and the finer datetime2 from
            // sysdatetime.
            c.CreateFunction("getdate", () => Values.ToSqlite(DateTime.Now), isDeterministic: false);
            c.CreateFunction("sysdatetime", () => Values.ToSqlite(DateTime.Now), isDeterministic: false);
            // serverproperty gives the fixed value 3 for every property name here, while SQL
            // Server returns the value of the property asked for, or null for an unknown name.
            c.CreateFunction("serverproperty", (string _) => 3L);
        }
    }
}
