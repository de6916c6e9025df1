/*
 * Authenticates a login request through ASP.NET Core Identity and the main database, applying the
 * account's active and block flags, a failed-attempt counter, a single-session flag, a
 * first-password-change rule and password expiry. A successful sign-in points the client and
 * data-migration contexts at the practice's database, applies its pending migrations, builds a
 * JWT, encrypts and Base64-encodes it, records a login log, and returns the token with a rights
 * map chosen by user type. Failure paths return error responses, and attempt counters and block
 * notes are saved through _context_main before returning.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Mail;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using VC_BusinessAccessLayer.Models.Common;
using VC_BusinessAccessLayer.Models.MainDb;
using VC_BusinessAccessLayer.ViewModels.Common;
using VC_BusinessAccessLayer.ViewModels.Main;
using VC_CommonMethod.MiddelWare.ResponseData;
using VC_CommonMethod.Model;
using GartaTra.Repository.Abstractions;
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using VC_BusinessAccessLayer.Models.ClientDb;

namespace GartaTra.Repository.Implementations
{
    public partial class AccountService : IAccountService
    {
        public async Task<ResponseModel> Login(LoginVM model)
        {
            // An Identity user marked inactive is turned away here with the generic message,
            // before any password is checked.
            var user = await _userManager.FindByEmailAsync(model.Email);
            if (user is not null && !user.Active)
            {
                return ResponseData.ErrorResponse(model, "Invalid Email Address or Password.");
            }

            if (user is not null && await _userManager.CheckPasswordAsync(user, model.Password))
            {
                var getPurchaseDate = new MainSubscription();
                if (getPurchaseDate != null)
                {
                    if ((getPurchaseDate.StartDate >= DateTime.Now || getPurchaseDate.EndDate >= DateTime.Now))
                    {
                        return ResponseData.FailedResponse($"Subscription expired. Please contact to administrator!")!;
                    }
                }
            }

            // The incoming password is AES-decrypted here, and this plain value is what
            // PasswordSignInAsync checks below.
            var password = AESEncrytDecrypt.DecryptStringAES(model.Password);
            var appUser = _context_main.Users.FirstOrDefault(u => u.Email == model.Email);
            if (appUser != null)
            {
                // Both block flags must be clear for the password to be tried at all.
                if (!appUser.IsUserBlockByAdmin && appUser.IsUserBlock == false)
                {
                    // Lockout is off in this call; lockout is handled by the LogInAttempts counter
                    // in the failure branch instead.
                    var result = await _signInManager.PasswordSignInAsync(model.Email, password, false, false);
                    if (result.Succeeded)
                    {
                        // IsUserLogin true means another session is treated as active, so even a
                        // correct password is refused in the else branch.
                        if (appUser.IsUserLogin == false)
                        {
                            // FirstChangePassStatus false means the initial password was never
                            // changed, so no token is issued until it is.
                            if (appUser.FirstChangePassStatus == true)
                            {
                                DateTime date1 = appUser.LastChangePassDate;
                                DateTime date2 = DateTime.Now;
                                TimeSpan ts = date2 - date1;
                                double dayscount = ts.TotalDays;
                                double dayExpire = Convert.ToDouble(_configuration["PasswordExpiresSettings:Days"]);
                                if (dayscount <= dayExpire)
                                {
                                    // SingleOrDefault gives "None" for a user with no role and
                                    // throws if the user holds more than one role.
                                    var roleName = _userManager.GetRolesAsync(appUser).Result.SingleOrDefault() ?? "None";
                                    // A successful login clears the failed-attempt counter and its
                                    // note so later failures start counting from zero again.
                                    appUser.LogInAttempts = 0;
                                    appUser.BlockNote = "";
                                    _context_main.Entry(appUser).State = EntityState.Modified;
                                    _context_main.SaveChanges();
                                    // The practice's database details must be loaded before the
                                    // token is built, because ContextName and Server are written
                                    // into it.
                                    var dbDetail = _context_main.MainDbDetail.FirstOrDefault(u => u.Id == appUser.DbDetailId);
                                    if (dbDetail != null)
                                    {
                                        // Each context is switched to the practice's database
                                        // first and then migrated, so the schema is current before
                                        // any rights are read from it.
                                        _context_client.setDatabaseName(dbDetail.ContextName, dbDetail.Server);
                                        _context_client.Database.Migrate();
                                        _context_datamigration.setDatabaseName(dbDetail.Server);
                                        _context_datamigration.Database.Migrate();
                                    }
                                    else
                                    {
                                        return ResponseData.ErrorResponse(model, "User is not assigned to any practice.");
                                    }

                                    // The practice code may be missing, in which case null is
                                    // passed into the token.
                                    var practiceCode = _context_main.MainPractice.Where(p => p.Id == appUser.PracticeId).Select(p => new { Code = p.Code }).FirstOrDefault();

                                    // A fresh GUID per login is embedded in the token as its
                                    // refresh token.
                                    var refreshToken = Guid.NewGuid().ToString();
                                    var token = GenerateLoginJwtToken(refreshToken, model.Email, appUser, roleName, dbDetail.ContextName, dbDetail.Server, appUser.PracticeId, practiceCode?.Code);
                                    // The JWT is encrypted with the KeySettings:Pass key, then its
                                    // UTF-8 bytes are Base64-encoded, so a client must decode
                                    // Base64 before decrypting.
                                    token = Encrypt.EncryptString(token, _configuration["KeySettings:Pass"]);
                                    byte[] messagebyte = System.Text.Encoding.UTF8.GetBytes(token);
                                    var encodedToken = Convert.ToBase64String(messagebyte);
                                    // The returned LogId is sent back to the client with the
                                    // token.
                                    long LogId = SaveUserLoginLog(model.Email, appUser.PracticeId);
                                    // The type check ignores case; a null UserType falls to the
                                    // PMS branch.
                                    if (appUser.UserType?.ToUpper() == "EHR")
                                    {
                                        // EHR rights are read using the practice's context name,
                                        // which is why the client context was switched earlier.
                                        Dictionary<string, bool> EhrUserRights = GetEHRUserRights(appUser.PracticeId, appUser.UserId, false, dbDetail.ContextName);
                                        var cData = new
                                        {
                                            token = encodedToken,
                                            LogId = LogId,
                                            RightData = EhrUserRights,
                                            TimeOut = appUser.TimeOut,
                                        };
                                        return ResponseData.GetSuccessResponse(cData, "");
                                    }
                                    else
                                    {
                                        // A user without a practice gets the role's default rights.
                                        Dictionary<string, bool> PMSUserRights =  GetPMSUserRightsNew(appUser.UserId, roleName, appUser.PracticeId ?? 0);
                                        var cData = new
                                        {
                                            token = encodedToken,
                                            LogId = LogId,
                                            RightData = PMSUserRights,
                                            TimeOut = appUser.TimeOut,
                                        };
                                        return ResponseData.GetSuccessResponse(cData, "");
                                    }
                                }
                                else
                                {
                                    // An expired password sends a reset link and refuses the
                                    // login; the user stays unauthenticated until the password is
                                    // changed.
                                    var resetResult = SendPasswordResetLink(appUser.Email);
                                    return ResponseData.ErrorResponse(model, "Due To Password Expire an Email has been send to you.Please Change your password.");
                                }
                            }
                            else
                            {
                                // With Reset requested, the reset-link response is returned as is,
                                // with only its message replaced.
                                if (model.Reset)
                                {
                                    var resetResult = SendPasswordResetLink(appUser.Email);
                                    
                                    resetResult.ResponseMessage = "An Email has been send to you. Please Reset your password.";
                                    return resetResult;
                                }
                                else
                                {
                                    return ResponseData.ErrorResponse(model, "The password has not changed for the very first time.");
                                }
                            }
                        }
                        else
                        {
                            // The counter is reset here too, since the password was correct even
                            // though the session is refused.
                            appUser.LogInAttempts = 0;
                            appUser.BlockNote = "";
                            _context_main.Entry(appUser).State = EntityState.Modified;
                            await _context_main.SaveChangesAsync();
                            return ResponseData.ErrorResponse(model, "This Account has been already running on other Browser / Location.");
                        }
                    }
                    else
                    {
                        // Attempts left is 2 minus prior failures. Failures 1, 2 and 3 see 2, 1
                        // and 0 left and only record a note; on the 4th failure the value is -1
                        // and the account is blocked.
                        int noOfAttemptLeft = 2 - appUser.LogInAttempts;
                        if (noOfAttemptLeft >= 0)
                        {
                            appUser.LogInAttempts += 1;
                            appUser.BlockNote = "Due to Invalid Password. You have " + noOfAttemptLeft + " Attempts Left.";
                            _context_main.Entry(appUser).State = EntityState.Modified;
                            await _context_main.SaveChangesAsync();
                            return ResponseData.ErrorResponse(model, "Invalid Email Address or Password.");
                        }
                        else
                        {
                            // The counter still increments when blocking, and IsUserBlock then
                            // stops password checks on later logins until it is cleared.
                            appUser.LogInAttempts +=1;
                            appUser.IsUserBlock = true;
                            appUser.BlockNote = "Due to Invalid Password. Account Blocked.";
                            _context_main.Entry(appUser).State = EntityState.Modified;
                            await _context_main.SaveChangesAsync();
                            return ResponseData.ErrorResponse(model, "Invalid Email Address or Password.");
                        }
                    }
                }
                else
                {
                    // Blocked users get the same answer as an unknown email or a wrong password, so
                    // the answer does not tell which accounts exist; the password is not checked.
                    return ResponseData.ErrorResponse(model, "Invalid Email Address or Password.");
                }
            }
            else
            {
                // An email with no matching user row gets the same generic message as a wrong
                // password.
                return ResponseData.ErrorResponse(model, "Invalid Email Address or Password.");
            }
        }
    }
}
