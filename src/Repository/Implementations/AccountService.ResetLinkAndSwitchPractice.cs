/*
 * Handles three account flows for a user named by email or by the current token. A password reset
 * request looks the user up by email, wraps identity's reset token in an encrypt-then-base64
 * encoding, and mails an HTML link using SMTP settings chosen by the IsStagingEmail flag.
 * Switching practice checks that the user is linked to an active practice that has a database
 * record. It then saves the new practice and database on the user row and returns a fresh encoded
 * token, a login log id and a rights map. PMS rights come from role rights, default or
 * practice-specific, which per-user rows then trim or replace.
 */
using Dapper;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using VC_BusinessAccessLayer.Models;
using VC_BusinessAccessLayer.Models.Common;
using VC_BusinessAccessLayer.Models.MainDb;
using VC_BusinessAccessLayer.Models.MainDb.AppModules;
using VC_BusinessAccessLayer.ViewModels.Common;
using VC_BusinessAccessLayer.ViewModels.Main;
using VC_CommonMethod.MiddelWare.ResponseData;
using VC_CommonMethod.Model;
using VC_DataAccessLayer;
using Microsoft.AspNetCore.Mvc;
using GartaTra.Repository.Abstractions;
using System.Net.Mail;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using System.IdentityModel.Tokens.Jwt;
using System.Data.Common;
using Microsoft.VisualBasic;
using Microsoft.AspNetCore.Mvc.Filters;

namespace GartaTra.Repository.Implementations
{
    public partial class AccountService : IAccountService
    {
        public ResponseModel SendPasswordResetLink(string emailTo)
        {

            // SingleOrDefault throws when two users share the email, so an unknown address gets
            // the error response but a duplicated one raises an exception.
            var appUser = _userManager.Users.SingleOrDefault(m => m.Email == emailTo);
            if (appUser == null)
                return ResponseData.ErrorResponse(emailTo, "Please Enter Valid Email Address !");

            // The link carries identity's password reset token, good for ResetPassword of this user
            // only and spent once the password changes; it signs nobody in.
            var token = _userManager.GeneratePasswordResetTokenAsync(appUser).Result;

            #region Bind Url
            // The token is encrypted with the KeySettings:Pass key, and the cipher text's UTF-8
            // bytes are then base64-encoded. Whoever reads the link must base64-decode first and
            // then decrypt with the same key to get back a token ResetPassword accepts.
            token = Encrypt.EncryptString(token, _configuration["KeySettings:Pass"]);
            byte[] encodeTokenByte = System.Text.Encoding.UTF8.GetBytes(token);
            token = Convert.ToBase64String(encodeTokenByte);

            string frontendUrl = "";
            string subject = "";
            string body = "";
            string Host = "";
            string Port = "";
            string From = "";
            string UserName = "";
            string FromPassword = "";
            // Only the exact, case-sensitive value YES selects the Staging settings; any other
            // value, or a missing key (null), falls through to Live.
            string IsStagingEmail = _configuration["IsStagingEmail"];
            if(IsStagingEmail == "YES")
            {
                frontendUrl = _configuration["EmailSettings:Staging:frontendUrl"];
                 // The encoded token and the address are appended directly to frontendUrl, so the
                 // configured URL must end where the token value begins.
                 string linkUrl = "<a href='" + frontendUrl + token + "&&emailTo=" + emailTo + "'>Reset Password</a>";
                 subject = "Your changed password";
                 body = "<b>Please find the Password Reset Link. </b><br/>" + linkUrl;
                 Host = _configuration["EmailSettings:Staging:Host"];
                 Port = _configuration["EmailSettings:Staging:Port"];
                 From = _configuration["EmailSettings:Staging:FromEmail"];
                 // The sender address doubles as the SMTP user name.
                 UserName = _configuration["EmailSettings:Staging:FromEmail"];
                 FromPassword = _configuration["EmailSettings:Staging:FromPassword"];
            }
            else
            {
                frontendUrl = _configuration["EmailSettings:Live:frontendUrl"];
                 string linkUrl = "<a href='" + frontendUrl + token + "&&emailTo=" + emailTo + "'>Reset Password</a>";
                 subject = "Your changed password";
                 body = "<b>Please find the Password Reset Link. </b><br/>" + linkUrl;
                 Host = _configuration["EmailSettings:Live:Host"];
                 Port = _configuration["EmailSettings:Live:Port"];
                 From = _configuration["EmailSettings:Live:FromEmail"];
                 UserName = _configuration["EmailSettings:Live:FromEmail"];
                 FromPassword = _configuration["EmailSettings:Live:FromPassword"];
            }

            // Sending is synchronous and any SMTP or address error propagates, so the success
            // response below is returned only after Send completes.
            SendEmail(subject, body, emailTo, From, Host, Port, UserName, FromPassword);

            #endregion

            return ResponseData.SaveResponse(emailTo, "Email Sent Successfully!");


        }

