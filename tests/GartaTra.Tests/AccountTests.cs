/*
 * Drives the account endpoints over HTTP as a signed-in client and checks the JSON answer, the
 * rows the API leaves in the main and data-migration databases, and the mail files the SMTP server
 * writes. Each test signs in through the shared ApiFixture, calls a route, wraps the call in
 * ApiFixture.Read, and then queries the database with ApiFixture.Execute. All classes in the "api"
 * collection share one database and one mailbox and run one after another. For that reason the new
 * accounts here use addresses that no other test touches.
 */
using System.Data.SqlClient;
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GartaTra.Tests
{
    /// <summary>Save, CheckIncompleteUser, FindUserByEmail, profile, roles and supervisors.</summary>
    [Collection("api")]
    public class AccountTests(ApiFixture api)
    {
        /// <summary>
        /// Builds the body for api/Account/Save: a user with fixed name and practice fields, a main
        /// practice named after the email, and the requested Role. User.Roles is always "USER"
        /// whatever role is passed. dbDetailId defaults to 1, and one test passes 99 to force the
        /// save to fail.
        /// </summary>
        private static object Account(string email, string password, string role, int dbDetailId = 1) => new
        {
            User = new { Id = (string)null, Email = email, Password = password, Roles = "USER", FirstName = "New", LastName = "Person", PracticeId = 1, DbDetailId = dbDetailId, UserType = "PMS" },
            MainPractice = new { Name = "Practice of " + email, Email = email },
            Role = role
        };

        [Fact]
        public async Task SaveCreatesUserPracticeLinkAndMigrationRecord()
        {
            var client = await api.SignedIn("admin@galmelin.local");
            var (status, body) = await ApiFixture.Read(client.PostAsJsonAsync("api/Account/Save", Account("owner1@galmelin.local", "Passw0rd!", "Owner")));
            Assert.Equal(HttpStatusCode.OK, status);
            // The stored role is expected to be USER even though Role was Owner, which matches the
            // USER carried in User.Roles.
            Assert.Equal("USER", api.Execute("SELECT r.Name FROM AspNetUsers u JOIN AspNetUserRoles ur ON ur.UserId = u.Id JOIN AspNetRoles r ON r.Id = ur.RoleId WHERE u.Email = 'owner1@galmelin.local'"));
            // With role Owner the new practice is expected to carry code VCA, linked to the user
            // through MainUserPractices.
            Assert.Equal("VCA", api.Execute("SELECT mp.Code FROM MainPractice mp JOIN MainUserPractices mup ON mup.PracticeId = mp.Id JOIN AspNetUsers u ON u.Id = mup.UserId WHERE u.Email = 'owner1@galmelin.local'"));
            Assert.Equal(1L, api.Execute("SELECT DbDetailId FROM MainPractice WHERE Email = 'owner1@galmelin.local'"));
            // The data-migration database is reached by its three-part name over the main
            // connection, which works because both databases live on the same server.
            Assert.Equal("Account", api.Execute("SELECT PracticeType FROM GalmeLinDataMigration.dbo.DataMigrationPractice WHERE PracticeName = 'Practice of owner1@galmelin.local'"));
            // The mailbox is a Maildir, so each delivered mail is one file under "new", and its To
            // header line identifies the recipient.
            Assert.Contains(Directory.GetFiles(Path.Combine(api.MailboxPath, "new")), f => File.ReadAllText(f).Contains("To: owner1@galmelin.local"));

            // The same call with role USER must give code VCP instead of VCA, so the practice code
            // follows Role.
            var practice = await ApiFixture.Read(client.PostAsJsonAsync("api/Account/Save", Account("member1@galmelin.local", "Passw0rd!", "USER")));
            Assert.Equal(HttpStatusCode.OK, practice.Status);
            Assert.Equal("VCP", api.Execute("SELECT Code FROM MainPractice WHERE Email = 'member1@galmelin.local'"));
        }

        [Fact]
        public async Task SaveRefusals()
        {
            var client = await api.SignedIn("admin@galmelin.local");
            // The clerk account is already seeded, so saving it again is refused.
            var existing = await ApiFixture.Read(client.PostAsJsonAsync("api/Account/Save", Account("clerk@galmelin.local", "Passw0rd!", "Owner")));
            Assert.Equal(HttpStatusCode.BadRequest, existing.Status);
            // "abc" is shorter than the six characters the API demands. The test then requires
            // that no user row exists and no mail went out.
            var weak = await ApiFixture.Read(client.PostAsJsonAsync("api/Account/Save", Account("weak@galmelin.local", "abc", "Owner")));
            Assert.Equal(HttpStatusCode.BadRequest, weak.Status);
            Assert.Contains("Passwords must be at least 6 characters.", (string)weak.Body["ResponseMessage"]);
            Assert.Null(api.Execute("SELECT Id FROM AspNetUsers WHERE Email = 'weak@galmelin.local'"));
            Assert.DoesNotContain(Directory.GetFiles(Path.Combine(api.MailboxPath, "new")), f => File.ReadAllText(f).Contains("To: weak@galmelin.local"));
            // DbDetailId 99 makes the save fail with the generic message, and the user row must
            // not remain afterwards either.
            var failed = await ApiFixture.Read(client.PostAsJsonAsync("api/Account/Save", Account("nodb@galmelin.local", "Passw0rd!", "Owner", 99)));
            Assert.Equal("An error occurred while saving the record.", (string)failed.Body["ResponseMessage"]);
            Assert.Null(api.Execute("SELECT Id FROM AspNetUsers WHERE Email = 'nodb@galmelin.local'"));
            // PracticeId sent as the string "one" cannot bind to a number, so model binding
            // rejects the request with 400 and the error text names the field.
            var invalid = await client.PostAsync("api/Account/Save", new StringContent("{\"User\":{\"PracticeId\":\"one\"}}", System.Text.Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.BadRequest, invalid.StatusCode);
            Assert.Contains("PracticeId", await invalid.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task CheckIncompleteUserAnswersTheProceduresMessage()
        {
            var client = await api.SignedIn("admin@galmelin.local");
            // The newuser account is seeded as never having changed its first password; the clerk
            // account counts as complete.
            var (status, body) = await ApiFixture.Read(client.PostAsJsonAsync("api/Account/CheckIncompleteUser", new { Email = "newuser@galmelin.local" }));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("Password has not been changed for the first time.", (string)body["ResponseMessage"]);
            var complete = await ApiFixture.Read(client.PostAsJsonAsync("api/Account/CheckIncompleteUser", new { Email = "clerk@galmelin.local" }));
            Assert.Equal("User profile is complete.", (string)complete.Body["ResponseMessage"]);
        }

        [Fact]
        public async Task FindUserByEmailReadsMainOrClientByUserType()
        {
            var client = await api.SignedIn("admin@galmelin.local");
            // The PMS segment reads the main database: the admin is expected as SUPER ADMIN with
            // two assigned practices and a non-empty ERxEmail.
            var pms = (await ApiFixture.Read(client.GetAsync("api/Account/FindUserByEmail/PMS/admin@galmelin.local"))).Body["DataModel"];
            Assert.Equal("SUPER ADMIN", (string)pms["RoleName"]);
            Assert.Equal(2, ((JArray)pms["UserAssignedPractices"]).Count);
            Assert.False(string.IsNullOrEmpty((string)pms["ERxEmail"]));
            var ehr = (await ApiFixture.Read(client.GetAsync("api/Account/FindUserByEmail/EHR/ehr@galmelin.local"))).Body["DataModel"];
            Assert.Equal("EHR", (string)ehr["UserType"]);
            Assert.NotNull((string)ehr["ERxId"]);
            // An unknown email gives 400 with the same message for both the BOTH and the EHR user
            // types.
            foreach (string userType in new[] { "BOTH", "EHR" })
            {
                var unknown = await ApiFixture.Read(client.GetAsync($"api/Account/FindUserByEmail/{userType}/nobody@galmelin.local"));
                Assert.Equal(HttpStatusCode.BadRequest, unknown.Status);
                Assert.Equal("No User found with given email", (string)unknown.Body["ResponseMessage"]);
            }
        }

        [Fact]
        public async Task ProfileAndRolesFollowTheCallersRole()
        {
            var admin = await api.SignedIn("admin@galmelin.local");
            var profile = (await ApiFixture.Read(admin.GetAsync("api/Account/GetRegisterUserProfile"))).Body["DataModel"];
            // The counts of 8 roles, 2 teams and 2 designations come from the seed data for the
            // super admin.
            Assert.Equal(8, ((JArray)profile["Roles"]).Count);
            Assert.Equal(2, ((JArray)profile["Teams"]).Count);
            Assert.Equal(2, ((JArray)profile["Designations"]).Count);
            var biller = await api.SignedIn("biller@galmelin.local");
            var roles = (JArray)(await ApiFixture.Read(biller.GetAsync("api/Account/GetAllRoles"))).Body["DataModel"];
            // The biller sees only Owner and USER. Sorting the names with Order() keeps the test
            // independent of the order the API returns them in.
            Assert.Equal(new[] { "Owner", "USER" }, roles.Select(r => (string)r["Name"]).Order());
        }

        [Fact]
        public async Task SupervisorsAreFilteredAndSeniorRolesRefused()
        {
            var client = await api.SignedIn("admin@galmelin.local");
            // Role USER with team 1 and designation 1 must match exactly one user, the biller;
            // Single() throws on zero or several matches.
            var (status, body) = await ApiFixture.Read(client.PostAsJsonAsync("api/Account/FindRoleTeamSupervisors", new { Role = "USER", TeamId = 1, DesignationId = 1 }));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("biller@galmelin.local", (string)((JArray)body["DataModel"]).Single()["Email"]);
            // Asking for supervisors of the Senior Manager role is refused outright.
            var senior = await ApiFixture.Read(client.PostAsJsonAsync("api/Account/FindRoleTeamSupervisors", new { Role = "Senior Manager" }));
            Assert.Equal(HttpStatusCode.BadRequest, senior.Status);
            Assert.Equal("Not allowed to see higher supervisors.", (string)senior.Body["ResponseMessage"]);
        }
    }
}
