/*
 * Handles account tasks against the main database. These are registration lookups, role lists,
 * supervisor and user searches, token re-issue and refresh, rights after a refresh, and password
 * reset and change. Most methods take the caller's role, email, id, context and practice from
 * TokenData, not from parameters. Reads go through Dapper helpers, stored procedures or inline SQL
 * on the main connection. Passwords go through the Identity UserManager, and status fields are
 * then saved via the main EF context. Both password paths run IsPasswordAccepted before
 * RemovePasswordAsync, so the remove-then-add pair only starts for a password the validators
 * accept.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Mail;
using System.Security.Claims;
using System.Text;
using VC_CommonMethod.Model;
using VC_BusinessAccessLayer.Models.Common;
using VC_BusinessAccessLayer.Models.ClinicDb;
using VC_BusinessAccessLayer.Models.MainDb;
using VC_BusinessAccessLayer.ViewModel.Users;
using VC_BusinessAccessLayer.ViewModels.Common;
using VC_BusinessAccessLayer.ViewModels.Users;
using VC_DataAccessLayer;
using GartaTra.Repository.Abstractions;
using VC_CommonMethod.MiddelWare.ResponseData;
using VC_CommonMethod.ViewModels.VMUser;
using Dapper;
using ExtensionMethods = VC_CommonMethod.Model.ExtensionMethods;
using Microsoft.Extensions.Configuration;
using System.Data.SqlClient;
using Microsoft.AspNetCore.Http;
using System.Data;

namespace GartaTra.Repository.Implementations
{
    public partial class AccountService : IAccountService
    {
        #region Methods

        /// <summary>
        /// Turns a flat list into a reporting tree. Each node gets as SubUsers every entry whose
        /// ReportingTo equals its Email, and the method recurses into each child. The list entries
        /// are changed in place, so the tree and the flat list share the same objects. The given
        /// node is returned on every path.
        /// </summary>
        private GUserVM RecursiveforNodes(List<GUserVM> nodes, GUserVM node)
        {
            var subUsers = nodes.Where(w => w.ReportingTo == node.Email).ToList();
            if (subUsers != null && subUsers.Count > 0)
            {
                node.SubUsers = subUsers;

                foreach (var subUser in subUsers)
                {
                    // Adds the parent's email to the class-level checkUser collection once per
                    // child visited, so its contents build up across calls.
                    checkUser.Add(subUser.ReportingTo);
                    var subNode = RecursiveforNodes(nodes, subUser);
                    if (subNode is null)
                        return node;
                    subNode = RecursiveforNodes(nodes, subUser);
                }
            }
            else
            {
                // A leaf has no direct reports and keeps its existing SubUsers value.
                return node;
            }

            return node;
        }

        /// <summary>
        /// Loads the registration form lookups in one round trip. The stored procedure takes the
        /// caller's role and returns three result sets: roles, teams and designations.
        /// </summary>
        public ResponseModel GetRegisterUserProfile()
        {
            string rolename = TokenData.Role;
            // A token without a role gets an error before any connection is opened.
            if (rolename is null)
            {
                return ResponseData.ErrorResponse(null, "Role Name is not provided.");
            }
            var roleVM = new VmRegisterUserProfile();
            // The connection and the grid reader are both disposed at the end of their using
            // scopes, so all three result sets must be read inside the inner block.
            using var connection = new SqlConnection(CommonUtil.GetMainConnectionString());
            using (var multi = connection.QueryMultiple("GetRegisterUserProfile",
                                                           new DynamicParameters(new Dictionary<string, object?>() {
                                                                { "@RoleName", rolename }}), null, null, CommandType.StoredProcedure))
            {
                // Read calls consume result sets in order, so these three lines must follow the
                // procedure's output order: roles first, then teams, then designations.
                roleVM.Roles = multi.Read<VmAllRoles>().ToList();
                roleVM.Teams = multi.Read<VmNameId>().ToList();
                roleVM.Designations = multi.Read<VmNameId>().ToList();
            }

            return ResponseData.FoundSuccessResponse(roleVM);
        }

        /// <summary>
        /// Returns the role list the procedure gives for the caller's role, as untyped objects that
        /// pass straight into the response.
        /// </summary>
        public ResponseModel GetAllRoles()
        {
            string rolename = TokenData.Role;
            if (rolename is null)
            {
                return ResponseData.ErrorResponse(null, "Role Name is not provided.");
            }
            var dC = new DynamicParameters(new Dictionary<string, object?>() {
                                                                { "@RoleName", rolename }});

            var res = DapperUtility.ExecuteDapperProcedureMain<object>("Sp_GetAllRoles", dC);
            return ResponseData.FoundSuccessResponse(res);
        }

        /// <summary>
        /// Re-issues a token from an existing one. If the user's stored practice still equals the
        /// RandomKEY claim, it re-signs the same claims with a new expiry. Otherwise it builds a
        /// full login token for the user's current practice. Each Single call throws if its claim
        /// is missing or appears more than once.
        /// </summary>
        private string GenerateNewJwtToken(JwtSecurityToken jwtToken, string jwtKey, string jwtExpiry)
        {
            // RandomKEY holds a practice id, so it is parsed as Int64; a non-numeric value throws
            // FormatException here.
            var tTempKey = Convert.ToInt64(jwtToken.Claims.Single(x => x.Type.Equals("RandomKEY", StringComparison.InvariantCultureIgnoreCase)).Value);
            var tStempKey = jwtToken.Claims.Single(x => x.Type.Equals("STEMP", StringComparison.InvariantCultureIgnoreCase)).Value;
            var email = jwtToken.Claims.Single(x => x.Type.Equals("UserEmail", StringComparison.InvariantCultureIgnoreCase)).Value;
            var fullname = jwtToken.Claims.Single(x => x.Type.Equals("UserName", StringComparison.InvariantCultureIgnoreCase)).Value;
            var sub = jwtToken.Claims.Single(x => x.Type.Equals("UserId", StringComparison.InvariantCultureIgnoreCase)).Value;
            var userId = jwtToken.Claims.Single(x => x.Type.Equals("jti", StringComparison.InvariantCultureIgnoreCase)).Value;
            var tempKey = jwtToken.Claims.Single(x => x.Type.Equals("TEMP", StringComparison.InvariantCultureIgnoreCase)).Value;
            var role = jwtToken.Claims.Single(x => x.Type.Equals("Role", StringComparison.InvariantCultureIgnoreCase)).Value;
            var licenseHolder = jwtToken.Claims.Single(x => x.Type.Equals("LH", StringComparison.InvariantCultureIgnoreCase)).Value;
            var randomKeyCode = jwtToken.Claims.Single(x => x.Type.Equals("RandomKeyCode", StringComparison.InvariantCultureIgnoreCase)).Value;
            var isAllowMultiplePractice = jwtToken.Claims.Single(x => x.Type.Equals("IsAllowMultiplePractice", StringComparison.InvariantCultureIgnoreCase)).Value;
            List<Claim>? claims = null;
            // For a long, FirstOrDefault gives 0 when no row matches the email, so a token with
            // RandomKEY 0 would then take the same-practice branch.
            var UserPracticeId = DapperUtility.ExecuteDapperQueryFirstOrDefaultMain<long>("select PracticeId from GalmeLin.dbo.AspNetUsers where Email = @Email", new DynamicParameters(new { Email = email }));
            // Equal ids mean the practice has not changed since the token was issued, so the
            // claims can be carried over as they are.
            if (UserPracticeId == tTempKey)
            {
                // The two claim lists differ only in the TEMP claim, which is left out when
                // ExtensionMethods.IsNull reports tempKey as null.
                if (ExtensionMethods.IsNull(tempKey))
                {
                    claims = new List<Claim>()
                    {
                        new Claim("email", email),
                        new Claim("jti", userId),
                        new Claim("UserId", sub),
                        new Claim("Role",role),
                        new Claim("UserGUID", userId),
                        new Claim("UserName", fullname),
                        new Claim("STEMP", tStempKey),
                        new Claim("LH", licenseHolder),
                        new Claim("RandomKEY", tTempKey.ToString()),
                        new Claim("UserEmail", email),
                        new Claim("RandomKeyCode", randomKeyCode),
                        new Claim("AppName", "EHR-PMS"),
                        new Claim("IsAllowMultiplePractice",isAllowMultiplePractice.ToString())
                    };
                }
                else
                {
                    claims = new List<Claim>()
                    {
                        new Claim("email", email),
                        new Claim("jti", userId),
                        new Claim("UserId", sub),
                        new Claim("Role",role),
                        new Claim("UserGUID", userId),
                        new Claim("UserName", fullname),
                        new Claim("TEMP", tempKey),
                        new Claim("STEMP", tStempKey),
                        new Claim("LH", licenseHolder),
                        new Claim("RandomKEY", tTempKey.ToString()),
                        new Claim("UserEmail", email),
                        new Claim("RandomKeyCode", randomKeyCode),
                        new Claim("AppName", "EHR-PMS"),
                        new Claim("IsAllowMultiplePractice",isAllowMultiplePractice.ToString()),
                    };
                }

                // The signing key is the UTF-8 bytes of jwtKey, used with HMAC-SHA256, so tokens
                // only validate where the same key string is configured.
                var signIn = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey));
                var signinCredential = new SigningCredentials(signIn, SecurityAlgorithms.HmacSha256);
                var expiry = DateTime.Now;
                // jwtExpiry is a day count, so "7" gives now plus seven days. It is parsed with
                // the current culture, and a non-numeric value throws.
                var expiryTime = expiry.AddDays(Convert.ToDouble(jwtExpiry));
                // Issuer and the first audience are copied from the old token; First throws if it
                // has no audience. A null notBefore means the token is valid at once.
                var securityToken = new JwtSecurityToken(jwtToken.Issuer, jwtToken.Audiences.First(), claims, null, expiryTime, signinCredential);
                return new JwtSecurityTokenHandler().WriteToken(securityToken);
            }
            else
            {
                // The practice changed, so the full user row is loaded to build a new login token
                // from scratch.
                var PracticeUser = DapperUtility.ExecuteDapperQueryFirstOrDefaultMain<MainAuthIdentityCustom>("select * from GalmeLin.dbo.AspNetUsers where Email = @Email", new DynamicParameters(new { Email = email }));
                #region Query
                // Only active database details and active practices match. The mp.id condition in
                // WHERE removes rows where the left join found no practice.
                string queryAllDBConnectionDetail = $" SELECT  mdd.Id as DbDetailId, mdd.Server, mdd.ContextName, mp.id as practiceId, mp.Code as PracticeCode FROM dbo.MainDbDetail mdd LEFT JOIN dbo.MainPractice mp ON mp.DbDetailId = mdd.id AND mp.InActive = 0 WHERE mdd.InActive = 0 AND mp.id = {UserPracticeId} ; ";

                #endregion Query
                PracticeDataWithDbId dbConnectionList = DapperUtility.ExecuteDapperQueryFirstOrDefaultMain<PracticeDataWithDbId>(queryAllDBConnectionDetail);
                // Result blocks until the role lookup finishes. SingleOrDefault throws if the user
                // has more than one role and gives "None" when there is none.
                var roles = _userManager.GetRolesAsync(PracticeUser).Result.SingleOrDefault() ?? "None";
                var refreshToken = Guid.NewGuid().ToString();
                // A new Guid becomes the refresh token. This branch returns
                // GenerateLoginJwtToken's string as is, without the encryption RefreshToken
                // applies.
                var tokenObj = GenerateLoginJwtToken(refreshToken, email, PracticeUser, roles, dbConnectionList.ContextName, dbConnectionList.Server, dbConnectionList.PracticeId, dbConnectionList.PracticeCode.ToString());
                return tokenObj;
            }
        }

        /// <summary>
        /// Lists supervisors for a role, optionally narrowed to a team and designation. The listed
        /// top roles are refused, compared case-insensitively after ToUpper.
        /// </summary>
        public ResponseModel FindRoleTeamSupervisors(CRoleManager cRoleManager)
        {
            var role = cRoleManager.Role.ToUpper();
            if (role == "SUPER ADMIN" || role == "ADMIN" || role == "SUPER USER" || role == "SENIOR MANAGER" || role == "CLIENT ADMIN")
            {
                return ResponseData.ErrorResponse(cRoleManager, "Not allowed to see higher supervisors.");
            }

            var whereStatement = "";
            // Null and 0 both mean no filter. For example, TeamId 4 with DesignationId 0 yields "
            // AND u.TeamId = 4 " and nothing for designation.
            if (cRoleManager.TeamId is not null && cRoleManager.TeamId != 0)
                whereStatement += $" AND u.TeamId = {cRoleManager.TeamId}  ";
            if (cRoleManager.DesignationId is not null && cRoleManager.DesignationId != 0)
                whereStatement += $" AND u.DesignationId = {cRoleManager.DesignationId}  ";

            var param = new DynamicParameters();
            param.Add("@roleName", cRoleManager.Role);
            // The procedure receives the filter as a text fragment to append to its own query, so
            // the fragment must start with AND.
            param.Add("@whereStatement", whereStatement);

            var result = DapperUtility.ExecuteDapperProcedureMain<GRoleManager>("SP_FindRoleTeamSupervisors", param);
            return ResponseData.FoundSuccessResponse(result);
        }

        #region Methods for find Billing users

        /// <summary>
        /// Builds a WHERE clause from the search key/value pairs and runs the paginated billing
        /// user procedure. Unknown keys, empty keys and empty values add nothing.
        /// </summary>
        public ResponseModel FindBillingUsers(VMSearchCriteria SearchCriteria)
        {
            // "1=1" lets every filter be appended with a leading "and" whether or not one came
            // before it.
            string whereClause = " Where 1=1 ";

            if (SearchCriteria is not null && SearchCriteria.Param_list is not null && SearchCriteria.Param_list.Count > 0)
            {
                string key = "";
                string val = "";
                for (int i = 0; i < SearchCriteria.Param_list.Count; i++)
                {
                    VMKeyValue keyValue = SearchCriteria.Param_list[i];
                    if (keyValue != null)
                    {
                        key = string.IsNullOrEmpty(keyValue.Key) ? "" : keyValue.Key;
                        // Single quotes are doubled for the SQL literal, so O'Neil becomes
                        // O''Neil.
                        val = string.IsNullOrEmpty(keyValue.Value) ? "" : keyValue.Value.Replace("'", "''");
                    }
                    if (key != "" && val != "")
                    {
                        // Keys match case-insensitively, so "email" and "EMAIL" take the same
                        // case.
                        switch (key.ToUpper())
                        {
                            case "CRITERIA":
                                // CRITERIA is a prefix match: "jo" finds first names, last names
                                // or emails starting with "jo".
                                whereClause = whereClause + " and (u.firstName like'" + val + "%' or  u.lastName like '" + val + "%' or u.Email like '" + val + "%')";
                                break;
                            case "USERTYPE":
                                {
                                    // BOTH adds no user type filter, so both types are returned.
                                    if (val.ToUpper() != "BOTH")
                                    {
                                        whereClause = whereClause + " and (u.UserType = '" + val + "' )";
                                    }
                                }
                                break;
                            case "NAME":
                                // NAME matches anywhere in "first last", so "n S" matches "John
                                // Smith".
                                whereClause = whereClause + " and (u.firstName  +' '+ u.lastName like '%" + val + "%' )";
                                break;
                            case "EMAIL":
                                whereClause = whereClause + " and u.Email like '%" + val + "%' ";
                                break;
                            case "DBDETAILID":
                                // Non-numeric ids are skipped instead of added, so "abc" leaves
                                // the clause unchanged.
                                if (long.TryParse(val, out var dbDetailId))
                                    whereClause = whereClause + " and u.DbDetailId = " + dbDetailId;
                                break;
                            case "TEAMID":
                                if (long.TryParse(val, out var teamId))
                                    whereClause = whereClause + " and u.TeamId = " + teamId;
                                break;
                            case "BLOCKEDUSER":
                                {
                                    // Only the exact lowercase strings "true" and "false" filter;
                                    // "True" or "1" adds nothing.
                                    if (val == "true")
                                        whereClause += " and isuserblock = 1";
                                    if (val == "false")
                                        whereClause += " and isuserblock = 0";
                                }
                                break;
                        }
                    }
                }
            }

            // The whole SearchCriteria goes along for paging. The helper's result is returned as
            // it is.
            var billingUsers = DapperUtility.ExecuteDapperProcedureForPaginationMain(SearchCriteria, "SP_FindBillingUser", whereClause, null);
            return billingUsers;

        }
        #endregion

        /// <summary>
        /// Sends a search to the matching finder by its USERTYPE entry: EHR goes to FindUsers, and
        /// BILLING, PMS and BOTH go to FindBillingUsers. With no USERTYPE entry, or another value,
        /// an empty ResponseModel is returned. If several USERTYPE entries exist, the last one's
        /// result wins.
        /// </summary>
        public ResponseModel FindGalmeLinUsers(VMSearchCriteria SearchCriteria)
        {
            var response = new ResponseModel();
            if (SearchCriteria.Param_list is not null && SearchCriteria.Param_list.Count > 0)
            {
                string key = "";
                string val = "";
                for (int i = 0; i < SearchCriteria.Param_list.Count; i++)
                {
                    VMKeyValue keyValue = SearchCriteria.Param_list[i];
                    if (keyValue != null)
                    {
                        key = string.IsNullOrEmpty(keyValue.Key) ? "" : keyValue.Key.ToUpper();
                        // Values are upper-cased only for this dispatch; SearchCriteria is passed
                        // on unchanged, so the finder sees the original text.
                        val = string.IsNullOrEmpty(keyValue.Value) ? "" : keyValue.Value.ToUpper();
                    }
                    if (key != "" && val != "")
                    {
                        switch (key)
                        {
                            case "USERTYPE":
                                {
                                    switch (val.ToUpper())
                                    {
                                        case "EHR":
                                            response = FindUsers(SearchCriteria);
                                            break;
                                        case "BILLING":
                                        case "PMS":
                                            response = FindBillingUsers(SearchCriteria);
                                            break;
                                        case "BOTH":
                                            // FindBillingUsers treats BOTH as no user type filter,
                                            // so this case returns users of both types.
                                            response = FindBillingUsers(SearchCriteria);
                                            break;
                                    }
                                }
                                break;
                        }
                    }
                }
            }

            return response;
        }

        #endregion
        #region RefreshToken

        /// <summary>
        /// Issues a new login token for the email in the current token, using the user's stored
        /// practice and database details. The token is encrypted with the KeySettings:Pass setting
        /// and then Base64-encoded.
        /// </summary>
        public ResponseModel RefreshToken()
        {
            var email = TokenData.UserEmail;
            var user = DapperUtility.ExecuteDapperQueryFirstOrDefaultMain<MainAuthIdentityCustom>("select * from GalmeLin.dbo.AspNetUsers where Email = @Email", new DynamicParameters(new { Email = email }));
            #region Query
            string queryAllDBConnectionDetail = $" SELECT  mdd.Id as DbDetailId, mdd.Server, mdd.ContextName, mp.id as practiceId, mp.Code as PracticeCode FROM dbo.MainDbDetail mdd LEFT JOIN dbo.MainPractice mp ON mp.DbDetailId = mdd.id AND mp.InActive = 0 WHERE mdd.InActive = 0 AND mp.id = @PracticeId ; ";

            #endregion Query
            // The anonymous property name PracticeId binds to @PracticeId in the query.
            PracticeDataWithDbId dbConnectionList = DapperUtility.ExecuteDapperQueryFirstOrDefaultMain<PracticeDataWithDbId>(queryAllDBConnectionDetail, new DynamicParameters(new { user.PracticeId }));
            // No active practice or database row for the user gives NotFound instead of a token.
            if (dbConnectionList == null)
            {
                return ResponseData.NotFoundResponse("No practices Found");
            }
            var roles = _userManager.GetRolesAsync(user).Result.SingleOrDefault() ?? "None";
            var refreshToken = Guid.NewGuid().ToString();
            var tokenObj = GenerateLoginJwtToken(refreshToken, email, user, roles, dbConnectionList.ContextName, dbConnectionList.Server, dbConnectionList.PracticeId, dbConnectionList.PracticeCode.ToString());
            // The encrypted string is Base64-encoded again over its UTF-8 bytes, so clients must
            // decode Base64 before decrypting.
            tokenObj = Encrypt.EncryptString(tokenObj, _configuration["KeySettings:Pass"]);
            var bytes = System.Text.Encoding.UTF8.GetBytes(tokenObj);
            var token= Convert.ToBase64String(bytes);
            return ResponseData.GetSuccessResponse(new { token });
        }
        /// <summary>
        /// Rebuilds the caller's rights map from token data after a refresh. The user type read
        /// from AspNetUsers picks the rights source.
        /// </summary>
        public ResponseModel GetUserRightsAfterRefresh()
        {
            var email = TokenData.UserEmail;
            var id = TokenData.UserId;
            var role = TokenData.Role;
            var contextName = TokenData.ContextName;
            var practiceId = TokenData.PracticeId;
            var UserType=DapperUtility.ExecuteDapperQueryFirstOrDefaultMain<string>("SELECT UserType From AspNetUsers WHERE Email = @Email", new DynamicParameters(new { Email = email }));
            // Only "EHR", in any case, uses the EHR rights. Any other value, or no row at all,
            // falls to the PMS rights lookup.
            Dictionary<string, bool>? RightObj = UserType?.ToUpper() == "EHR" ? GetEHRUserRights(practiceId, id, false, contextName) : GetPMSUserRightsNew(id, role, practiceId);
            var data = new { RightObj };
            return ResponseData.GetSuccessResponse(data);
        }
        #endregion
        #region Reset Password

        /// <summary>
        /// Resets a forgotten password from an emailed token. The new password comes AES-encrypted
        /// from the client and is decrypted before use. Success also clears the user's block and
        /// login attempt state.
        /// </summary>
        public async Task<ResponseModel> ResetPassword(CResetPass cResetPass)
        {
            var NewPassword = AESEncrytDecrypt.DecryptStringAES(cResetPass.NewPassword);

            var user = await _userManager.FindByEmailAsync(cResetPass.Email);

            if (user is not null)
            {
                // The token from the reset link must be this user's and unspent, and the new
                // password must pass identity's rules before the old one is removed.
                if (!await _userManager.VerifyUserTokenAsync(user, _userManager.Options.Tokens.PasswordResetTokenProvider, UserManager<MainAuthIdentityCustom>.ResetPasswordTokenPurpose, cResetPass.Token ?? "") || !await IsPasswordAccepted(user, NewPassword))
                {
                    return ResponseData.NotFoundResponse("Password reset failed.");
                }
                // Identity has no single set-password call for an existing hash, so the old hash
                // is removed and the new one added. Validation already ran, which keeps
                // AddPasswordAsync from failing on policy.
                var removePwdResult = await _userManager.RemovePasswordAsync(user);
                if (removePwdResult.Succeeded)
                {
                    var result = await _userManager.AddPasswordAsync(user, NewPassword);
                    if (result.Succeeded)
                    {
                        // A successful reset counts as a password change and unblocks the account:
                        // it clears the block flag, attempt count and note, and sets the change
                        // date.
                        user.FirstChangePassStatus = true;
                        user.LastChangePassDate = DateTime.Now;
                        user.IsUserBlock = false;
                        user.LogInAttempts = 0;
                        user.BlockNote = "";
                        // Marking the entity Modified writes all its columns, including the fields
                        // changed above, in one save.
                        _context_main.Entry(user).State = EntityState.Modified;
                        await _context_main.SaveChangesAsync();
                    }
                    else
                    {
                        return ResponseData.NotFoundResponse("Password reset failed.");
                    }
                }
                else
                {
                    return ResponseData.NotFoundResponse("Password reset failed.");
                }

            }
            else
            {
                return ResponseData.NotFoundResponse("User Not Found");
            }

            return ResponseData.FoundSuccessResponse("Password Successfully Updated");

        }

        /// <summary>
        /// Changes a known password: both passwords arrive AES-encrypted and are decrypted first.
        /// The old one is checked by sign-in before replacement, and blocked users are refused with
        /// their stored BlockNote.
        /// </summary>
        public async Task<ResponseModel> ChangePassword(CChangePass cChangePass)
        {
            var NewPassword = AESEncrytDecrypt.DecryptStringAES(cChangePass.NewPassword);
            var OldPassword = AESEncrytDecrypt.DecryptStringAES(cChangePass.OldPassword);

            var user = await _userManager.FindByEmailAsync(cChangePass.Email);

            if (user is not null)
            {

                if (user.IsUserBlockByAdmin || user.IsUserBlock)
                {
                    return ResponseData.ErrorResponse(cChangePass, user.BlockNote);
                }
                // isPersistent false and lockoutOnFailure false mean a wrong old password does not
                // add to Identity's lockout count. On success the sign-in manager also signs the
                // user in.
                var res = await _signInManager.PasswordSignInAsync(cChangePass.Email, OldPassword, false, false);
                if (res.Succeeded)
                {
                    // The new password is validated before RemovePasswordAsync, so a rejected one
                    // leaves the old password working.
                    if (!await IsPasswordAccepted(user, NewPassword))
                    {
                        return ResponseData.NotFoundResponse("Password reset failed.");
                    }
                    var removePwdResult = await _userManager.RemovePasswordAsync(user);
                    if (removePwdResult.Succeeded)
                    {
                        var result = await _userManager.AddPasswordAsync(user, NewPassword);
                        if (result.Succeeded)
                        {
                            // Same post-change state as a reset: marked changed, change date set,
                            // block and attempt counters cleared.
                            user.FirstChangePassStatus = true;
                            user.LastChangePassDate = DateTime.Now;
                            user.IsUserBlock = false;
                            user.LogInAttempts = 0;
                            user.BlockNote = "";
                            _context_main.Entry(user).State = EntityState.Modified;
                            await _context_main.SaveChangesAsync();
                        }
                        else
                        {
                            return ResponseData.NotFoundResponse("Password reset failed.");
                        }
                    }
                    else
                    {
                        return ResponseData.NotFoundResponse("Password reset failed.");
                    }
                }
                else
                {
                    return ResponseData.NotFoundResponse("Please send Correct Old Password.");
                }
            }
            else
            {
                return ResponseData.NotFoundResponse("User Not Found");
            }

            return ResponseData.FoundSuccessResponse("Password Successfully Updated");

        }

        // Runs identity's password validators, so a rejected new password is refused while the
        // old one is still in place.
        private async Task<bool> IsPasswordAccepted(MainAuthIdentityCustom user, string password)
        {
            // Checks the password against each validator registered with the user manager and
            // stops at the first failure. With no validators registered, every password is
            // accepted.
            foreach (var validator in _userManager.PasswordValidators)
            {
                if (!(await validator.ValidateAsync(_userManager, user, password)).Succeeded)
                {
                    return false;
                }
            }
            return true;
        }
        #endregion 
    }
}
