/*
 * Reads and records data about the signed-in caller's user, practices and logins, using a main
 * database and a client database context, and builds the signed JWT issued at login. Most methods
 * take the caller's identity (email, user GUID, practice id) from TokenData, run stored procedures
 * or inline SQL through Dapper or EF, and wrap results with ResponseData helpers. GetUserInfo is
 * the aggregate entry point: it runs the login-info, location, practice-detail, provider,
 * practice-user and config lookups in turn and bundles them into one object. SaveUserLoginLog
 * returns the new log row id, which UpdateServerLogoutTime later stamps with logout times.
 * Recursivefortree adds to and returns the checkUser and types members rather than locals, so its
 * output depends on what they already hold.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using GartaTra.Repository.Abstractions;
using GartaTra.ViewModels;
using VC_BusinessAccessLayer.Models.Common;
using VC_BusinessAccessLayer.Models.MainDb;
using VC_BusinessAccessLayer.Models.MasterModels;
using VC_BusinessAccessLayer.ViewModels.Common;
using VC_CommonMethod.Model;
using VC_CommonMethod.MiddelWare.ResponseData;

using VC_CommonMethod.Repository.Abstractions;
using VC_CommonMethod.Repository.Implementations;
using VC_CommonMethod.ViewModels.VMUser;
using VC_DataAccessLayer;

namespace GartaTra.Repository.Implementations
{
    public partial class AccountService : IAccountService
    {
        #region RetrieveAllFunction



        /// <summary>
        /// Looks up database and client information for a practice by name, scoped to the caller's
        /// user GUID. The matching rows are passed as-is to FoundSuccessResponse, so an empty
        /// result is still wrapped as a found response.
        /// </summary>
        public async Task<ResponseModel> FindPracticeDbInfo(string practiceName)
        {
            var userGuid = TokenData.UserGUID;
            // The connection targets the main database and is disposed when the using block ends.
            // Dapper opens a closed connection for the query and closes it afterwards.
            using (var connection = new SqlConnection(CommonUtil.GetMainConnectionString()))

            {
                var parameters = new DynamicParameters();
                // AnsiString sends the practice name as non-Unicode (varchar) text.
                parameters.Add("@pPracticeName", practiceName, DbType.AnsiString, ParameterDirection.Input);
                parameters.Add("@pUserId", userGuid, DbType.String, ParameterDirection.Input);

                var Result = connection.Query("SP_FindDbClientPracticeInfo", parameters, commandType: CommandType.StoredProcedure);


                return ResponseData.FoundSuccessResponse(Result);
            }
        }

        /// <summary>
        /// Builds drop-down items of Id, Value and a "Code-Name" Label. Super roles see every
        /// active practice; other users see only practices mapped to them.
        /// </summary>
        public ResponseModel FindUserAssignedPractices()
        {
            var EMail = TokenData.UserEmail;
            var UserGUId = TokenData.UserGUID;
            string sQuery = "";

            string roleQuery = "SELECT r.Name FROM AspNetUsers u WITH(NOLOCK)  JOIN AspNetUserRoles ur WITH(NOLOCK) ON u.Id = ur.UserId  " +
                "JOIN AspNetRoles r WITH(NOLOCK) ON r.Id = ur.RoleId WHERE u.Email = @pEmail ; ";
            DynamicParameters roleParameters = new DynamicParameters();
            roleParameters.Add("pEmail", EMail);
            // Only the first role row is read, and the query has no ORDER BY, so a user with
            // several roles is classified by whichever row comes back first. No role yields null,
            // which falls to the per-user branch.
            var userRole = DapperUtility.ExecuteDapperQueryFirstOrDefaultMain<String>(roleQuery, roleParameters);

            // The comparison ignores case through ToUpper, so "Super Admin" and "SUPER ADMIN" both
            // select the all-practices query.
            if (userRole != null && (userRole.ToUpper() == "SUPER ADMIN" || userRole.ToUpper() == "SUPER USER"))
            {
                // Lists active practices whose database detail and client are also active, with no
                // user filter. The @pUserId added below has no placeholder in this text.
                sQuery = " SELECT mp.Id, mp.Id as Value, mp.Code + '-' + mp.Name as Label \r\n" +
               "    FROM MainPractice mp WITH(NOLOCK)  \r\n" +
               "    JOIN dbo.MainDbDetail mdd WITH(NOLOCK) ON mdd.Id = mp.DbDetailId  AND mdd.InActive = 0\r\n" +
               "\tJOIN dbo.MainClient mc WITH(NOLOCK) ON mc.Id = mp.ClientId AND mc.Inactive = 0 \r\n" +
               "            WHERE mp.InActive = 0 order by mp.Name asc ";
            }

            else
            {
                // Only mappings with Status = 1 for the caller's GUID qualify. The database-detail
                // join goes through the user's DbDetailId rather than the practice's.
                sQuery = "	select mup.PracticeId as Id,mup.PracticeId as Value, mp.Code + '-' + mp.Name as Label\r\n" +
       "    FROM dbo.MainUserPractices as mup WITH(NOLOCK)\r\n" +
       "    JOIN dbo.MainPractice as mp WITH(NOLOCK) ON mup.PracticeId = mp.Id AND mp.InActive = 0\r\n" +
       "    JOIN dbo.AspNetUsers as u WITH(NOLOCK) ON mup.UserId = u.Id \r\n" +
       "    JOIN dbo.MainDbDetail mdd WITH(NOLOCK) ON mdd.Id = u.DbDetailId  AND mdd.InActive = 0\r\n" +
        "\tJOIN dbo.MainClient mc WITH(NOLOCK) ON mc.Id = mp.ClientId AND mc.Inactive = 0\r\n" +
       "        WHERE mup.userId = @pUserId AND mup.Status = 1  \r\n" +
       "        order by mp.Name asc";
            }

            // The parameter is added whichever query was chosen.
            DynamicParameters parameters1 = new DynamicParameters();
            parameters1.Add("pUserId", UserGUId);
            var res = DapperUtility.FindAllForDropDownsMainPassingQuery(sQuery, parameters1);

            return res;
        }

        /// <summary>
        /// Inserts a successful-login row into the client context and returns its generated id.
        /// Both login times come from the application's local clock. An active HttpContext is
        /// needed for the host name and IP.
        /// </summary>
        public Int64 SaveUserLoginLog(string Email, long? practiceId)
        {
            var host = _contextaccessor.HttpContext.Request.Host.Value;
            var systemip = VC_CommonMethod.Model.CommonUtil.GetIP(_contextaccessor.HttpContext);
            var userlog = new UserLoginLog
            {
                username = Email,
                practiceid = practiceId,
                logindatetime = DateTime.Now,
                serverlogindatetime = DateTime.Now,
                systemip = systemip,
                hostname = host,
                isloginfail = false

            };
            _context_client.UserLoginLog.Add(userlog);
            // SaveChanges sends the insert and fills userlog.id with the generated key. Without it
            // the method would return the default id of 0.
            _context_client.SaveChanges();

            return userlog.id;
        }
        /// <summary>
        /// Maps each right value to a flag. The procedure runs only when userID is positive or
        /// emergency access is set. A null userID makes userID &gt; 0 false, so without emergency
        /// access the result is an empty dictionary.
        /// </summary>
        public Dictionary<string, bool> GetEHRUserRights(long? practiceID, long? userID, bool emergencyAccess, string contextName)
        {
            Dictionary<string, bool> userRights = new Dictionary<string, bool>();
            if (userID > 0 || emergencyAccess)
            {
                DynamicParameters parameters = new DynamicParameters();
                parameters.Add("@practiceId", practiceID, DbType.Int64, ParameterDirection.Input);
                // userID is a long? but is sent with DbType.String.
                parameters.Add("@userID", userID, DbType.String, ParameterDirection.Input);
                parameters.Add("@emergencyAccess", emergencyAccess, DbType.Boolean, ParameterDirection.Input);
                DataTable dtUserRights = CommonUtil.ToDataTable(DapperUtility.ExecuteDapperProcedureClient("SP_GetUserRights", parameters, _context_client));
                if (dtUserRights != null)
                {
                    foreach (DataRow dr in dtUserRights.Rows)
                    {
                        // A DBNull right value becomes the empty-string key.
                        var sRightValue = dr["value"] != DBNull.Value ? dr["value"].ToString() : "";
                        // The flag is true only when rightsInActive is present and false. For
                        // example, 0 gives true, 1 gives false, and DBNull gives false.
                        var isRightInactive = dr["rightsInActive"] != DBNull.Value ? Convert.ToBoolean(dr["rightsInActive"]) == false : false;
                        // The first row for a given value wins. Later rows with the same value are
                        // skipped even if their flag differs.
                        if (!userRights.ContainsKey(sRightValue))
                        {
                            userRights.Add(sRightValue, isRightInactive);
                        }

                    }
                }
            }

            return userRights;
        }
        #endregion

        /// <summary>
        /// Each part is a separate database call, run in this order. An exception in any of them
        /// propagates, and no partial result is returned.
        /// </summary>
        public ResponseModel GetUserInfo()
        {
            var loginInfo = GetLoginUserInfo();
            var usersLocation = GetUserLocations(TokenData);
            var practiceDetail = GetPracticeDetail(TokenData);
            // Only the DataModel of the lookup response is kept; its status and message are
            // dropped.
            var practiceProviders = _lookUpService.GetPracticeProviderList().DataModel;
            var practiceUsers = GetPracticeUsers(TokenData);
            var configInfo = getConfig();

            var data = new { loginInfo, usersLocation, practiceDetail, practiceProviders, practiceUsers, configInfo };
            return ResponseData.GetSuccessResponse(data, "");
        }
        /// <summary>
        /// Reads only the first row, by column position 0 to 4. The procedure's column order must
        /// therefore stay organization name, address 1, address 2, phone, fax. With no rows, every
        /// property keeps its default.
        /// </summary>
        private AppConfigInfo getConfig()
        {
            var parameters = new DynamicParameters();
            parameters.Add("@practiceID", TokenData.PracticeId, DbType.Int64, ParameterDirection.Input);
            DataTable dtConfig = CommonUtil.ToDataTable(DapperUtility.ExecuteDapperProcedureToListClient("SP_GetAppConfig", parameters, _context_client));
            var configs = new AppConfigInfo();
            if (dtConfig.Rows.Count > 0)
            {
                configs.OrganizationName = dtConfig.Rows[0][0].ToString();
                configs.Address1 = dtConfig.Rows[0][1].ToString();
                configs.Address2 = dtConfig.Rows[0][2].ToString();
                configs.Phone = dtConfig.Rows[0][3].ToString();
                configs.FaxNum = dtConfig.Rows[0][4].ToString();
            }
            return configs;
        }
        /// <summary>
        /// Chooses the query by the user's UserType. BILLING, PMS or BOTH use a main-database
        /// procedure, and EHR uses a client procedure driven by TokenData. Any other type, or none,
        /// leaves dt empty and returns a plain object.
        /// </summary>
        public object GetLoginUserInfo()
        {
            var Email = TokenData.UserEmail;
            // The same parameter list goes to whichever procedure runs.
            List<SqlParameter> Parameters = new List<SqlParameter>() {
                new SqlParameter("@Email",Email)
            };
            DataTable dt = new DataTable();
            DynamicParameters emailParameters = new DynamicParameters();
            emailParameters.Add("pEmail", Email);
            // The ?. operators make a missing user type compare as null instead of throwing.
            var sUserTypeResult = DapperUtility.ExecuteDapperQueryFirstOrDefaultMain<String>("SELECT UserType FROM dbo.AspNetUsers WHERE Email = @pEmail", emailParameters);
            if (sUserTypeResult?.ToUpper() == "BILLING" || sUserTypeResult?.ToUpper() == "PMS" || sUserTypeResult?.ToUpper() == "BOTH")
            {
                // PM user
                dt = CommonUtil.ExecStoreProcedureForMainDB("sp_getLoginUserInfoPMS", Parameters, CommonUtil.GetMainConnectionString());
            }
            else if (sUserTypeResult?.ToUpper() == "EHR")
            {
                // EHR User
                dt = CommonUtil.ExecStoreProcedure("sp_getLoginUserInfoEHR", Parameters, TokenData);
            }
            // With no data, callers get this empty object rather than null.
            dynamic userinfo = new Object();

            if (dt != null && dt.Rows.Count > 0)
            {
                // Each named column must exist in both procedures' results, or the DataRow indexer
                // throws. Values are raw database values, so DBNull can pass through.
                userinfo = new
                {
                    Isprovider = dt.Rows[0]["Isprovider"],
                    LocationId = dt.Rows[0]["LocationId"],
                    ProviderId = dt.Rows[0]["ProviderId"],
                    userEmail = dt.Rows[0]["userEmail"],
                    userTimeOut = dt.Rows[0]["userTimeOut"],
                    UserId = dt.Rows[0]["UserId"],
                    UserName = dt.Rows[0]["UserName"],
                    UserType = dt.Rows[0]["UserType"],
                    roleId = dt.Rows[0]["roleId"],
                    ERxId = dt.Rows[0]["ERxId"],
                    ERxEmail = dt.Rows[0]["ERxEmail"],
                    EncounterSettingId = dt.Rows[0]["EncounterSettingId"],
                    roleName = dt.Rows[0]["roleName"]

                };
            }
            return userinfo;
        }
        /// <summary>
        /// Runs the location procedure through the token-aware helper, filtered by the token's
        /// practice id.
        /// </summary>
        public DataTable GetUserLocations(TokenData tokenData)
        {
            var Param = new List<SqlParameter> {
        new SqlParameter("@pPracticeId", tokenData.PracticeId)
    };

            return VC_CommonMethod.Model.CommonUtil.ExecStoreProcedure("SP_GetUserLocations", Param, tokenData);
        }
        /// <summary>
        /// Reads the practice row from the main database and renames columns for the caller, for
        /// example zipCode becomes Zip. An empty result returns a plain object.
        /// </summary>
        public Object GetPracticeDetail(TokenData tokenData)
        {
            var connectionString = CommonUtil.GetMainConnectionString();
            List<SqlParameter> Parameters = new List<SqlParameter>() {
                new SqlParameter("@practiceId",tokenData.PracticeId)
            };
            DataTable dt = CommonUtil.ExecStoreProcedureForMainDB("SP_FindPracticeDetail", Parameters, connectionString);
            dynamic practiceDetail = new Object();

            if (dt != null && dt.Rows.Count > 0)
            {
                practiceDetail = new
                {
                    Id = dt.Rows[0]["id"],
                    Name = dt.Rows[0]["name"],
                    Address1 = dt.Rows[0]["address1"],
                    OfficePhoneNum = dt.Rows[0]["officePhoneNum"],
                    City = dt.Rows[0]["city"],
                    State = dt.Rows[0]["state"],
                    Zip = dt.Rows[0]["zipCode"],
                    DbDetailId = dt.Rows[0]["DbDetailId"],
                    ClientId = dt.Rows[0]["ClientId"],
                    IsPracticeRights = dt.Rows[0]["IsPracticeRights"]
                };
            }
            return practiceDetail;
        }
        /// <summary>
        /// Returns the practice's users from the main database as a DataTable; the practice id is
        /// read from the TokenData member.
        /// </summary>
        private DataTable GetPracticeUsers(TokenData tokenData)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@PracticeId", TokenData.PracticeId, DbType.Int64, ParameterDirection.Input);
            DataTable dt = CommonUtil.ToDataTable(DapperUtility.ExecuteDapperProcedureToListMain("SP_GetPracticeUsers", parameters));
            return dt;
        }
        /// <summary>
        /// Same pattern as GetUserLocations, but calls the provider procedure.
        /// </summary>
        public DataTable GetUserProviders(TokenData tokenData)
        {
            var Param = new List<SqlParameter> {
        new SqlParameter("@pPracticeId", tokenData.PracticeId)
    };

            return VC_CommonMethod.Model.CommonUtil.ExecStoreProcedure("SP_GetUserProviders", Param, tokenData);
        }
        public ResponseModel CheckIncompleteUser(CUserVM users)
        {

            string p_Query = "GetIncompleteUser";
            var parameters = new DynamicParameters();
            parameters.Add("@Email", users.Email, DbType.String, ParameterDirection.Input);
            // The output parameter allows up to 500 characters.
            parameters.Add("@Message", null, DbType.String, ParameterDirection.Output, 500);
            DapperUtility.ExecuteDapperProcedureMain<dynamic>(p_Query, parameters);
            // The output value can be read only after the procedure has executed.
            string sMessage = parameters.Get<string>("@Message");

            return ResponseData.SaveResponse(sMessage);
        }
        /// <summary>
        /// Sets both logout columns to the database server's SYSDATETIME, while login times came
        /// from the application clock. The long id is formatted into the SQL text. An unknown id
        /// updates no rows but still returns success.
        /// </summary>
        public ResponseModel UpdateServerLogoutTime(Int64 id)
        {

            string sQuery = $"update UserLoginLog set logoutdatetime=SYSDATETIME(),serverlogoutdatetime=SYSDATETIME() where id ={id}";
            DapperUtility.ExecuteDapperScalarClient(sQuery, _context_client);

            return ResponseData.SaveResponse("Data Saved Successfully");
        }




        /// <summary>
        /// Builds a WHERE fragment that the pagination procedure appends. It always starts with the
        /// caller's practice, and each recognized key adds a condition. CRITERIA does a prefix
        /// match on first name, last name or email. BLOCKEDUSER filters on the block flag. Other
        /// keys are ignored.
        /// </summary>
        public ResponseModel FindUsers(VMSearchCriteria SearchCriteria)
        {
            string whereClause = " AND mup.PracticeID =" + TokenData.PracticeId.ToString();

            if (SearchCriteria != null && SearchCriteria.Param_list != null && SearchCriteria.Param_list.Count > 0)
            {
                // These values are declared outside the loop, so a null list entry leaves the
                // previous pair in place and that pair is applied again.
                string sKeyName = "";
                string sKeyValue = "";
                for (int i = 0; i < SearchCriteria.Param_list.Count; i++)
                {
                    VMKeyValue objKeyValue = SearchCriteria.Param_list[i];
                    if (objKeyValue != null)
                    {
                        sKeyName = string.IsNullOrEmpty(objKeyValue.Key) ? "" : objKeyValue.Key;
                        sKeyValue = string.IsNullOrEmpty(objKeyValue.Value) ? "" : objKeyValue.Value;
                    }

                    if (sKeyName != "" && sKeyValue != "")
                    {
                        switch (sKeyName.ToUpper())
                        {
                            case "CRITERIA":
                                // Doubles single quotes so the value stays inside the SQL literal.
                                // For example, O'Neil becomes O''Neil and matches names starting
                                // with O'Neil.
                                string sSafeValue = sKeyValue.Replace("'", "''");
                                whereClause = whereClause + " and (u.firstName like'" + sSafeValue + "%' or  u.lastName like '" + sSafeValue + "%' " +
                                    "or u.Email like '" + sSafeValue + "%')";
                                break;
                            case "BLOCKEDUSER":
                                // The match is exact and case-sensitive, so "True" adds no
                                // condition.
                                if (sKeyValue == "true")
                                {
                                    whereClause = whereClause + " and isuserblock = 1";
                                }
                                if (sKeyValue == "false")
                                {
                                    whereClause = whereClause + " and isuserblock = 0";
                                }
                                break;
                            default:
                                break;
                        }

                    }
                }
            }
            // SearchCriteria is passed through even when null; paging and the final query are left
            // to the helper.
            var res = DapperUtility.ExecuteDapperProcedureForPaginationClient(SearchCriteria, "SP_FindAndSearchUser", _context_client, whereClause);
            return res;
        }



        /// <summary>
        /// Builds the login claims and signs them with HMAC-SHA256 using the JWT-Key setting. Any
        /// service that validates the token must use the same key, issuer and audience.
        /// </summary>
        private string GenerateLoginJwtToken(string sessionId, string Email, MainAuthIdentityCustom appUser, string appUserRole, string contextName, string Server, long? PracticeId, string PracticeCode)
        {

            // Holds the practice's Code, or "" when PracticeId is null or matches no practice. The
            // RandomKEY claim carries the id, and RandomKeyCode carries this code.
            String randomKey = _context_main.MainPractice.FirstOrDefault(p => p.Id == PracticeId)?.Code ?? "";
            List<Claim> authClaims = null;

            // The two claim lists differ only in the TEMP claim, which carries contextName and is
            // added in the else branch.
            if (contextName.IsNull())
            {
                authClaims = new List<Claim>
                         {
                         new Claim("email", Email),
                         new Claim(JwtRegisteredClaimNames.Jti, appUser.Id),
                          new Claim("UserId", appUser.UserId.ToString()),
                         new Claim("Role",appUserRole),
                         new Claim("UserName",appUser.UserName),
                         new Claim("STEMP",Server),
                         new Claim("LH",sessionId),
                         new Claim("RandomKEY",PracticeId.ToString()),
                          new Claim("UserEmail",Email),
                         new Claim("RandomKeyCode",randomKey),
                         new Claim("AppName","EHR-PMS"),
                         new Claim("IsAllowMultiplePractice",appUser.IsAllowMultiplePractice.ToString())
                        };
            }
            else
            {
                authClaims = new List<Claim>
                         {
                         new Claim("email", Email),
                         new Claim(JwtRegisteredClaimNames.Jti, appUser.Id),
                         new Claim("UserId", appUser.UserId.ToString()),
                         new Claim("Role",appUserRole),
                         new Claim("UserName",appUser.UserName),
                         new Claim("TEMP",contextName),
                         new Claim("STEMP",Server),
                         new Claim("LH",sessionId),
                        new Claim("RandomKEY",PracticeId.ToString()),
                         new Claim("UserEmail",Email),

                         new Claim("RandomKeyCode",randomKey),
                         new Claim("AppName","EHR-PMS"),
                         new Claim("IsAllowMultiplePractice",appUser.IsAllowMultiplePractice.ToString())
                        };
            }







            // The key bytes are the UTF-8 encoding of the configured JWT-Key string.
            var authSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_configuration["JWT-Key"]));
            var signCred = new SigningCredentials(authSigningKey, SecurityAlgorithms.HmacSha256);

            // JWT-Expiry is read as days from the local clock; for example, "1" gives 24 hours. A
            // missing setting converts to 0, so the token expires at issue time.
            var expiry = DateTime.Now.AddDays(Convert.ToDouble(_configuration["JWT-Expiry"]));

            var token = new JwtSecurityToken(
           issuer: _configuration["JWT-Issuer"],
           audience: _configuration["Audience"],
       expires: expiry,
           claims: authClaims,

           signingCredentials: signCred
            );
            // Serializes the token to its compact header.payload.signature form.
            return new JwtSecurityTokenHandler().WriteToken(token);
        }
        #region UpdateUser

        // Tree structure recursion function
        private List<GUserVM> Recursivefortree(List<GUserVM> nodes, string Email, GUserVM child = null)
        {
            // Skips any node whose ReportingTo is already in checkUser. A node starts a subtree
            // when its ReportingTo is empty or its Email equals the given email. Each subtree
            // RecursiveforNodes returns is added to types, and its ReportingTo is recorded, so
            // later nodes with the same ReportingTo are skipped.
            foreach (var node in nodes)
            {
                if (!checkUser.Contains(node.ReportingTo))
                {
                    GUserVM newVM = null;
                    if (node.ReportingTo == null || node.ReportingTo == "" || node.Email == Email)
                    {
                        newVM = RecursiveforNodes(nodes, node);
                        if (newVM != null)
                        {
                            types.Add(newVM);
                            checkUser.Add(newVM.ReportingTo);
                        }
                    }
                }
            }
            // Returns the types member, which also holds anything added before this call.
            return types;
        }
        #endregion
    }
}