        /// <summary>
        /// Builds one HTML message to a single recipient and sends it over SSL with the given
        /// credentials; the message and the client are both disposed when the method returns.
        /// </summary>
        private void SendEmail(string subject, string body, string emailTo, string From, string Host, string Port, string UserName, string Password)
        {
            using MailMessage mailMessage = new MailMessage();
            using SmtpClient smtpClient = new SmtpClient();
            MailAddress fromMail = new MailAddress(From);
            mailMessage.From = fromMail;
            mailMessage.To.Add(emailTo);
            mailMessage.Subject = subject;
            mailMessage.IsBodyHtml = true;
            mailMessage.Body = body;

            smtpClient.Host = Host;
            // Convert.ToInt32 turns a null port into 0 and throws FormatException for non-numeric
            // text.
            smtpClient.Port = Convert.ToInt32(Port);
            smtpClient.EnableSsl = true;
            smtpClient.Credentials = new System.Net.NetworkCredential(UserName, Password);
            smtpClient.Send(mailMessage);
        }
        /// <summary>
        /// Moves the caller to practice Id and returns a new token built for that practice; no
        /// token is returned on any error path.
        /// </summary>
        public async Task<ResponseModel> SwitchPractice(long Id)
        {
            var userEmail = TokenData.UserEmail;
            var role = TokenData.Role;
            // The caller is identified by the email taken from TokenData, not by a passed id.
            var currentLoginUser = _context_main.Users.Where(u => u.Email == userEmail).FirstOrDefault();
            var loginUserId = currentLoginUser.Id;
            // A user may switch only to a practice linked to them in MainUserPractices; without
            // such a link the generic error at the end is returned.
            var userPractice = _context_main.MainUserPractices.Where(mup => mup.UserId == loginUserId && mup.PracticeId == Id).FirstOrDefault();
            if (userPractice != null)
            {


                // An inactive practice is treated the same as a missing one.
                var mainPractice = _context_main.MainPractice.Where(mp => mp.Id == Id && mp.InActive == false ).FirstOrDefault();
                if (mainPractice == null)
                {
                    return ResponseData.ErrorResponse(null, "Practice not Exist");
                }
                var dbDetail = _context_main.MainDbDetail.Where(md => md.Id == mainPractice.DbDetailId ).FirstOrDefault();
                if (dbDetail == null)
                {
                    return ResponseData.ErrorResponse(null, "Db not Exist");
                }
                // The new practice and its database id are saved before the token is built, so the
                // rights lookups below, which read currentLoginUser.PracticeId, already see Id.
                currentLoginUser.PracticeId = Id;
                currentLoginUser.DbDetailId = mainPractice.DbDetailId;
                // Marking the whole entry Modified makes SaveChangesAsync write every column of
                // the user row, not only the two changed ones.
                _context_main.Entry(currentLoginUser).State = EntityState.Modified;
                await _context_main.SaveChangesAsync();
                // A user with no role gets the label None; a user with more than one role makes
                // SingleOrDefault throw.
                var UserRole = _userManager.GetRolesAsync(currentLoginUser).Result.SingleOrDefault() ?? "None";
                // Each switch starts a new session id that is carried in the token.
                var newSessionId = Guid.NewGuid().ToString();
                var token = GenerateLoginJwtToken(newSessionId, userEmail, currentLoginUser, UserRole, dbDetail.ContextName, dbDetail.Server, Id, mainPractice.Code);
                #region EncryptToken
                // Uses the same encrypt-then-base64 wrapping, with the same key, as the reset
                // link.
                token = Encrypt.EncryptString(token, _configuration["KeySettings:Pass"]);
                byte[] encodeTokenByte = System.Text.Encoding.UTF8.GetBytes(token);
                token = Convert.ToBase64String(encodeTokenByte);
                #endregion
                long loginId = SaveUserLoginLog(currentLoginUser.Email, currentLoginUser.PracticeId);
                // UserType is compared upper-cased, so ehr or Ehr also take this branch; a null
                // UserType goes to the PMS branch.
                if (currentLoginUser.UserType?.ToUpper() == "EHR")
                {
                    // EHR rights are requested for the new practice and its ContextName, with
                    // emergency access off.
                    var result = GetEHRUserRights(currentLoginUser.PracticeId, currentLoginUser.UserId ,false,dbDetail.ContextName);
                    var res = new { AuthToken = token, loginId = loginId , UserRights = result , TimeOut = currentLoginUser.TimeOut};
                    return ResponseData.GetSuccessResponse(res, "");
                }
                else
                {
                    var result = GetPMSUserRights(currentLoginUser.Id,UserRole,currentLoginUser.PracticeId);
                    var res = new { AuthToken = token, loginId = loginId , UserRights = result , TimeOut = currentLoginUser.TimeOut};
                    return ResponseData.GetSuccessResponse(res, "");

                }
            }
            else
            {
                return ResponseData.ErrorResponse(Id, "Unexpected Error Occurred. Contact GalmeLin.");
            }
        }

