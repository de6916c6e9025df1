/*
 * Defines the contract behind AccountController, covering login, account saving, password reset
 * and change, practice switching, and user, role and practice lookups. Most members return a
 * ResponseModel whose IsError flag the controller maps to 400 or 200. The Task-returning members
 * wrap the same ResponseModel.
 */
using VC_BusinessAccessLayer.Models.Common;
using VC_BusinessAccessLayer.ViewModels.Main;
using System.Data;
using VC_CommonMethod.Model;
using VC_CommonMethod.ViewModels.VMUser;
using VC_BusinessAccessLayer.ViewModels.Common;

namespace GartaTra.Repository.Abstractions
{
    public interface IAccountService
    {
        Task<ResponseModel> Login(LoginVM model);
        Task<ResponseModel> Save(MainAccountVM model);
        ResponseModel GetUserPracticeInfo();
        ResponseModel GetClientPractices(string practiceName);
        ResponseModel GetDbPractices(Int64 Id);
        ResponseModel FindByEmail(string UserType, string Email);
        Task<ResponseModel> FindPracticeDbInfo(string practiceName);
        ResponseModel FindUserAssignedPractices();
        ResponseModel GetUserInfo();
        ResponseModel GetUserLoginInfoAdmin();
        /// <summary>
        /// One of two members that return neither ResponseModel nor a Task, and neither is called
        /// by AccountController. Both take the TokenData explicitly instead of reading it from the
        /// request.
        /// </summary>
        DataTable GetUserLocations(TokenData tokenData);
        /// <summary>
        /// Returns an untyped object, so callers must know its shape.
        /// </summary>
        object GetPracticeDetail(TokenData tokenData);
        ResponseModel GetAllUser(CUserVM Users);
        ResponseModel GetAllUserList(CUserVM Users);
        ResponseModel CheckIncompleteUser(CUserVM users);
        ResponseModel UpdateServerLogoutTime(long id);
        ResponseModel FindUsers(VMSearchCriteria model);
        ResponseModel GetRegisterUserProfile();
        ResponseModel GetAllRoles();
        ResponseModel FindRoleTeamSupervisors(CRoleManager cRoleManager);
        ResponseModel FindBillingUsers(VMSearchCriteria model);
        ResponseModel FindGalmeLinUsers(VMSearchCriteria model);
        ResponseModel RefreshToken();
        ResponseModel GetUserRightsAfterRefresh();
        Task<ResponseModel> ResetPassword(CResetPass cResetPass);
        Task<ResponseModel> ChangePassword(CChangePass cChangePass);
        ResponseModel SendPasswordResetLink(string emailTo);
        Task<ResponseModel> SwitchPractice(long Id);
        /// <summary>
        /// The flag arrives from the controller's query string and is false unless the caller sets
        /// it.
        /// </summary>
        ResponseModel GetEHRUserRights(bool IsEmergenceyAccess);
        ResponseModel SwitchPracticeForAdmin(long id);
    }
}
