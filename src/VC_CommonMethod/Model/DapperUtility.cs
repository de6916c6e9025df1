using System.Data;
using System.Data.SqlClient;
using Dapper;
using Microsoft.EntityFrameworkCore;
using VC_BusinessAccessLayer.Models.Common;
using VC_BusinessAccessLayer.ViewModels.Common;
using VC_DataAccessLayer;

namespace VC_CommonMethod.Model
{
    /// <summary>
    /// Dapper calls on the main database (from settings) or on the client database that a
    /// ClientDbContext points at.
    /// </summary>
    public static class DapperUtility
    {
        #region Main database

        /// <summary>
        /// Each call opens and disposes its own connection, and Dapper opens a closed connection
        /// for the call. Gives default(T) when the query returns no rows.
        /// </summary>
        public static T ExecuteDapperQueryFirstOrDefaultMain<T>(string query, DynamicParameters parameters = null)
        {
            using var connection = new SqlConnection(CommonUtil.GetMainConnectionString());
            return connection.QueryFirstOrDefault<T>(query, parameters);
        }

        public static List<T> ExecuteDapperQueryToListMain<T>(string query, DynamicParameters parameters = null)
        {
            using var connection = new SqlConnection(CommonUtil.GetMainConnectionString());
            // ToList buffers every row before the using disposes the connection, so the list stays
            // readable afterwards.
            return connection.Query<T>(query, parameters).ToList();
        }

        public static List<T> ExecuteDapperProcedureMain<T>(string procedureName, DynamicParameters parameters)
        {
            using var connection = new SqlConnection(CommonUtil.GetMainConnectionString());
            return connection.Query<T>(procedureName, parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        public static List<dynamic> ExecuteDapperProcedureToListMain(string procedureName, DynamicParameters parameters)
        {
            return ExecuteDapperProcedureMain<dynamic>(procedureName, parameters);
        }

        /// <summary>Rows for a drop-down, answered as a ResponseModel.</summary>
        public static ResponseModel FindAllForDropDownsMainPassingQuery(string query, DynamicParameters parameters)
        {
            // Rows come back as dynamic, so the query's column names become the member names the
            // client sees.
            return VC_CommonMethod.MiddelWare.ResponseData.ResponseData.FoundSuccessResponse(ExecuteDapperQueryToListMain<dynamic>(query, parameters));
        }

        public static ResponseModel ExecuteDapperProcedureForPaginationMain(VMSearchCriteria searchCriteria, string procedureName, string whereClause, DynamicParameters extraParameters)
        {
            using var connection = new SqlConnection(CommonUtil.GetMainConnectionString());
            return Paginate(connection, searchCriteria, procedureName, whereClause, extraParameters);
        }

        #endregion

        #region Client database

        /// <summary>
        /// Uses a new SqlConnection built from the context's connection string, not the context's
        /// own connection, so it takes no part in an EF transaction open on the context.
        /// </summary>
        public static T ExecuteDapperQueryFirstOrDefaultClient<T>(string query, ClientDbContext context, DynamicParameters parameters)
        {
            using var connection = ClientConnection(context);
            return connection.QueryFirstOrDefault<T>(query, parameters);
        }

        public static List<T> ExecuteDapperProcedureTClient<T>(string procedureName, ClientDbContext context, DynamicParameters parameters)
        {
            using var connection = ClientConnection(context);
            return connection.Query<T>(procedureName, parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        public static List<dynamic> ExecuteDapperProcedureClient(string procedureName, DynamicParameters parameters, ClientDbContext context)
        {
            return ExecuteDapperProcedureTClient<dynamic>(procedureName, context, parameters);
        }

        public static List<dynamic> ExecuteDapperProcedureToListClient(string procedureName, DynamicParameters parameters, ClientDbContext context)
        {
            return ExecuteDapperProcedureTClient<dynamic>(procedureName, context, parameters);
        }

        public static object ExecuteDapperScalarClient(string query, ClientDbContext context)
        {
            using var connection = ClientConnection(context);
            return connection.ExecuteScalar(query);
        }

        public static ResponseModel ExecuteDapperProcedureForPaginationClient(VMSearchCriteria searchCriteria, string procedureName, ClientDbContext context, string whereClause)
        {
            using var connection = ClientConnection(context);
            return Paginate(connection, searchCriteria, procedureName, whereClause, null);
        }

        /// <summary>
        /// Reading the connection string sets the context up first, so this is the string from
        /// OnConfiguring or the one setDatabaseName last set.
        /// </summary>
        private static SqlConnection ClientConnection(ClientDbContext context)
        {
            return new SqlConnection(context.Database.GetConnectionString());
        }

        #endregion

        /// <summary>
        /// Calls a paging procedure (@WhereClause, @PageNumber, @PageSize) that returns the page's
        /// rows, then the total count.
        /// </summary>
        private static ResponseModel Paginate(SqlConnection connection, VMSearchCriteria searchCriteria, string procedureName, string whereClause, DynamicParameters extraParameters)
        {
            // Copies extraParameters, or starts empty when they are null, so the paging parameters
            // go into a new bag and the caller's bag is left unchanged.
            var parameters = new DynamicParameters(extraParameters);
            parameters.Add("@WhereClause", whereClause);
            // These fallbacks match VMSearchCriteria's defaults and apply only when searchCriteria
            // itself is null.
            parameters.Add("@PageNumber", searchCriteria?.PageNumber ?? 1);
            parameters.Add("@PageSize", searchCriteria?.PageSize ?? 10);
            // The procedure must return the page's rows first and the count second. Reading them
            // in another order breaks.
            using var multi = connection.QueryMultiple(procedureName, parameters, commandType: CommandType.StoredProcedure);
            var data = multi.Read().ToList();
            // ReadSingle throws unless the second result set has exactly one row.
            long totalRecords = multi.ReadSingle<long>();
            // Example: page 2 of size 10 over 23 matches gives { Data = 10 rows, TotalRecords = 23
            // }.
            return VC_CommonMethod.MiddelWare.ResponseData.ResponseData.FoundSuccessResponse(new { Data = data, TotalRecords = totalRecords });
        }
    }
}
