/*
 * Checks sign-in and what follows from it: the login log row, rights read from role, user or
 * client-database tables, refreshed tokens, practice switches and the logout stamp. Several tests
 * change shared seeded rows such as the clerk's practice, role and rights, and restore them in
 * finally blocks because the other test classes reuse the same database. The login refusals are
 * checked by message, and the lockout test follows BlockNote step by step in the database.
 */
using System.Data.SqlClient;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GartaTra.Tests
{
    /// <summary>Login, RefreshToken, rights, practice switches and the logout time.</summary>
    [Collection("api")]
    public class SignInTests(ApiFixture api)
    {
        [Fact]
        public async Task PmsLoginGivesTokenLogAndRoleRights()
        {
            var (status, body) = await api.Login("admin@galmelin.local");
            Assert.Equal(HttpStatusCode.OK, status);
            var data = body["DataModel"];
            // LogId is the id of the new UserLoginLog row, read by three-part name because Execute
            // uses the main connection.
            long logId = (long)data["LogId"];
            Assert.Equal("admin@galmelin.local", api.Execute("SELECT username FROM GalmeLinClient.dbo.UserLoginLog WHERE id = @Id", new SqlParameter("@Id", logId)));
            Assert.True((bool)data["RightData"]["Dashboard"]);
            // TimeOut is expected to be 30.
            Assert.Equal(30, (int)data["TimeOut"]);
        }

        [Fact]
        public async Task EhrLoginTakesRightsFromTheClientDatabase()
        {
            // EHR rights come from the client database and are keyed Module.Action, for example
            // Patient.View.
            var (status, body) = await api.Login("ehr@galmelin.local");
            Assert.Equal(HttpStatusCode.OK, status);
            var rights = (JObject)body["DataModel"]["RightData"];
            Assert.True((bool)rights["Patient.View"]);
            Assert.False((bool)rights["Encounter.Sign"]);
        }

        [Fact]
        public async Task LoginRefusals()
        {
            // Unknown, blocked and deactivated accounts get the same answer as a wrong password.
            foreach (string email in new[] { "nobody@galmelin.local", "blocked@galmelin.local", "inactive@galmelin.local" })
            {
                Assert.Equal("Invalid Email Address or Password.", (string)(await api.Login(email)).Body["ResponseMessage"]);
            }
            // The remaining refusals each have their own message: a first password never changed,
            // a session already running, and an expired password with 400.
            Assert.Equal("The password has not changed for the very first time.", (string)(await api.Login("newuser@galmelin.local")).Body["ResponseMessage"]);
            Assert.StartsWith("This Account has been already running", (string)(await api.Login("busy@galmelin.local")).Body["ResponseMessage"]);
            var (status, body) = await api.Login("expired@galmelin.local");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.StartsWith("Due To Password Expire", (string)body["ResponseMessage"]);
        }

        [Fact]
        public async Task FourthWrongPasswordInARowBlocksTheAccount()
        {
            // Three failures count the remaining attempts down 2, 1, 0, and the fourth blocks the
            // account. The response message stays the same generic text throughout.
            string[] expected =
            {
                "Due to Invalid Password. You have 2 Attempts Left.",
                "Due to Invalid Password. You have 1 Attempts Left.",
                "Due to Invalid Password. You have 0 Attempts Left.",
                "Due to Invalid Password. Account Blocked."
            };
            foreach (string note in expected)
            {
                var (status, body) = await api.Login("lockout@galmelin.local", "Wrong0ne!");
                Assert.Equal(HttpStatusCode.BadRequest, status);
                Assert.Equal("Invalid Email Address or Password.", (string)body["ResponseMessage"]);
                Assert.Equal(note, api.Execute("SELECT BlockNote FROM AspNetUsers WHERE Email = 'lockout@galmelin.local'"));
            }
            // Once blocked, even the right password is refused.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Login("lockout@galmelin.local")).Status);
        }

        [Fact]
        public async Task UserWithoutPracticeOrUserTypeSignsIn()
        {
            // Clears the clerk's practice and user type; the finally block restores PracticeId 1
            // and PMS for the other tests.
            api.Execute("UPDATE AspNetUsers SET PracticeId = NULL, UserType = NULL WHERE Email = 'clerk@galmelin.local'");
            try
            {
                var (status, body) = await api.Login("clerk@galmelin.local");
                Assert.Equal(HttpStatusCode.OK, status);
                var client = api.Bearer((string)body["DataModel"]["token"]);
                // Signing in and GetUserInfo still work, but the practice-bound calls answer "No
                // practices Found".
                Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/Account/GetUserInfo")).StatusCode);
                var practiceInfo = await ApiFixture.Read(client.GetAsync("api/Account/GetUserPracticeInfo"));
                Assert.Equal("No practices Found", (string)practiceInfo.Body["ResponseMessage"]);
                var refreshed = await ApiFixture.Read(client.GetAsync("api/Account/RefreshToken"));
                Assert.Equal("No practices Found", (string)refreshed.Body["ResponseMessage"]);
            }
            finally
            {
                api.Execute("UPDATE AspNetUsers SET PracticeId = 1, UserType = 'PMS' WHERE Email = 'clerk@galmelin.local'");
            }
        }

        [Fact]
        public async Task FirstLoginWithResetSendsTheResetMail()
        {
            // Reset true on a first login mails a reset link instead of signing in, and ResetToken
            // finding it proves the mail arrived.
            var (status, body) = await api.Login("newuser@galmelin.local", reset: true);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("An Email has been send to you. Please Reset your password.", (string)body["ResponseMessage"]);
            Assert.NotNull(api.ResetToken("newuser@galmelin.local"));
        }

        [Fact]
        public async Task UserRightSwitchedOffIsTakenFromTheRoleRights()
        {
            // The biller's Billing right must be absent, which a JObject reports as null, while
            // Dashboard still comes from the role.
            var rights = (JObject)(await api.Login("biller@galmelin.local")).Body["DataModel"]["RightData"];
            Assert.True((bool)rights["Dashboard"]);
            Assert.Null(rights["Billing"]);
        }

        [Fact]
        public async Task RefreshedTokenAndRightsServeTheSameUser()
        {
            var client = await api.SignedIn("biller@galmelin.local");
            var (status, body) = await ApiFixture.Read(client.GetAsync("api/Account/RefreshToken"));
            Assert.Equal(HttpStatusCode.OK, status);
            // The refreshed token must serve the same rights: Dashboard without Billing.
            var refreshed = api.Bearer((string)body["DataModel"]["token"]);
            var rights = (await ApiFixture.Read(refreshed.GetAsync("api/Account/GetUserRightsAfterRefresh"))).Body["DataModel"]["RightObj"];
            Assert.True((bool)rights["Dashboard"]);
            Assert.Null(rights["Billing"]);
        }

        [Fact]
        public async Task SwitchPracticeMovesTheUserAndReadsThatPracticesRights()
        {
            var client = await api.SignedIn("ehr@galmelin.local");
            // The answer names its token AuthToken and carries a loginId, and
            // AspNetUsers.PracticeId must now be 2.
            var (status, body) = await ApiFixture.Read(client.GetAsync("api/Account/SwitchPractice/2"));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True((long)body["DataModel"]["loginId"] > 0);
            Assert.Equal(2L, api.Execute("SELECT PracticeId FROM AspNetUsers WHERE Email = 'ehr@galmelin.local'"));
            var inPractice2 = api.Bearer((string)body["DataModel"]["AuthToken"]);
            // In practice 2 the EHR rights include Reports.View but not Patient.View.
            var rights = (await ApiFixture.Read(inPractice2.GetAsync("api/Account/GetEHRUserRights"))).Body["DataModel"]["AppModuleRights"];
            Assert.True((bool)rights["Reports.View"]);
            Assert.Null(rights["Patient.View"]);
            // Switching back with the new token puts the EHR user in practice 1 again for later
            // tests.
            var back = await ApiFixture.Read(inPractice2.GetAsync("api/Account/SwitchPractice/1"));
            Assert.Equal(HttpStatusCode.OK, back.Status);
            // A practice the user is not linked to gives 400 with an "Unexpected Error Occurred"
            // message.
            var unlinked = await ApiFixture.Read(client.GetAsync("api/Account/SwitchPractice/99"));
            Assert.Equal(HttpStatusCode.BadRequest, unlinked.Status);
            Assert.StartsWith("Unexpected Error Occurred", (string)unlinked.Body["ResponseMessage"]);
        }

        [Fact]
        public async Task SwitchPracticeAppliesAPmsUsersOwnRights()
        {
            // clerk@ (UserId 3, role USER) loses Patients in Alpha Practice; with a role that has no
            // default rights, its own active right is what it gets.
            api.Execute("INSERT INTO AppUserRights (UserId, PracticeId, AppModuleId, IsActive, InActive) VALUES (3, 1, 2, 0, 1), (3, 1, 5, 1, 0)");
            try
            {
                // Signs in after the insert, so the new rows exist before any switch reads them.
                var client = await api.SignedIn("clerk@galmelin.local");
                var rights = (await ApiFixture.Read(client.GetAsync("api/Account/SwitchPractice/1"))).Body["DataModel"]["UserRights"];
                Assert.True((bool)rights["Dashboard"]);
                Assert.Null(rights["Patients"]);
                // Moves the clerk to the ADMIN role, after which the switch must report Reports as
                // granted.
                api.Execute("UPDATE AspNetUserRoles SET RoleId = (SELECT Id FROM AspNetRoles WHERE Name = 'ADMIN') WHERE UserId = (SELECT Id FROM AspNetUsers WHERE Email = 'clerk@galmelin.local')");
                rights = (await ApiFixture.Read(client.GetAsync("api/Account/SwitchPractice/1"))).Body["DataModel"]["UserRights"];
                Assert.True((bool)rights["Reports"]);
            }
            finally
            {
                // Restores role USER and removes the inserted rights even when an assertion
                // failed.
                api.Execute("UPDATE AspNetUserRoles SET RoleId = (SELECT Id FROM AspNetRoles WHERE Name = 'USER') WHERE UserId = (SELECT Id FROM AspNetUsers WHERE Email = 'clerk@galmelin.local')");
                api.Execute("DELETE FROM AppUserRights WHERE UserId = 3");
            }
        }

        [Fact]
        public async Task SwitchPracticeForAdminAnswersAToken()
        {
            var client = await api.SignedIn("admin@galmelin.local");
            // Unlike SwitchPractice, this answer names its token "token".
            var (status, body) = await ApiFixture.Read(client.GetAsync("api/Account/SwitchPracticeForAdmin/2"));
            Assert.Equal(HttpStatusCode.OK, status);
            var inPractice2 = api.Bearer((string)body["DataModel"]["token"]);
            Assert.Equal(HttpStatusCode.OK, (await inPractice2.GetAsync("api/Account/SwitchPracticeForAdmin/1")).StatusCode);
            // Practice 99 gets 400 here as well.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("api/Account/SwitchPracticeForAdmin/99")).StatusCode);
        }

        [Fact]
        public async Task UpdateServerLogoutTimeStampsTheLoginRow()
        {
            var (_, body) = await api.Login("clerk@galmelin.local");
            long logId = (long)body["DataModel"]["LogId"];
            var client = api.Bearer((string)body["DataModel"]["token"]);
            // UpdateServerLogoutTime takes the LogId from the login and must stamp
            // serverlogoutdatetime on that row.
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/Account/UpdateServerLogoutTime?id=" + logId)).StatusCode);
            Assert.NotEqual(DBNull.Value, api.Execute("SELECT serverlogoutdatetime FROM GalmeLinClient.dbo.UserLoginLog WHERE id = @Id", new SqlParameter("@Id", logId)));
        }
    }
}