        /// <summary>
        /// Bundles the caller's login info, the practice detail and the practice's user list, each
        /// drawn from TokenData, into one success response.
        /// </summary>
        public ResponseModel GetUserLoginInfoAdmin()
        {
            var userInfo = GetLoginUserInfo();
            var practiceInfo = GetPracticeDetail(TokenData);
            var userlist = GetPracticeUsers(TokenData);
            var res = new { UserLoginInfo = userInfo, PracticeLogoInfo = practiceInfo, UserList = userlist };
            return ResponseData.GetSuccessResponse(res, "");
        }

        /// <summary>
        /// Returns rights for the practice, user and context held in TokenData; the flag is passed
        /// straight through to the four-argument overload.
        /// </summary>
        public ResponseModel GetEHRUserRights(bool IsEmergenceyAccess = false)
        {
           var result =  GetEHRUserRights(TokenData.PracticeId,TokenData.UserId,IsEmergenceyAccess,TokenData.ContextName);
           var res = new { AppModuleRights = result };
            return ResponseData.GetSuccessResponse(res,"");
        }

        /// <summary>
        /// Maps each module Value to its IsActive flag. The practice's IsPracticeRights flag picks
        /// the source of role rights; a missing or inactive practice reads as false and falls back
        /// to default rights. Per-user rows from appuserrights then adjust that list.
        /// </summary>
        private Dictionary<string, bool> GetPMSUserRights(string UserId,string UserRole , long? PracticeId)
        {

            Dictionary<string, bool> obj = new Dictionary<string, bool>();
            bool IsPracticeRights = false;
            string Query1 = "";
            string Query2 = "";
            AppModulesDefaultRoleRights defaultRights = null;
            AppModulesPracticeRoleRights practiceRights = null;
            // Rights are read with Dapper over a plain connection to the main database, outside
            // the EF context; the NOLOCK hints let reads see uncommitted rows.
            var MainConnectionstring = VC_CommonMethod.Model.CommonUtil.GetMainConnectionString();
            using (SqlConnection dc = new SqlConnection(MainConnectionstring))
            {
                IsPracticeRights = dc.QueryFirstOrDefault<bool>("SELECT IsPracticeRights FROM MainPractice WITH(NOLOCK) WHERE Id = @PracticeId AND InActive = 0 ", new { PracticeId });
                // The role name is turned into its AspNetRoles Id, and the queries below bind this
                // Id to the parameter named @UserRole.
                var RoleId = dc.QueryFirstOrDefault<string>("SELECT Id FROM AspNetRoles WITH(NOLOCK) WHERE Name = @UserRole", new { UserRole });

                if (IsPracticeRights == false)
                {
                    Query1 = " SELECT amd.roleid, amd.appmoduleid, amd.IsActive, amd.addedby, amd.addeddate, amd.inactive, am.Value FROM AppModulesDefaultRoleRights amd WITH(NOLOCK)  join [GalmeLinCommon].dbo.AppModules am WITH(NOLOCK) on amd.appmoduleid = am.id   where  amd.RoleId = @UserRole and am.InActive=0 and amd.InActive = 0  ";
                    DynamicParameters parameters = new DynamicParameters();
                    parameters.Add("@UserRole", RoleId);
                    List<AppModulesDefaultRoleRights> defaultRoleRights = dc.Query<AppModulesDefaultRoleRights>(Query1, param: parameters).ToList();
                    // User rows for this user and practice are fetched whatever their InActive
                    // state, because the merge below needs the inactive ones.
                    Query2 = " SELECT aurole.roleid, aur.appmoduleid, aur.IsActive, aur.addedby, aur.addeddate, aur.inactive, am.Value  FROM appuserrights aur WITH(NOLOCK)  Join aspnetusers aspusers WITH(NOLOCK) on aur.userid=aspusers.userid  join AspNetUserRoles aurole WITH(NOLOCK) on aspusers.id =aurole.userid  join [GalmeLinCommon].dbo.AppModules am WITH(NOLOCK) on aur.appmoduleid = am.id   where ( aspusers.Id = @UserId and aur.Practiceid=@PracticeId) ";
                    DynamicParameters parameters1 = new DynamicParameters();
                    parameters1.Add("@UserId", UserId);
                    parameters1.Add("@PracticeId", PracticeId);
                    List<VMAspNetUserRoles> aspNetPracticeUserRoles = dc.Query<VMAspNetUserRoles>(Query2, param: parameters1).ToList();

                    // When both lists have rows, an inactive user row removes the matching active
                    // role right. Example: defaults A and B active plus user row B inactive gives
                    // {A: true}. User rows for modules absent from the defaults add nothing, and
                    // active user rows change nothing.
                    if (defaultRoleRights.Count > 0 && aspNetPracticeUserRoles.Count > 0)
                    {
                        foreach (var item in aspNetPracticeUserRoles)
                        {
                            defaultRights = defaultRoleRights.FirstOrDefault(c => c.AppModuleId == item.AppModuleId);
                            if (defaultRights != null)
                            {
                                if ((item.InActive == true) && (defaultRights.InActive == false))
                                defaultRoleRights.Remove(defaultRights);
                            }
                        }
                    }
                    else if (defaultRoleRights.Count == 0 && aspNetPracticeUserRoles.Count > 0)
                    {
                        // With no role rights, the user's non-inactive rows become the list.
                        // Example: user rows A active and B inactive give {A: true}. With no user
                        // rows at all, the role rights are returned unchanged.
                        defaultRoleRights.AddRange(aspNetPracticeUserRoles.Where(c => (c.InActive == false)).Select(c => new AppModulesDefaultRoleRights
                        {
                            RoleId = c.roleid,
                            AppModuleId = c.AppModuleId,
                            AddedBy = c.AddedBy,
                            AddedDate = c.AddedDate,
                            Value = c.Value,
                            InActive = c.InActive,
                            IsActive = c.IsActive,
                        }).ToList());
                    }
                    // ToDictionary throws if two rows share a module Value; an empty list gives an
                    // empty map.
                    obj = defaultRoleRights.ToDictionary(amd => amd.Value, amd => amd.IsActive);
                    return obj;
                }
                else if (IsPracticeRights == true)
                {
                    // Uses the same merge as the default branch, but role rights are limited to
                    // this practice.
                    Query1 = " SELECT amp.roleid, amp.appmoduleid, amp.IsActive, amp.addedby, amp.addeddate, amp.inactive, am.Value  FROM AppModulesPracticeRoleRights amp WITH(NOLOCK)  join [GalmeLinCommon].dbo.AppModules am WITH(NOLOCK) on amp.appmoduleid = am.id   where ( amp.RoleId = @UserRole and Practiceid=@PracticeId and am.InActive=0 and amp.InActive=0 )";
                    DynamicParameters parameters = new DynamicParameters();
                    parameters.Add("@UserRole", RoleId);
                    parameters.Add("@PracticeId", PracticeId);
                    List<AppModulesPracticeRoleRights> practiceRoleRights = dc.Query<AppModulesPracticeRoleRights>(Query1, param: parameters).ToList();
                    Query2 = " SELECT aurole.roleid, aur.appmoduleid, aur.IsActive, aur.addedby, aur.addeddate, aur.inactive, am.Value  FROM appuserrights aur WITH(NOLOCK)  Join aspnetusers aspusers WITH(NOLOCK) on aur.userid=aspusers.userid  join AspNetUserRoles aurole WITH(NOLOCK) on aspusers.id =aurole.userid  join [GalmeLinCommon].dbo.AppModules am WITH(NOLOCK) on aur.appmoduleid = am.id   where ( aspusers.Id = @UserId and aur.Practiceid=@PracticeId )";
                    DynamicParameters parameters1 = new DynamicParameters();
                    parameters1.Add("@UserId", UserId);
                    parameters1.Add("@PracticeId", PracticeId);
                    List<VMAspNetUserRoles> aspNetPracticeUserRoles = dc.Query<VMAspNetUserRoles>(Query2, param: parameters1).ToList();

                    if (practiceRoleRights.Count > 0 && aspNetPracticeUserRoles.Count > 0)
                    {
                        foreach (var item in aspNetPracticeUserRoles)
                        {
                            practiceRights = practiceRoleRights.FirstOrDefault(c => c.AppModuleId == item.AppModuleId);
                            if (practiceRights != null)
                            {
                                if ((item.InActive == true) && (practiceRights.InActive == false))
                                practiceRoleRights.Remove(practiceRights);
                            }
                        }
                    }
                    else if (practiceRoleRights.Count == 0 && aspNetPracticeUserRoles.Count > 0)
                    {
                        practiceRoleRights.AddRange(aspNetPracticeUserRoles.Where(c => c.InActive == false).Select(c => new AppModulesPracticeRoleRights
                        {
                            RoleId = c.roleid,
                            AppModuleId = c.AppModuleId,
                            AddedBy = c.AddedBy,
                            AddedDate = c.AddedDate,
                            Value = c.Value,
                            InActive = c.InActive,
                            IsActive = c.IsActive,
                        }).ToList());
                    }
                    obj = practiceRoleRights.ToDictionary(amd => amd.Value, amp => amp.IsActive);
                    return obj;
                }
                return obj;
            }
        }

    }
}
