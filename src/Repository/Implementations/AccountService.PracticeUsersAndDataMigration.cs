using Dapper;
using System.Security.Claims;
using System.Data.SqlClient;
using System.IdentityModel.Tokens.Jwt;
using VC_DataAccessLayer;
using GartaTra.Repository.Abstractions;
using VC_BusinessAccessLayer.ViewModels.Main;
using VC_BusinessAccessLayer.Models.Common;
using VC_BusinessAccessLayer.Models.MainDb;
using VC_BusinessAccessLayer.Models.MasterDb;
using VC_CommonMethod.Model;
using VC_CommonMethod.Repository.Abstractions;
using VC_CommonMethod.ViewModels.VMUser;
using VC_BusinessAccessLayer.ViewModels.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Net.Http;
using VC_CommonMethod.MiddelWare.ResponseData;

namespace GartaTra.Repository.Implementations
{
    public partial class AccountService : IAccountService
    {
        #region Users of the practice

        /// <summary>
        /// The users of the caller's practice as a reporting tree: SubUsers hold the users whose
        /// ReportingTo is the parent's email; the roots report to nobody or have Users.Email.
        /// </summary>
        public ResponseModel GetAllUser(CUserVM Users)
        {
            return ResponseData.FoundSuccessResponse(Recursivefortree(FindPracticeUsers(), Users?.Email));
        }

        /// <summary>The same users as GetAllUser, as a flat list.</summary>
        public ResponseModel GetAllUserList(CUserVM Users)
        {
            return ResponseData.FoundSuccessResponse(FindPracticeUsers());
        }

        private List<GUserVM> FindPracticeUsers()
        {
            var parameters = new DynamicParameters();
            parameters.Add("@pPracticeId", TokenData.PracticeId);
            return DapperUtility.ExecuteDapperQueryToListMain<GUserVM>(@" SELECT u.Id, u.FirstName, u.LastName, u.Email, u.ReportingTo
                                            FROM AspNetUsers u WITH(NOLOCK)
                                            JOIN MainUserPractices mup WITH(NOLOCK) ON mup.UserId = u.Id AND mup.Status = 1
                                                WHERE mup.PracticeId = @pPracticeId
                                                ORDER BY u.Email ", parameters);
        }

        #endregion

        #region Data migration

        /// <summary>
        /// Records the practice that Save is adding in the data-migration database, where the
        /// next Save looks up the parent practice of its practice type.
        /// </summary>
        private void datamigrationsave(string pracType, int? parentpracticeId, IQueryable<object> maindb, IEnumerable<object> data, MainAccountVM model)
        {
            _context_datamigration.DataMigrationPractice.Add(new DataMigrationPractice
            {
                PracticeName = model.MainPractice.Name,
                PracticeCode = model.MainPractice.Code,
                PracticeType = pracType,
                ParentPracticeId = parentpracticeId ?? 0,
                DbDetailId = model.MainPractice.DbDetailId,
                DbName = model.MainPractice.DbName,
                AddedBy = model.MainPractice.AddedBy,
                AddedDate = DateTime.Now
            });
            _context_datamigration.SaveChanges();
        }

        #endregion
    }
}
