using System.Data;
using System.Data.SqlClient;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace VC_CommonMethod.Model
{
    /// <summary>
    /// Connection strings and plain ADO.NET helpers, on the app's settings (set at start).
    /// </summary>
    public static class CommonUtil
    {
        internal static IConfiguration Configuration { get; set; }

        public static string GetMainConnectionString()
        {
            return Configuration.GetConnectionString("Main");
        }

        public static string GetDataMigrationConnectionString()
        {
            return Configuration.GetConnectionString("DataMigration");
        }

        /// <summary>
        /// The connection string of a client database: the client template with dbName, on
        /// serverName when one is given, else on the template's server.
        /// </summary>
        public static string GetConnectionString(long practiceId, string dbName, TokenData tokenData, string serverName, bool persistSecurityInfo)
        {
            var builder = new SqlConnectionStringBuilder(Configuration.GetConnectionString("Client"))
            {
                InitialCatalog = dbName ?? "",
                PersistSecurityInfo = persistSecurityInfo
            };
            if (!string.IsNullOrEmpty(serverName))
            {
                builder.DataSource = serverName;
            }
            return builder.ConnectionString;
        }

        public static string GetIP(HttpContext context)
        {
            return context.Connection.RemoteIpAddress?.ToString() ?? "";
        }

        /// <summary>Rows of a Dapper query (DapperRow dictionaries) as a DataTable.</summary>
        public static DataTable ToDataTable(IEnumerable<dynamic> rows)
        {
            var table = new DataTable();
            foreach (IDictionary<string, object> row in rows)
            {
                if (table.Columns.Count == 0)
                {
                    foreach (var column in row)
                    {
                        table.Columns.Add(column.Key, column.Value?.GetType() ?? typeof(object));
                    }
                }
                table.Rows.Add(row.Values.Select(v => v ?? DBNull.Value).ToArray());
            }
            return table;
        }

        public static DataTable ExecStoreProcedureForMainDB(string procedureName, List<SqlParameter> parameters, string connectionString)
        {
            using var connection = new SqlConnection(connectionString);
            using var command = new SqlCommand(procedureName, connection) { CommandType = CommandType.StoredProcedure };
            command.Parameters.AddRange(parameters.ToArray());
            connection.Open();
            var table = new DataTable();
            table.Load(command.ExecuteReader());
            return table;
        }

        /// <summary>Runs a procedure on the client database of the caller's token.</summary>
        public static DataTable ExecStoreProcedure(string procedureName, List<SqlParameter> parameters, TokenData tokenData)
        {
            return ExecStoreProcedureForMainDB(procedureName, parameters, GetConnectionString(tokenData.PracticeId, tokenData.ContextName, tokenData, "", false));
        }
    }
}
