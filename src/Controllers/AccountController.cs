/*
 * Exposes the account service over HTTP under api/Account. Each action hands its bound input to
 * the matching IAccountService method and maps the returned ResponseModel to a status: 400 with
 * the same body when IsError is set, 200 otherwise. Login, SendPasswordResetLink and ResetPassword
 * accept anonymous callers, and every other action requires an authenticated user. Most service
 * methods take no user argument, so their results depend on what the service resolves for the
 * current request. GetUserInfo, UpdateServerLogoutTime, FindUsers and GetEHRUserRights skip the
 * IsError check and always answer 200.
 */
using GartaTra.Repository.Abstractions;
using VC_BusinessAccessLayer.Models.Common;
using VC_BusinessAccessLayer.Models.MainDb;
using VC_BusinessAccessLayer.ViewModels.Main;
using VC_BusinessAccessLayer.ViewModels.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using VC_CommonMethod.ViewModels.VMUser;
using VC_DataAccessLayer;
using Dapper;
using Microsoft.EntityFrameworkCore;

namespace GartaTra.Controllers
{
    /// <summary>
    /// [controller] resolves to the class name without its Controller suffix, so every route here
    /// starts with api/Account. [ApiController] binds complex parameters from the request body and
    /// returns 400 automatically when binding fails.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class AccountController : ControllerBase
    {
        #region constructor
        private readonly UserManager<MainAuthIdentityCustom> _userManager;
        private readonly IConfiguration _configuration;
        private readonly MainDbContext _context_main;

        /// <summary>
        /// The only dependency the actions call. It is registered as scoped, so each request gets
        /// its own AccountService instance.
        /// </summary>
        private readonly IAccountService _accountService;

        public AccountController(UserManager<MainAuthIdentityCustom> userManager, IConfiguration configuration,
            MainDbContext contextMain, IAccountService accountService)
        {
            _userManager = userManager;
            _configuration = configuration;
            _context_main = contextMain;
            _accountService = accountService;
        }
        #endregion

        [HttpPost]
        [Route("Login")]
        [AllowAnonymous]
        public async Task<ActionResult> Login(LoginVM model)
        {
            // A failed login comes back as a ResponseModel with IsError set and is returned as a
            // 400 with that body, so clients see the same shape on success and failure.
            ResponseModel response = await _accountService.Login(model);
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [HttpPost]
        [Route("Save")]
        [Authorize]
        public async Task<ActionResult> Save(MainAccountVM model)
        {
            if (!ModelState.IsValid)
            {
                // Flattens every validation message across all fields into one string; for
                // example, "Email is required" and "Name too long" become "Email is required; Name
                // too long". This 400 body is a plain string, not a ResponseModel like the other
                // error paths.
                string errors = string.Join("; ", ModelState.Values
                    .SelectMany(x => x.Errors)
                    .Select(x => x.ErrorMessage));
                return BadRequest(errors);
            }
            // Waits synchronously for Save's result before checking IsError.
            ResponseModel response = _accountService.Save(model).Result;
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("GetUserPracticeInfo")]
        [HttpGet]
        [Authorize]
        public ActionResult GetUserPracticeInfo()
        {
            // Takes no argument, so the practices returned depend only on what the service knows
            // about the current request.
            ResponseModel response = _accountService.GetUserPracticeInfo();
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("FindUserAssignedPractices")]
        [HttpGet]
        [Authorize]
        public ActionResult FindUserAssignedPractices()
        {
            ResponseModel response = _accountService.FindUserAssignedPractices();
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("FindAllUserNode")]
        [HttpPost]
        [Authorize]
        public ActionResult FindAllUserNode(CUserVM Users)
        {
            // GetAllUser nests the practice's users under the user whose email is their
            // ReportingTo, starting from Users.Email. A null body still works, because the service
            // reads Users?.Email.
            ResponseModel response = _accountService.GetAllUser(Users);
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("FindAllUsers")]
        [HttpPost]
        [Authorize]
        public ActionResult FindAllUsers(CUserVM Users)
        {
            // Returns the same practice users as FindAllUserNode, as a flat list ordered by email
            // instead of a tree.
            ResponseModel response = _accountService.GetAllUserList(Users);
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("CheckIncompleteUser")]
        [HttpPost]
        [Authorize]
        public ActionResult CheckIncompleteUser(CUserVM Users)
        {
            ResponseModel response = _accountService.CheckIncompleteUser(Users);
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [HttpGet]
        [AllowAnonymous]
        [Route("SendPasswordResetLink/{emailTo}")]
        public ActionResult SendPasswordResetLink(string emailTo)
        {
            // Anonymous because the caller cannot sign in yet. The email address arrives as the
            // last URL path segment, not in a body.
            ResponseModel response = _accountService.SendPasswordResetLink(emailTo);
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("GetClientPractices/{PracticeName}")]
        [HttpGet]
        [Authorize]
        public ActionResult GetClientPractices(string PracticeName)
        {
            // PracticeName is taken from the path segment after GetClientPractices/.
            ResponseModel response = _accountService.GetClientPractices(PracticeName);
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("GetDbPractices/{Id}")]
        [HttpGet]
        [Authorize]
        public ActionResult GetDbPractices(long Id)
        {
            // Id must parse as a long. A non-numeric segment fails binding and gets the automatic
            // 400 before this line runs.
            ResponseModel response = _accountService.GetDbPractices(Id);
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("FindUserByEmail/{UserType}/{Email}")]
        [HttpGet]
        [Authorize]
        public async Task<ActionResult> FindUserByEmail(string UserType, string Email)
        {
            // UserType is the first path segment and Email the second, and both are passed to
            // FindByEmail in that order.
            ResponseModel response = _accountService.FindByEmail(UserType, Email);
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("GetPracticeDbInfo/{practiceName}")]
        [HttpGet]
        [Authorize]
        public async Task<ActionResult> GetPracticeDbInfo(string practiceName)
        {
            // Awaited, because the practice database lookup is asynchronous in the service.
            ResponseModel response = await _accountService.FindPracticeDbInfo(practiceName);
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("ResetPassword")]
        [HttpPost]
        [AllowAnonymous]
        public async Task<ActionResult> ResetPassword(CResetPass cReset)
        {
            // Anonymous, so the service has no signed-in user to rely on and works only from the
            // CResetPass body.
            ResponseModel response = await _accountService.ResetPassword(cReset);
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("ChangePassword")]
        [HttpPost]
        [Authorize]
        public async Task<ActionResult> ChangePassword(CChangePass cChangePass)
        {
            // Requires authentication, unlike ResetPassword, so the service can act for the
            // signed-in caller.
            ResponseModel response = await _accountService.ChangePassword(cChangePass);
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("GetUserInfo")]
        [HttpGet]
        [Authorize]
        public ActionResult GetUserInfo()
        {
            // Always returns 200. The ResponseModel is passed through even when IsError is set, so
            // clients must check IsError themselves.
            return Ok(_accountService.GetUserInfo());
        }

        [Route("GetUserLoginInfoAdmin")]
        [HttpGet]
        [Authorize]
        public ActionResult GetUserLoginInfoAdmin()
        {
            ResponseModel response = _accountService.GetUserLoginInfoAdmin();
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("UpdateServerLogoutTime")]
        [HttpGet]
        [Authorize]
        public ActionResult UpdateServerLogoutTime(long id)
        {
            // id has no route template, so it binds from the query string; for example,
            // UpdateServerLogoutTime?id=42 gives 42, and a missing value leaves it 0. Always
            // returns 200.
            return Ok(_accountService.UpdateServerLogoutTime(id));
        }

        [Route("FindUsers")]
        [HttpPost]
        [Authorize]
        public ActionResult FindUsers(VMSearchCriteria model)
        {
            // Always returns 200, unlike FindBillingUsers and FindGalmeLinUsers, which take the
            // same criteria type but map errors to 400.
            return Ok(_accountService.FindUsers(model));
        }

        [Route("FindBillingUsers")]
        [HttpPost]
        [Authorize]
        public ActionResult FindBillingUsers(VMSearchCriteria model)
        {
            ResponseModel response = _accountService.FindBillingUsers(model);
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("FindGalmeLinUsers")]
        [HttpPost]
        [Authorize]
        public ActionResult FindGalmeLinUsers(VMSearchCriteria model)
        {
            ResponseModel response = _accountService.FindGalmeLinUsers(model);
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("GetRegisterUserProfile")]
        [HttpGet]
        [Authorize]
        public ActionResult GetRegisterUserProfile()
        {
            ResponseModel response = _accountService.GetRegisterUserProfile();
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("GetAllRoles")]
        [HttpGet]
        [Authorize]
        public ActionResult GetAllRoles()
        {
            ResponseModel response = _accountService.GetAllRoles();
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("RefreshToken")]
        [HttpGet]
        [Authorize]
        public ActionResult RefreshToken()
        {
            // A GET with no input that needs an already authenticated request, because of
            // [Authorize]. Whatever the service returns is passed through with the usual 400/200
            // mapping.
            ResponseModel response = _accountService.RefreshToken();
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("GetUserRightsAfterRefresh")]
        [HttpGet]
        [Authorize]
        public ActionResult GetUserRightsAfterRefresh()
        {
            ResponseModel response = _accountService.GetUserRightsAfterRefresh();
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("FindRoleTeamSupervisors")]
        [HttpPost]
        [Authorize]
        public async Task<ActionResult> FindRoleTeamSupervisors(CRoleManager cRoleManager)
        {
            // Takes its CRoleManager from the body. FindRoleTeamSupervisors is synchronous, so
            // nothing here is awaited.
            ResponseModel response = _accountService.FindRoleTeamSupervisors(cRoleManager);
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("SwitchPractice/{practiceId}")]
        [HttpGet]
        [Authorize]
        public async Task<ActionResult> SwitchPractice(long practiceId)
        {
            // practiceId comes from the path, and the service switch is awaited before the IsError
            // check.
            ResponseModel response = await _accountService.SwitchPractice(practiceId);
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }

        [Route("GetEHRUserRights")]
        [HttpGet]
        [Authorize]
        public ActionResult GetEHRUserRights(bool IsEmergenceyAccess = false)
        {
            // IsEmergenceyAccess binds from the query string and defaults to false when absent.
            // The response is always 200, regardless of IsError.
            ResponseModel response = _accountService.GetEHRUserRights(IsEmergenceyAccess);
            return Ok(response);
        }

        [Route("SwitchPracticeForAdmin/{id}")]
        [HttpGet]
        [Authorize]
        public ActionResult SwitchPracticeForAdmin(long id)
        {
            // The admin variant takes id from the path, runs synchronously and maps errors to 400.
            ResponseModel response = _accountService.SwitchPracticeForAdmin(id);
            if (response.IsError)
            {
                return BadRequest(response);
            }
            return Ok(response);
        }
    }
}
