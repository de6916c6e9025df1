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
            long logId = (long)data["LogId"];
            Assert.Equal("admin@galmelin.local", api.Execute("SELECT username FROM GalmeLinClient.dbo.UserLoginLog WHERE id = @Id", new SqlParameter("@Id", logId)));
            Assert.True((bool)data["RightData"]["Dashboard"]);
            Assert.Equal(30, (int)data["TimeOut"]);
        }

        [Fact]
        public async Task EhrLoginTakesRightsFromTheClientDatabase()
        {
            var (status, body) = await api.Login("ehr@galmelin.local");
            Assert.Equal(HttpStatusCode.OK, status);
            var rights = (JObject)body["DataModel"]["RightData"];
            Assert.True((bool)rights["Patient.View"]);
            Assert.False((bool)rights["Encounter.Sign"]);
        }

        [Fact]
        public async Task LoginRefusals()
        {
            Assert.Equal("Invalid Email Address.", (await api.Login("nobody@galmelin.local")).Body["ResponseMessage"]);
            Assert.Equal("Due to Invalid Password. Account Blocked.", (await api.Login("blocked@galmelin.local")).Body["ResponseMessage"]);
            Assert.Contains("is currently deactivated", (string)(await api.Login("inactive@galmelin.local")).Body["ResponseMessage"]);
            Assert.Equal("The password has not changed for the very first time.", (await api.Login("newuser@galmelin.local")).Body["ResponseMessage"]);
            Assert.StartsWith("This Account has been already running", (string)(await api.Login("busy@galmelin.local")).Body["ResponseMessage"]);
            var (status, body) = await api.Login("expired@galmelin.local");
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.StartsWith("Due To Password Expire", (string)body["ResponseMessage"]);
        }

        [Fact]
        public async Task FourthWrongPasswordInARowBlocksTheAccount()
        {
            string[] expected =
            {
                "Due to Invalid Password. You have 2 Attempts Left.",
                "Due to Invalid Password. You have 1 Attempts Left.",
                "Due to Invalid Password. You have 0 Attempts Left.",
                "Due to Invalid Password. Account Blocked."
            };
            foreach (string message in expected)
            {
                var (status, body) = await api.Login("lockout@galmelin.local", "Wrong0ne!");
                Assert.Equal(HttpStatusCode.BadRequest, status);
                Assert.Equal(message, (string)body["ResponseMessage"]);
            }
            Assert.Equal("Due to Invalid Password. Account Blocked.", (await api.Login("lockout@galmelin.local")).Body["ResponseMessage"]);
        }

        [Fact]
        public async Task FirstLoginWithResetSendsTheResetMail()
        {
            var (status, body) = await api.Login("newuser@galmelin.local", reset: true);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("An Email has been send to you. Please Reset your password.", (string)body["ResponseMessage"]);
            Assert.NotNull(api.ResetToken("newuser@galmelin.local"));
        }

        [Fact]
        public async Task UserRightSwitchedOffIsTakenFromTheRoleRights()
        {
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
            var refreshed = api.Bearer((string)body["DataModel"]["token"]);
            var rights = (await ApiFixture.Read(refreshed.GetAsync("api/Account/GetUserRightsAfterRefresh"))).Body["DataModel"]["RightObj"];
            Assert.True((bool)rights["Dashboard"]);
            Assert.Null(rights["Billing"]);
        }

        [Fact]
        public async Task SwitchPracticeMovesTheUserAndReadsThatPracticesRights()
        {
            var client = await api.SignedIn("ehr@galmelin.local");
            var (status, body) = await ApiFixture.Read(client.GetAsync("api/Account/SwitchPractice/2"));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True((long)body["DataModel"]["loginId"] > 0);
            Assert.Equal(2L, api.Execute("SELECT PracticeId FROM AspNetUsers WHERE Email = 'ehr@galmelin.local'"));
            var inPractice2 = api.Bearer((string)body["DataModel"]["AuthToken"]);
            var rights = (await ApiFixture.Read(inPractice2.GetAsync("api/Account/GetEHRUserRights"))).Body["DataModel"]["AppModuleRights"];
            Assert.True((bool)rights["Reports.View"]);
            Assert.Null(rights["Patient.View"]);
            var back = await ApiFixture.Read(inPractice2.GetAsync("api/Account/SwitchPractice/1"));
            Assert.Equal(HttpStatusCode.OK, back.Status);
            var unlinked = await ApiFixture.Read(client.GetAsync("api/Account/SwitchPractice/99"));
            Assert.Equal(HttpStatusCode.BadRequest, unlinked.Status);
            Assert.StartsWith("Unexpected Error Occurred", (string)unlinked.Body["ResponseMessage"]);
        }

        [Fact]
        public async Task SwitchPracticeForAdminAnswersAToken()
        {
            var client = await api.SignedIn("admin@galmelin.local");
            var (status, body) = await ApiFixture.Read(client.GetAsync("api/Account/SwitchPracticeForAdmin/2"));
            Assert.Equal(HttpStatusCode.OK, status);
            var inPractice2 = api.Bearer((string)body["DataModel"]["token"]);
            Assert.Equal(HttpStatusCode.OK, (await inPractice2.GetAsync("api/Account/SwitchPracticeForAdmin/1")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("api/Account/SwitchPracticeForAdmin/99")).StatusCode);
        }

        [Fact]
        public async Task UpdateServerLogoutTimeStampsTheLoginRow()
        {
            var (_, body) = await api.Login("clerk@galmelin.local");
            long logId = (long)body["DataModel"]["LogId"];
            var client = api.Bearer((string)body["DataModel"]["token"]);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/Account/UpdateServerLogoutTime?id=" + logId)).StatusCode);
            Assert.NotEqual(DBNull.Value, api.Execute("SELECT serverlogoutdatetime FROM GalmeLinClient.dbo.UserLoginLog WHERE id = @Id", new SqlParameter("@Id", logId)));
        }
    }
}
