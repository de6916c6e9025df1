/*
 * Manages user accounts and the links between users and practices across the main database and the
 * per-client databases. Save creates an Identity user for an email not yet registered and emails
 * that user a verification link. It then assigns roles, inserts a MainPractice row placed under a
 * parent found in the data-migration database, and records the user–practice link in
 * MainUserPractices. If an exception occurs after the user exists, Save deletes those rows and the
 * user. The read methods run Dapper queries on SqlConnections built from CommonUtil connection
 * strings and filter by the caller's TokenData (email, user GUID, practice id, context name).
 * checkUser is an instance list that Save appends Identity error text to and returns in its
 * responses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using GartaTra.Repository.Abstractions;
using Microsoft.EntityFrameworkCore;
using VC_CommonMethod.MiddelWare.ResponseData;
using Dapper;
using System.Data.SqlClient;
using VC_BusinessAccessLayer.ViewModels.Main;
using VC_BusinessAccessLayer.Models.MainDb;
using VC_CommonMethod.Model;
using VC_CommonMethod.ViewModels;
using DAL;
using VC_BusinessAccessLayer.Models.Common;
using Microsoft.AspNetCore.Http;
using VC_CommonMethod.Model.Email;
using VC_CommonMethod.ViewModels.VMUser;
using VC_CommonMethod.Repository.Abstractions;
using VC_DataAccessLayer;

namespace GartaTra.Repository.Implementations
{
    public partial class AccountService : IAccountService
    {
        private readonly UserManager<MainAuthIdentityCustom> _userManager;
        private readonly SignInManager<MainAuthIdentityCustom> _signInManager;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Three EF contexts: main is used for users, practices and links; client is only saved in
        /// SaveMainUserPractices; the data-migration context is stored here but read nowhere in
        /// this class.
        /// </summary>
        private readonly MainDbContext _context_main;
        private readonly ClientDbContext _context_client;
        private readonly ClientDataMigrationDbContext _context_datamigration;
        private readonly IHttpContextAccessor _contextaccessor;

        /// <summary>
        /// Claims of the current caller; supplies AddedBy, AssignedByUserId and the ids that select
        /// which practice and database the queries read.
        /// </summary>
        public TokenData TokenData;
        /// <summary>
        /// Collects Identity error descriptions; nothing here clears it, so on a reused instance
        /// messages from earlier calls stay in later responses.
        /// </summary>
        List<String> checkUser = new List<string>();
        List<GUserVM> types = new List<GUserVM>();
        private readonly ILookUpService _lookUpService;

        /// <summary>
        /// Two IHttpContextAccessor parameters arrive; only icontextaccessor is stored, and
        /// serviceProvider and context are not kept.
        /// </summary>
        public AccountService(IHttpContextAccessor icontextaccessor, UserManager<MainAuthIdentityCustom> userManager, SignInManager<MainAuthIdentityCustom> signInManager, IConfiguration configuration, MainDbContext context_main, ClientDbContext contextClient, ClientDataMigrationDbContext contextDataMigration, IServiceProvider serviceProvider, IHttpContextAccessor context, TokenData _tokenData, ILookUpService lookUpService)
        {
            _userManager = userManager;
            _signInManager = signInManager;
            _configuration = configuration;
            _context_client = contextClient;
            _context_datamigration = contextDataMigration;
            _context_main = context_main;
            _contextaccessor = icontextaccessor;
            TokenData = _tokenData;
            _lookUpService = lookUpService;
        }

        /// <summary>
        /// Outcomes: an existing email returns ErrorResponse carrying that email; a failed
        /// CreateAsync returns FailedResponse with Identity errors; an exception returns a generic
        /// failure after rollback. If the email is new but model.User.Id is set, nothing is created
        /// and InsertResponse is still returned.
        /// </summary>
        public async Task<ResponseModel> Save(MainAccountVM model)
        {
            // These two decide whether the catch block rolls back; newUser is set only once
            // CreateAsync has succeeded, so earlier failures delete nothing.
            bool isNewRec = false;
            MainAuthIdentityCustom? newUser = null;
            try
            {
                var existUser = await _userManager.FindByEmailAsync(model.User.Email);

                if (existUser == null)
                {
                    isNewRec = true;

                    if (model.User.Id == null)
                    {
                        // user is the incoming model.User object itself, so every assignment below
                        // also changes the caller's model; several lines copy a property onto
                        // itself.
                        var user = model.User;
                        user.UserName = model.User.Email;
                        user.Email = model.User.Email;
                        user.TwoFactorEnabled = false;
                        user.Active = true;
                        user.LockoutEnabled = false;
                        user.PracticeId = model.User.PracticeId;
                        user.AccessFailedCount = 0;
                        user.PhoneNumber = model.User.PhoneNumber;
                        user.DbDetailId = model.User.DbDetailId;
                        user.CreatedDate = DateTime.Now;
                        // Takes the text before the first '@'; an email without '@' is used whole.
                        user.Username = user.Email.Split('@')[0];
                        user.DbUsername = model.User.DbUsername;
                        user.DbPassword = model.User.DbPassword;
                        user.IsDbCommon = false;
                        // Space-joined, so a missing part leaves a leading or trailing space.
                        user.Name = $"{user.FirstName} {user.LastName}";
                        user.Type = 1; ///Web
                        user.SecondNPI = model.User.SecondNPI;
                        user.TaxonomyForNPI2 = model.User.TaxonomyForNPI2;
                        user.NPI = model.User.NPI;
                        user.TaxonomyForNPI1 = model.User.TaxonomyForNPI1;
                        user.TIN = model.User.TIN;
                        user.TINType = model.User.TINType;
                        user.CLINumber = model.User.CLINumber;
                        user.ERxId = model.User.ERxId;
                        user.StateLicense = model.User.StateLicense;
                        user.StateLicenseState = model.User.StateLicenseState;

                        // CreateAsync hashes the password and inserts the user; its result gates
                        // the mail, the role and practice work, and the error branch below.
                        var result = await _userManager.CreateAsync(user, model.User.Password!);
                        if (result.Succeeded) newUser = user;

                        string htmlbody = "";

                        string externalLink = $"{_configuration["ApplicationURL"]}allow-user-email";

                        // The null-forgiving use below assumes a MainDbDetail row with this id
                        // exists; if none exists, the NullReferenceException reaches the catch,
                        // which deletes the newly created user.
                        var dbname = _context_main.MainDbDetail.FirstOrDefault(a => a.Id == model.User.DbDetailId);

                        // The body is built even when creation failed; it is only sent when
                        // result.Succeeded.
                        htmlbody += $"<p>{user.UserName} your account has been created on {dbname!.DbName}. Please verify your email address to use the VitalClaims360 application .</p>";
                        htmlbody += $"<a href='{externalLink}?email={user.Email}' style='border: 1px solid; padding: 5px; background:blue; font-weight: bold;color: #fff;text-decoration: none;'>Allow Email</a>";
                        htmlbody += $"<p>Please copy and paste the following link directly into your browser.</p>";
                        htmlbody += $"<p>{externalLink}?email={user.Email}</a></p>";



                        if (result.Succeeded) VC_CommonMethod.Model.Email.SendEmail.SendEmailMessage(user.Email, "User Account", htmlbody!, "Account Created", model.User.Email);



                        if (result.Succeeded)
                        {
                            // Runs on a user CreateAsync already gave a password; its
                            // IdentityResult is not inspected, so it does not affect the outcome.
                            await _userManager.AddPasswordAsync(user!, model.User.Password!);

                            // Roles is comma-separated and each entry is trimmed, e.g. "Admin,
                            // Biller" adds "Admin" and "Biller"; a role name that does not exist
                            // makes AddToRoleAsync throw, which triggers the rollback.
                            if (model.User.Roles != null)
                            {
                                foreach (var item in model.User.Roles.Split(','))
                                {
                                  await _userManager.AddToRoleAsync(user!, item.Trim());

                                }
                            }

                            #region Save Main Practice

                            // A practice is created only when no MainPractice has this email;
                            // otherwise user.PracticeId keeps the value supplied in the request
                            // and that value is used for the link row.
                            var existPractice = _context_main.MainPractice.AsNoTracking().FirstOrDefault(a => a.Email == model.MainPractice.Email);
                            if (existPractice == null)
                            {

                                // Each join wraps the previous result, so
                                // data[0].Dbdetail.Dbdetail.Dbdetail is the MainDbDetail row,
                                // data[0].Dbdetail.Dbdetail.StateName the state and
                                // data[0].Dbdetail.City the city. These are inner joins: a db
                                // detail without a state, city or PracticeSetting yields no rows,
                                // and data[0] then throws into the catch.
                                var maindb = _context_main.MainDbDetail
                               .Join(_context_main.StateLookup, d => d.StateId, s => s.Id, (d, s) => new { Dbdetail = d, StateName = s.Name })
                               .Join(_context_main.City, c => c.Dbdetail.CityId, s => s.Id, (d, s) => new { Dbdetail = d, City = s })
                               .Join(_context_main.PracticeSetting, c => c.Dbdetail.Dbdetail.Id, s => s.ContextId, (d, s) => new { Dbdetail = d, PracticeSetting = s }).AsNoTracking()
                               .Where(a => a.Dbdetail.Dbdetail.Dbdetail.Id == model.User.DbDetailId);

                                // Materialised once; the same query object is still handed to
                                // datamigrationsave below.
                                var data = maindb.ToList();

                                // Dapper opens and closes a closed connection around each query,
                                // so no explicit Open is needed.
                                var sqlMain = new SqlConnection(CommonUtil.GetDataMigrationConnectionString());

                                var parm = new DynamicParameters();
                                var pracType = "";
                                // Owner maps to "Account" and everything else to "Practice"; the
                                // same test also chooses the practice Code and how the parent is
                                // placed below.
                                if (model.Role == "Owner")
                                {
                                    pracType = "Account";
                                }
                                else
                                {
                                    pracType = "Practice";
                                }
                                parm.Add("@pPracticeType", pracType, DbType.AnsiString, ParameterDirection.Input);
                                // TOP 1 has no ORDER BY, so the server picks which matching row
                                // supplies the parent id; with no match the result is null.
                                int? parentpracticeId = sqlMain.Query<int?>("SELECT TOP 1 ParentPracticeId  FROM DataMigrationPractice where PracticeType = @pPracticeType", parm)
                                .FirstOrDefault();
                                model.MainPractice.ImgUrl = "/assets/default/img";

                                // Zero lets EF treat the row as new and take the
                                // database-generated key.
                                model.MainPractice.Id = 0;
                                if (model.Role == "Owner")
                                {
                                    model.MainPractice.Code = "VCA";
                                }
                                else
                                {
                                    model.MainPractice.Code = "VCP";
                                }

                                // Both values are overwritten in the Owner and non-Owner branches
                                // below.
                                model.MainPractice.ParentPracticeId = 0;
                                model.MainPractice.Level = 1;
                                // The literal text "string" is handled the same as null and stored
                                // as an empty NPI.
                                if (model.MainPractice.NPI == "string" || model.MainPractice.NPI == null)
                                {
                                    model.MainPractice.NPI = "";
                                }

                                model.MainPractice.Description = "Test account";
                                model.MainPractice.Level = 1;
                                // The remaining fields are copied from the first joined row; the
                                // address falls back to AddressLine2 only when AddressLine1 is
                                // null.
                                model.MainPractice.DbStatus = data[0].Dbdetail.Dbdetail.Dbdetail.DbStatus;
                                model.MainPractice.DbName = data[0].Dbdetail.Dbdetail.Dbdetail.DbName;
                                model.MainPractice.ImgUrl = "/assets/default/img";
                                model.MainPractice.Remarks = "practice";

                                model.MainPractice.DbDetailId = data[0].Dbdetail.Dbdetail.Dbdetail.Id;
                                model.MainPractice.AddedBy = TokenData.UserEmail;
                                model.MainPractice.AddedDate = DateTime.Now;
                                model.MainPractice.Address111 = data[0].PracticeSetting.AddressLine1 == null ? data[0].PracticeSetting.AddressLine2 : data[0].PracticeSetting.AddressLine1;
                                model.MainPractice.City = data[0].Dbdetail.City.Name!;
                                model.MainPractice.State = data[0].Dbdetail.Dbdetail.StateName;
                                model.MainPractice.Zip = data[0].PracticeSetting.Zip;
                                model.MainPractice.Country = data[0].PracticeSetting.Country;
                                model.MainPractice.Phone = data[0].PracticeSetting.PhoneNumber;
                                model.MainPractice.Fax = data[0].PracticeSetting.Fax;
                                model.MainPractice.ApplicationVersionNumber = "";
                                model.MainPractice.DbServer = data[0].Dbdetail.Dbdetail.Dbdetail.ConnectionString;
                                // Called before the MainPractice insert, so model.MainPractice.Id
                                // is still 0 at this point.
                                datamigrationsave(pracType, parentpracticeId, maindb, data, model);
                                MainPractice practiceModel = new MainPractice();
                                // An Owner's practice is top-level: parent 0 and Level 1, as set
                                // above.
                                if (model.Role == "Owner")
                                {
                                    practiceModel = model.MainPractice;
                                    practiceModel.ParentPracticeId = 0;
                                    practiceModel.Level = model.MainPractice.Level;

                                    await _context_main.MainPractice.AddAsync(practiceModel!);
                                    await _context_main.SaveChangesAsync();


                                }
                                else
                                {

                                    // Parent resolution in order: a practice whose
                                    // ParentPracticeId equals the looked-up id, then an Account
                                    // practice whose Id equals it, else parent 0 with Level 0.
                                    // Example: looked-up id 5, no child of 5, Account 5 at Level
                                    // 1, giving parent 5 and Level 2. If nothing matches, the
                                    // result is parent 0 and Level 1.
                                    var practiceAccount = _context_main.MainPractice.AsNoTracking();

                                    var ParentPracticeAccount = practiceAccount.Where(a => a.ParentPracticeId == parentpracticeId);
                                    int? ParentPracticeId = parentpracticeId;
                                    int? Level = 0;
                                    // Count() and First() each run a separate query against the
                                    // database.
                                    if (ParentPracticeAccount.Count() > 0)
                                    {
                                        ParentPracticeId = ParentPracticeAccount.First().Id;
                                        Level = ParentPracticeAccount.First().Level;
                                    }
                                    else
                                    {
                                        var practiceAccounts = practiceAccount.Where(a => a.PracticeType == "Account" && a.Id == parentpracticeId);
                                        if (practiceAccounts.Count() > 0)
                                        {
                                            ParentPracticeId = practiceAccounts.First().Id;
                                            Level = practiceAccounts.First().Level;
                                        }
                                        else
                                        {
                                            ParentPracticeId = 0;
                                            Level = 0;
                                        }
                                    }



                                    practiceModel = model.MainPractice;
                                    practiceModel.ParentPracticeId = ParentPracticeId;
                                    // A null Level gives 2; otherwise the parent's level plus one.
                                    practiceModel.Level = Level == null ? 2 : Level + 1;

                                    await _context_main.MainPractice.AddAsync(practiceModel!);
                                    await _context_main.SaveChangesAsync();
                                }

                                // SaveChangesAsync filled the generated Id; it is set on the
                                // in-memory user, and the link row below reads it from there.
                                user.PracticeId = practiceModel.Id;
                            }

                            #endregion

                            #region Main User Practices

                            // The new user is recorded as having assigned the practice to
                            // themself.
                            VC_BusinessAccessLayer.Models.MainDb.MainUserPractices MainUserPracticess = new VC_BusinessAccessLayer.Models.MainDb.MainUserPractices();
                            MainUserPracticess.UserId = user.Id;
                            MainUserPracticess.PracticeId = user.PracticeId;
                            MainUserPracticess.Status = true;
                            MainUserPracticess.AssignedByUserId = user.Id;

                            await _context_main.MainUserPractices.AddAsync(MainUserPracticess);
                            await _context_main.SaveChangesAsync();

                            #endregion

                        }
                        else
                        {
                            // Identity errors, such as a duplicate user name or password-rule
                            // failures, are returned as the failure list.
                            foreach (var item in result.Errors)
                            {
                                checkUser.Add(item.Description);
                            }
                            return ResponseData.FailedResponse(checkUser);
                        }
                    }

                }
                else
                {
                    return ResponseData.ErrorResponse(model.User.Email!)!;

                }

                return ResponseData.InsertResponse(checkUser);
            }
            catch (Exception)
            {
                // The practice is found through the user's link row, so it must be deleted before
                // the link rows, and the Identity user is removed last. ExecuteDelete runs
                // immediately against the database, without SaveChanges.
                if (isNewRec && newUser != null)
                {
                    // Delete newly inserted user and practice records if error occurred
                    _context_main.MainPractice.Where(a => a.Id == _context_main.MainUserPractices.Where(b => b.UserId == newUser.Id).First().PracticeId)
                        .ExecuteDelete();
                        _context_main.MainUserPractices.Where(a => a.UserId == newUser.Id).ExecuteDelete();

                    await _userManager.DeleteAsync(newUser);
                }

                // The caller receives only a generic database error, not the exception.
                return ResponseData.FailedResponse(StaticResources.DbErrorRecord)!;
            }
        }

        /// <summary>
        /// Works as a toggle only in one direction: an absent user–practice pair is inserted as
        /// active and attributed to the caller, and an existing pair is set inactive. The row is
        /// read with Dapper, so Update attaches it to the EF context and marks every column as
        /// modified.
        /// </summary>
        public void SaveMainUserPractices(MainUserPractices model)
        {
            var query = new DynamicParameters();

            var mainConnectionString = CommonUtil.GetMainConnectionString();

            var sqlMain = new SqlConnection(mainConnectionString);

            query.Add("@pUserId", model.UserId);
            query.Add("@pPracticeId", model.PracticeId);

            var claimdata = sqlMain.Query<MainUserPractices>($@"SELECT * FROM MainUserPractices WITH(NOLOCK) WHERE ( UserId = @pUserId and PracticeId = @pPracticeId )", query).FirstOrDefault();

            if (claimdata == null)
                {
                model.AssignedByUserId = TokenData.UserGUID;
                model.Status = true;
                model.AddedBy = TokenData.UserEmail;
                _context_main.MainUserPractices.Add(model);
                _context_main.SaveChanges();
            }
            else
            {
                claimdata.Status = false;
                _context_main.MainUserPractices.Update(claimdata);
                _context_main.SaveChanges();
            }
            // Saves whatever the client context is tracking; this method adds nothing to it.
            _context_client.SaveChanges();
        }


        // this function is called in Account Controller
        public ResponseModel GetUserPracticeInfo()
        {
            // Every lookup below is driven by these three token values.
            string email = TokenData.UserEmail;
            string dbName = TokenData.ContextName;
            long practiceId = TokenData.PracticeId;

            VMUserPracticeDetail model = new VMUserPracticeDetail();
            var main = CommonUtil.GetMainConnectionString();
            // The client database connection is derived from the token's practice id and context
            // name.
            var client = CommonUtil.GetConnectionString(practiceId, dbName, TokenData, "", false);



            using var con = new SqlConnection(main);
            using var conPractice = new SqlConnection(client);

            // Joins through the user's roles and requires an active MainPractice. A user with
            // several roles yields several rows, and FirstOrDefault keeps one of them. A user with
            // no role or an inactive practice gets the not-found response.
            string sqlLoadPractice =
                $@"	SELECT  u.Id as UserId, u.FirstName, u.LastName, u.ERxId, u.PracticeId, u.DbDetailId, r.Name as Role FROM AspNetUsers as u 
                                            JOIN AspNetUserRoles as ur on u.Id = ur.UserId
                                            JOIN AspNetRoles as r on ur.RoleId = r.Id
											JOIN MainPractice as mp on mp.Id = u.PracticeId AND mp.InActive = 0 
												WHERE u.Email = @pEmail ";

            // The dynamic row's properties are read by their column aliases.
            var UserPractice = con.Query(sqlLoadPractice, new { pEmail = email }).FirstOrDefault();
            if (UserPractice == null)
            {
                return ResponseData.NotFoundResponse("No practices Found");
            }

            string userId = UserPractice.UserId;

            // Produces "First, Last", e.g. "Ann, Lee".
            model.UserName = UserPractice.FirstName + ", " + UserPractice.LastName;
            model.ERxId = UserPractice.ERxId;
            model.PracticeId = UserPractice.PracticeId;
            model.DbDetailId = UserPractice.DbDetailId;
            model.UserRole = UserPractice.Role;

            // Only active links to active practices are listed, ordered by name and labelled
            // Code-Name, e.g. "VCP-North Clinic".
            string queryLoadAssignedPractices = $@"	SELECT mup.PracticeId, mp.Code + '-' + mp.Name as PracticeName 
                                            FROM MainUserPractices as mup 
                                            JOIN MainPractice as mp on mup.PracticeId = mp.Id AND mp.InActive = 0
                                            JOIN AspNetUsers as u on mup.UserId = u.Id 
												WHERE mup.userId = @pUserId AND mup.Status = 1
												ORDER BY mp.Name asc ";

            model.UserAssignedPractices = con.Query<UserAssignedPractices>(queryLoadAssignedPractices, new { pUserId = userId }).ToList();
            // The null-id "Please Select" entry always sits at index 0, even when the user has no
            // assigned practices.
            model.UserAssignedPractices.Insert(0, new UserAssignedPractices() { PracticeId = null, PracticeName = "Please Select" });


            // Client-side lookups run only for a positive practice id; otherwise these three lists
            // keep whatever the model initialises them to.
            if (practiceId > 0)
            {

               // The batch returns three result sets, so the three Read calls below must follow
               // the SELECT order: locations, then referring providers, then providers.
               string queryLoadLocations = $@" SELECT l.id LocationId, p.Id PracticeId, l.Name LocationName,  l.ColorCode LocationColorCode, l.CLIANumber LocationCliaNumber
                                            FROM Location l 
							                INNER JOIN Practice p on l.practiceId = p.Id AND p.InActive = 0
							                WHERE p.id = @pPracticeId AND l.InActive = 0

                                        SELECT  rp.Id RefProviderId, p.Id PracticeId , rp.Name RefProviderName from RefProvider rp 
                                            JOIN Practice p on rp.PracticeId = p.Id AND p.InActive = 0
                                            WHERE p.Id = @pPracticeId AND rp.InActive = 0

                                        SELECT pro.Id as ProviderId, p.Id as PracticeId, pro.Name as ProviderName FROM Provider as pro 
                                            JOIN Practice as p on pro.PracticeId = p.Id AND p.InActive = 0
                                                WHERE p.Id = @pPracticeId AND pro.InActive = 0  "; using (var multiple = conPractice.QueryMultiple(queryLoadLocations, new { pPracticeId = practiceId }))
                {
                model.UserPracticeLocations = multiple.Read<UserPracticeLocations>().ToList();
                model.UserPracticeRefProviders = multiple.Read<UserPracticeRefProviders>().ToList();
                model.UserPracticeProviders = multiple.Read<UserPracticeProviders>().ToList();
                }

                // Each list gets a null-id "Please Select" entry at index 0 for selection
                // controls.
                model.UserPracticeLocations.Insert(0, new UserPracticeLocations() { LocationId = null, PracticeId = null, LocationName = "Please Select" });
                model.UserPracticeRefProviders.Insert(0, new UserPracticeRefProviders() { RefProviderId = null, PracticeId = null, RefProviderName = "Please Select" });
                model.UserPracticeProviders.Insert(0, new UserPracticeProviders() { ProviderId = null, PracticeId = null, ProviderName = "Please Select" });
            }

            return ResponseData.FoundSuccessResponse(model);
        }

        /// <summary>
        /// Returns the active practices in the given database that are linked to the caller. The
        /// link's Status is not filtered, so inactive links are included as well.
        /// </summary>
        public ResponseModel GetDbPractices(long Id)
        {
            if (Id <= 0)
            {
                return ResponseData.ErrorResponse(Id, "Please select any client first");/*Id is actually used to pass the DbId in this case*/
            }

            string userGUID = TokenData.UserGUID;
            long practiceId = TokenData.PracticeId;



            string query = @" SELECT mp.Id Id, mp.Name Description 
                                   FROM MainPractice mp WITH(NOLOCK) 
                                        INNER JOIN MainUserPractices mup WITH(NOLOCK) ON mp.Id = mup.PracticeId
                                            WHERE mp.InActive = 0 AND mp.DbDetailId = @pDbDetailId AND mup.UserId = @pUserId ";



            SqlConnection sqlMain = new SqlConnection(CommonUtil.GetMainConnectionString());
            var practices = sqlMain.Query(query, new { pDbDetailId = Id, pUserId = userGUID }).ToList();


            // The placeholder is added only to a non-empty list, so an empty result returns
            // not-found rather than a list holding only "Please Select".
            if (practices.Count <= 0)
            {
                return ResponseData.NotFoundResponse("No practices Found")!;
            }
            else
            {
                // An anonymous object with the same Id and Description members as the dynamic rows
                // returned by Dapper.
                practices.Insert(0, new { Id = 0, Description = "Please Select" });
            }

            return ResponseData.FoundSuccessResponse(practices);
        }

        /// <summary>
        /// Passes the name as an ANSI string parameter to the stored procedure and wraps whatever
        /// comes back as a success; there is no not-found case.
        /// </summary>
        public ResponseModel GetClientPractices(string practiceName)
        {
            string sp = "SP_FindClientPracticeInfo";

            DynamicParameters query = new DynamicParameters();

            query.Add("@pPracticeName", practiceName, DbType.AnsiString, ParameterDirection.Input);


            var result = DapperUtility.ExecuteDapperProcedureToListMain(sp, query);


            return ResponseData.FoundSuccessResponse(result);
        }
    }

}
