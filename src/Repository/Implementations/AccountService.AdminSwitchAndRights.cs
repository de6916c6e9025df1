/*
 * Handles two account tasks: building a user's module-rights map for a practice, and reissuing a
 * login token when an admin switches to another practice. The rights map starts from role-level
 * module rows, which are either role defaults or practice-specific role rights. User-specific rows
 * for that practice are then overlaid on them, and the result is keyed by module Value. The switch
 * checks that the user is linked to the target practice and that the practice and its database
 * record exist. It saves the new practice on the user, then builds, encrypts and Base64-encodes a
 * fresh token and logs the login.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dapper;
using Microsoft.EntityFrameworkCore;
using GartaTra.Repository.Abstractions;
using VC_BusinessAccessLayer.Models.Common;
using VC_BusinessAccessLayer.Models.MainDb;
using VC_CommonMethod.MiddelWare.ResponseData;
using VC_CommonMethod.Model;
using AppModuleTree = VC_BusinessAccessLayer.ViewModels.Common.VMAppModules.AppModuleTree;

namespace GartaTra.Repository.Implementations
{
    public partial class AccountService : IAccountService
    {
        #region Helper methods
        /// <summary>
        /// Returns module Value mapped to an enabled flag. Role rows are the base, and user rows
        /// can only remove an enabled module or, when the role has no rows at all, supply the whole
        /// set.
        /// </summary>
        private Dictionary<string, bool> GetPMSUserRightsNew(long paramShortUserId, string paramUserRoleName, long paramPracticeId)
        {
            var appModuleTree = new List<AppModuleTree>();
            Dictionary<string, bool> appUserRights = new Dictionary<string, bool>();
            var roleNameParameters = new DynamicParameters();
            roleNameParameters.Add("@RoleName", paramUserRoleName);
            string appRoleId = DapperUtility.ExecuteDapperQueryFirstOrDefaultMain<string>("SELECT Id FROM AspNetRoles WITH(NOLOCK) WHERE Name = @RoleName", roleNameParameters);
            // Whether this practice keeps its own per-role rights; it reads false when no active
            // practice row matches.
            var isPracticeRights = DapperUtility.ExecuteDapperQueryFirstOrDefaultMain<Boolean>($@"SELECT IsPracticeRights from MainPractice WITH(NOLOCK) WHERE Id = {paramPracticeId} and InActive = 0");
            string queryAllAppModules = "";
            string queryUserRights;
            var userRights = new List<AppModuleTree>();
            var roleIdParameters = new DynamicParameters();
            roleIdParameters.Add("@AppRoleId", appRoleId);
            // Role defaults are used when the practice has no per-practice rights, or for either
            // super role whatever the practice setting; all other roles read that practice's role
            // rights.
            if (!isPracticeRights || paramUserRoleName.ToUpper() == "SUPER ADMIN" || paramUserRoleName.ToUpper() == "SUPER USER")
            {
                queryAllAppModules = @"	SELECT am.Id as AppModuleID, am.Value, am.DisplayName as Text, am.ParentId, amDRR.IsActive as Status,  amDRR.RoleId as AppRoleId FROM GalmeLinCommon.dbo.AppModules am WITH(NOLOCK) 
                                            JOIN AppModulesDefaultRoleRights amDRR WITH(NOLOCK) ON amDRR.AppModuleId = am.Id AND amDRR.InActive = 0
                                            WHERE am.InActive = 0 AND  amDRR.RoleId = @AppRoleId ";
            }
            else
            {
                queryAllAppModules = $@"	SELECT am.Id as AppModuleId, am.Value, am.DisplayName as Text, am.ParentId, amPRR.IsActive as Status, amPRR.RoleId as AppRoleId FROM AppModulesPracticeRoleRights amPRR  WITH(NOLOCK) 
                                            JOIN GalmeLinCommon.dbo.AppModules am WITH(NOLOCK) ON amPRR.AppModuleId = am.Id AND amPRR.InActive = 0 
                                            WHERE am.InActive = 0 AND amPRR.PracticeId={paramPracticeId} AND amPRR.RoleId = @AppRoleId   ";


            }

            appModuleTree = DapperUtility.ExecuteDapperQueryToListMain<AppModuleTree>(queryAllAppModules, roleIdParameters);
            queryUserRights = $@"	SELECT aur.AppModuleId as AppModuleID, am.Value, am.DisplayName as Text, am.ParentId, aur.IsActive as Status, ur.RoleId as AppRoleId
                         FROM AppUserRights aur WITH(NOLOCK)   
                         JOIN GalmeLinCommon.dbo.AppModules am WITH(NOLOCK)  ON aur.AppModuleId = am.Id AND am.InActive = 0
                         JOIN AspNetUsers u on aur.userid = u.UserId  
                         JOIN AspNetUserRoles ur on u.Id = ur.UserId 
                            where ( aur.InActive = 0 AND  u.UserId = '{paramShortUserId}' and aur.PracticeId='{paramPracticeId}') ";

            userRights = DapperUtility.ExecuteDapperQueryToListMain<AppModuleTree>(queryUserRights);
            // With both lists filled, a user row with Status false removes a module the role
            // enables. For example, role row A=true with user row A=false drops A from the result.
            // A user row with Status true never adds or enables a module here.
            if (appModuleTree.Count > 0 && userRights.Count > 0)
            {
                // ToDictionary throws if the role query returns the same AppModuleID twice.
                var dictUserRights = appModuleTree.ToDictionary(d => d.AppModuleID);
                foreach (var userRight in userRights)
                {
                    if (dictUserRights.TryGetValue(userRight.AppModuleID, out var moduleRights))
                    {
                        // If user right status is false and module status is true, remove the module
                        if (!userRight.Status && moduleRights.Status)
                        {
                            appModuleTree.Remove(moduleRights);
                        }
                    }
                }
            }
            else if (appModuleTree.Count == 0 && userRights.Count > 0)
            {

                appModuleTree.AddRange(userRights.Where(c => c.Status == true).ToList());
            }

            // Modules whose role Status is false stay in the map as false. A repeated Value makes
            // ToDictionary throw.
            appUserRights = appModuleTree.ToDictionary(amd => amd.Value, amd => amd.Status);
            return appUserRights;
        }

        /// <summary>
        /// Moves the signed-in user to practice Id and returns a new encoded token for that
        /// practice.
        /// </summary>
        public ResponseModel SwitchPracticeForAdmin(long Id)
        {
            //this code perform when siteadmin switch practice
            var userEmail = TokenData.UserEmail;
            var role = TokenData.Role;
            MainAuthIdentityCustom appUser = _context_main.Users.Where(u => u.Email == userEmail).FirstOrDefault();
            string loginUserId = appUser.Id;
            // A link between the user and the practice is required; without one the generic error
            // at the end is returned.
            var mainUserPractice = _context_main.MainUserPractices.Where(mup => mup.UserId == loginUserId && mup.PracticeId == Id).FirstOrDefault();
            if (mainUserPractice != null)
            {
                var mainPractice = _context_main.MainPractice.Where(mp => mp.Id == Id && mp.InActive == false).FirstOrDefault();
                if (mainPractice == null)
                {
                    return ResponseData.ErrorResponse(null, "Practice not Exist");
                }
                var mainDbDetail = _context_main.MainDbDetail.Where(md => md.Id == mainPractice.DbDetailId).FirstOrDefault();
                if (mainDbDetail == null)
                {
                    return ResponseData.ErrorResponse(null, "Db not Exist");
                }
                // The user's practice and database are saved before the token is built, so the
                // stored user and the new token point at the same practice.
                appUser.PracticeId = Id;
                appUser.DbDetailId = mainPractice.DbDetailId;
                _context_main.Entry(appUser).State = EntityState.Modified;
                _context_main.SaveChanges();
                // Blocks on the async role lookup. It falls back to "None" when the user has no
                // role and throws if the user has more than one.
                var roleName = _userManager.GetRolesAsync(appUser).Result.SingleOrDefault() ?? "None";
                // Each switch starts a new session id for the token.
                var sessionId = Guid.NewGuid().ToString();
                var token = GenerateLoginJwtToken(sessionId, userEmail, appUser, roleName, mainDbDetail.ContextName, mainDbDetail.Server, Id, mainPractice.Code);
                // The token is encrypted with the configured key first, and the encrypted string
                // is then Base64-encoded from its UTF-8 bytes.
                token = Encrypt.EncryptString(token, _configuration["KeySettings:Pass"]);
                byte[] bytes = Encoding.UTF8.GetBytes(token);
                var encodedToken = Convert.ToBase64String(bytes);
                // The login log records the newly assigned practice.
                SaveUserLoginLog(appUser.Email, appUser.PracticeId);
                var _userLoginResponse = new { token = encodedToken };
                return ResponseData.GetSuccessResponse(_userLoginResponse, "");
            }
            return ResponseData.ErrorResponse(Id, "Unexpected Error Occurred. Contact GalmeLin.");
        }
        #endregion
    }
}
