/*
 * Looks up a user by email and returns them wrapped in a response, taking one of two paths chosen
 * by the user type. For billing, PMS or both, it reads per-user settings through the client
 * context, loads the core user row from a stored procedure on the main connection, merges the two
 * into a VMUser and then adds the user's active practices from the same connection. For EHR, a
 * client-side stored procedure is mapped straight to VMUser. A missing user yields a not-found
 * response, and any other type falls through and returns an empty VMUser as found.
 */
using System;
using System.Data;
using System.Linq;
using Dapper;
using VC_BusinessAccessLayer.Models.ClientDb.Settings;
using VC_CommonMethod.Model;
using GartaTra.Repository.Abstractions;
using VC_CommonMethod.MiddelWare.ResponseData;
using VC_CommonMethod.ViewModels;
using VC_BusinessAccessLayer.Models.Common;
using System.Data.SqlClient;

namespace GartaTra.Repository.Implementations
{
    public partial class AccountService : IAccountService
    {
        public ResponseModel FindByEmail(string UserType, string Email)
        {
            string query;
            VMUser user = new VMUser();

            // ToUpper makes the type match case-insensitive, so "billing" and "Billing" take the
            // same path; a null UserType throws here.
            if (UserType.ToUpper() == "BILLING" || UserType.ToUpper() == "PMS" ||  UserType.ToUpper() == "BOTH")
            {
                query = $" SELECT u.UserId,u.PracticeId, isnull(us.ERxEmail, '') as ERxEmail,us.IsProvider, us.ERxId,us.LocationId, us.ProviderId,us.EncounterSettingId " +
                  $" FROM GalmeLin.dbo.AspNetUsers u WITH(NOLOCK) " +
                  $" Left outer Join UserSetting us on u.UserId = us.UserId " +
                  " Where u.Email=@Email ";

                var settingParameters = new DynamicParameters();
                settingParameters.Add("@Email", Email, DbType.String, ParameterDirection.Input);

                // The left join still yields a row with null settings fields for a user without
                // settings; when no user matches at all, an empty UserSetting replaces null so the
                // field copies below do not throw.
                var userSetting = DapperUtility.ExecuteDapperQueryFirstOrDefaultClient<UserSetting>(query, _context_client, settingParameters) ?? new UserSetting();

                string sqlQueryForUser = "SP_FindUserByEmail";
                var parameters = new { Email = Email };

                // `using var` keeps this connection open to the end of the block, because the
                // practices query further down reuses it.
                using var connection = new SqlConnection(CommonUtil.GetMainConnectionString());

                var userData = connection.Query(
                    sql: sqlQueryForUser,
                    param: parameters,
                    commandType: CommandType.StoredProcedure
                ).FirstOrDefault();

                if (userData == null)
                {
                    return ResponseData.NotFoundResponse("No User found with given email");
                }

                // Nothing assigns picBytes, so PicBytes is null on every result from this path.
                byte[] picBytes = null;

                user.Id = userData.Id;
                user.Name = userData.Name;
                user.FirstName = userData.FirstName;
                user.LastName = userData.LastName;
                user.PracticeId = userData.PracticeId;
                user.DbDetailId = userData.DbDetailId;
                user.Email = userData.Email;
                user.TeamId = userData.TeamId;
                user.DesignationId = userData.DesignationId;
                user.ReportingTo = userData.ReportingTo;
                user.SignatureURL = userData.SignatureURL;
                user.SignatureText = userData.SignatureText;
                // The query already turns a null e-mail into an empty string; this fallback covers
                // the empty UserSetting used when no settings row came back.
                user.ERxEmail = userSetting.ErxEmail ?? "";
                user.ERxId = userSetting.ErxId;
                user.UserType = userData.UserType;
                user.IsProvider = userSetting.IsProvider;
                user.ProviderId = userSetting.ProviderId;
                user.LocationId = userSetting.LocationId;
                user.BlockNote = userData.BlockNote;
                user.IsUserBlockByAdmin = userData.IsUserBlockByAdmin;
                user.TimeOut = userData.TimeOut;
                user.RoleName = userData.RoleName;
                user.PracticeName = userData.PracticeName;
                user.RoleId = userData.RoleId;
                user.EncounterSettingId = userSetting.EncounterSettingId;
                user.PicBytes = picBytes;

                // Only assignments with status 1 are kept, and only where the practice is active
                // and its database detail row exists and is active; the inner joins drop any
                // practice missing either.
                string sqlQuery = @"   SELECT mup.PracticeId, mp.Name PracticeName, mup.Status, mdd.Id DbDetailId, u.Email 
                                FROM MainUserPractices mup WITH (NOLOCK) 
                                    INNER JOIN MainPractice mp WITH (NOLOCK) ON mup.PracticeId = mp.Id  AND mp.InActive = 0
                                    INNER JOIN AspNetUsers u WITH (NOLOCK) ON mup.UserId = u.Id 
                                    INNER JOIN MainDbDetail mdd WITH (NOLOCK) ON mp.DbDetailId = mdd.Id AND mdd.InActive = 0
                                        WHERE mup.UserId = @pUserId AND mup.Status = 1 ";
                user.UserAssignedPractices = connection.Query<UserAssignedPractices>(sqlQuery, new
                {
                    pUserId = userData.Id
                }).ToList();
            }
            else if (UserType.ToUpper().Equals("EHR"))
            {
                var parameters = new DynamicParameters();
                string sqlQueryForUser = "SP_FindUserByEmailClient";
                parameters.Add("@Email", Email, DbType.String, ParameterDirection.Input);
                // Unlike the billing path, there is no separate settings lookup and no practice
                // list; the procedure's first row is the whole user.
                user = DapperUtility.ExecuteDapperProcedureTClient<VMUser>(sqlQueryForUser, _context_client, parameters).FirstOrDefault();
                if (user == null)
                {
                    return ResponseData.NotFoundResponse("No User found with given email");
                }
            }

            return ResponseData.FoundSuccessResponse(user);
        }
    }
}
