/*
 * Checks the endpoints that return practice, location, provider and user lists for the signed-in
 * user. The results depend on the caller: the super admin sees every practice while the clerk sees
 * only the linked one. Dropdown lists start with a "Please Select" entry. Each test signs in,
 * reads the JSON through ApiFixture.Read, and compares against the seeded practices Alpha and
 * Beta.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GartaTra.Tests
{
    /// <summary>The practice information jobs.</summary>
    [Collection("api")]
    public class PracticeTests(ApiFixture api)
    {
        [Fact]
        public async Task UserPracticeInfoListsPracticesAndTheClientDatabasesLists()
        {
            var client = await api.SignedIn("admin@galmelin.local");
            var (status, body) = await ApiFixture.Read(client.GetAsync("api/Account/GetUserPracticeInfo"));
            Assert.Equal(HttpStatusCode.OK, status);
            var data = body["DataModel"];
            Assert.Equal("SUPER ADMIN", (string)data["UserRole"]);
            // Practice names come as Code-Name, for example "VCA-Alpha Practice", after the
            // placeholder entry.
            Assert.Equal(new[] { "Please Select", "VCA-Alpha Practice", "VCP-Beta Practice" }, data["UserAssignedPractices"].Select(p => (string)p["PracticeName"]));
            Assert.Equal("Please Select", (string)data["UserPracticeLocations"][0]["LocationName"]);
            // Three location entries, the first of them the placeholder.
            Assert.Equal(3, ((JArray)data["UserPracticeLocations"]).Count);
            Assert.True(((JArray)data["UserPracticeProviders"]).Count > 1);
            Assert.True(((JArray)data["UserPracticeRefProviders"]).Count > 1);
        }

        [Fact]
        public async Task AssignedPracticesAreAllForSuperAdminElseTheLinkedOnes()
        {
            var admin = await api.SignedIn("admin@galmelin.local");
            var all = (JArray)(await ApiFixture.Read(admin.GetAsync("api/Account/FindUserAssignedPractices"))).Body["DataModel"];
            // The super admin gets every practice, with no placeholder in this list.
            Assert.Equal(new[] { "VCA-Alpha Practice", "VCP-Beta Practice" }, all.Select(p => (string)p["Label"]));
            var clerk = await api.SignedIn("clerk@galmelin.local");
            var linked = (JArray)(await ApiFixture.Read(clerk.GetAsync("api/Account/FindUserAssignedPractices"))).Body["DataModel"];
            // The clerk is linked to Alpha only, so Beta must not appear.
            Assert.Equal(new[] { "VCA-Alpha Practice" }, linked.Select(p => (string)p["Label"]));
        }

        [Fact]
        public async Task PracticesByNameFromBothProcedures()
        {
            var client = await api.SignedIn("clerk@galmelin.local");
            // Both routes filter by practice name. GetPracticeDbInfo must answer an empty array,
            // not an error, for a practice with no matching database record.
            var clientPractices = (JArray)(await ApiFixture.Read(client.GetAsync("api/Account/GetClientPractices/Beta"))).Body["DataModel"];
            Assert.Equal("Beta Practice", (string)clientPractices.Single()["PracticeName"]);
            var dbPractices = (JArray)(await ApiFixture.Read(client.GetAsync("api/Account/GetPracticeDbInfo/Alpha"))).Body["DataModel"];
            Assert.Equal("GalmeLinClient", (string)dbPractices.Single()["ContextName"]);
            Assert.Empty((JArray)(await ApiFixture.Read(client.GetAsync("api/Account/GetPracticeDbInfo/Beta"))).Body["DataModel"]);
        }

        [Fact]
        public async Task DbPracticesAndTheirErrors()
        {
            var client = await api.SignedIn("admin@galmelin.local");
            var (status, body) = await ApiFixture.Read(client.GetAsync("api/Account/GetDbPractices/1"));
            Assert.Equal(HttpStatusCode.OK, status);
            // The placeholder is sorted first and the rest alphabetically, so the test does not
            // depend on the order the API returns.
            Assert.Equal(new[] { "Please Select", "Alpha Practice", "Beta Practice" }, body["DataModel"].Select(p => (string)p["Description"]).OrderBy(d => d != "Please Select").ThenBy(d => d));
            // Client id 0 means no client was chosen and gets its own message; id 99 has no
            // practices and gets 400.
            var noClient = await ApiFixture.Read(client.GetAsync("api/Account/GetDbPractices/0"));
            Assert.Equal("Please select any client first", (string)noClient.Body["ResponseMessage"]);
            var none = await ApiFixture.Read(client.GetAsync("api/Account/GetDbPractices/99"));
            Assert.Equal(HttpStatusCode.BadRequest, none.Status);
            Assert.Equal("No practices Found", (string)none.Body["ResponseMessage"]);
        }

        [Fact]
        public async Task UserInfoReadsPmsOrEhrLoginInfoAndThePracticesData()
        {
            var admin = await api.SignedIn("admin@galmelin.local");
            var (status, body) = await ApiFixture.Read(admin.GetAsync("api/Account/GetUserInfo"));
            Assert.Equal(HttpStatusCode.OK, status);
            var data = body["DataModel"];
            // JToken indexing is case-sensitive, so the camelCase keys here and the PascalCase
            // keys inside them must match the API exactly.
            Assert.Equal("PMS", (string)data["loginInfo"]["UserType"]);
            Assert.Equal("Alpha Practice", (string)data["practiceDetail"]["Name"]);
            Assert.NotEmpty((JArray)data["usersLocation"]);
            Assert.NotEmpty((JArray)data["practiceProviders"]);
            Assert.Contains(data["practiceUsers"], u => (string)u["Email"] == "clerk@galmelin.local");
            Assert.False(string.IsNullOrEmpty((string)data["configInfo"]["OrganizationName"]));
            var ehr = await api.SignedIn("ehr@galmelin.local");
            // For an EHR user the loginInfo part must carry the EHR type and an ERxEmail.
            var ehrInfo = (await ApiFixture.Read(ehr.GetAsync("api/Account/GetUserInfo"))).Body["DataModel"]["loginInfo"];
            Assert.Equal("EHR", (string)ehrInfo["UserType"]);
            Assert.False(string.IsNullOrEmpty((string)ehrInfo["ERxEmail"]));
        }

        [Fact]
        public async Task UserLoginInfoAdminGathersUserPracticeAndUsers()
        {
            var client = await api.SignedIn("admin@galmelin.local");
            var (status, body) = await ApiFixture.Read(client.GetAsync("api/Account/GetUserLoginInfoAdmin"));
            Assert.Equal(HttpStatusCode.OK, status);
            // The admin view gathers the login info, the practice logo details and the user list
            // in one answer.
            Assert.Equal("admin@galmelin.local", (string)body["DataModel"]["UserLoginInfo"]["userEmail"]);
            Assert.Equal("Alpha Practice", (string)body["DataModel"]["PracticeLogoInfo"]["Name"]);
            Assert.NotEmpty((JArray)body["DataModel"]["UserList"]);
        }
    }
}
