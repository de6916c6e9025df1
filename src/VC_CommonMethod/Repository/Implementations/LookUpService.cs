/*
 * Fetches the caller's practice providers: TokenData's PracticeId becomes the Int64 input
 * @pPracticeId of procedure SP_GetUserProviders, run through DapperUtility, with the result
 * wrapped by ResponseData.FoundSuccessResponse.
 */
using System.Data;
using Dapper;
using VC_BusinessAccessLayer.Models.Common;
using VC_CommonMethod.MiddelWare.ResponseData;
using VC_CommonMethod.Model;
using VC_CommonMethod.Repository.Abstractions;
using VC_DataAccessLayer;

namespace VC_CommonMethod.Repository.Implementations
{
    public class LookUpService : ILookUpService
    {
        private readonly TokenData _tokenData;
        /// <summary>
        /// Its connection string is built from the same TokenData, unless setDatabaseName has
        /// replaced it.
        /// </summary>
        private readonly ClientDbContext _context_client;

        public LookUpService(TokenData tokenData, ClientDbContext contextClient)
        {
            _tokenData = tokenData;
            _context_client = contextClient;
        }

        public ResponseModel GetPracticeProviderList()
        {
            var parameters = new DynamicParameters();
            parameters.Add("@pPracticeId", _tokenData.PracticeId, DbType.Int64, ParameterDirection.Input);
            return ResponseData.FoundSuccessResponse(DapperUtility.ExecuteDapperProcedureToListClient("SP_GetUserProviders", parameters, _context_client));
        }
    }
}
