/*
 * Exercises the account user-listing endpoints over HTTP as the signed-in practice admin, checking
 * which seeded users each search returns. Each test signs in through the shared api fixture, posts
 * a JSON body, and reads status and parsed body back with ApiFixture.Read. The paged search tests
 * share one request shape built by Criteria and one response reader, Emails.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GartaTra.Tests
{
    /// <summary>FindAllUserNode, FindAllUsers, FindUsers, FindBillingUsers and FindGalmeLinUsers.</summary>
    [Collection("api")]
    public class UserListTests(ApiFixture api)
    {
        /// <summary>
        /// Pairs alternate key then value, so ("NAME","Clerk","TEAMID","1") becomes two Param_list
        /// entries; an odd count leaves a one-element chunk and p[1] throws. Only page one of 50 is
        /// requested.
        /// </summary>
        private static object Criteria(params string[] pairs) => new
        {
            Param_list = pairs.Chunk(2).Select(p => new { Key = p[0], Value = p[1] }).ToArray(),
            PageNumber = 1,
            PageSize = 50
        };

        /// <summary>
        /// Reads the paged shape DataModel.Data; the tree and flat endpoints put users directly
        /// under DataModel, so they don't use this helper.
        /// </summary>
        private static string[] Emails(JToken body) => body["DataModel"]["Data"].Select(u => (string)u["Email"]).ToArray();

        [Fact]
        public async Task UserNodesNestByReportingTo()
        {
            var client = await api.SignedIn("admin@galmelin.local");
            var (status, body) = await ApiFixture.Read(client.PostAsJsonAsync("api/Account/FindAllUserNode", new { Email = "admin@galmelin.local" }));
            Assert.Equal(HttpStatusCode.OK, status);
            // Walks one level per reporting link, admin to biller to clerk; Single fails if any
            // level has other than one sub-user.
            var root = body["DataModel"].Single(n => (string)n["Email"] == "admin@galmelin.local");
            var biller = root["SubUsers"].Single();
            Assert.Equal("biller@galmelin.local", (string)biller["Email"]);
            Assert.Equal("clerk@galmelin.local", (string)biller["SubUsers"].Single()["Email"]);
        }

        [Fact]
        public async Task AllUsersIsTheFlatListOfThePractice()
        {
            var client = await api.SignedIn("admin@galmelin.local");
            var users = (JArray)(await ApiFixture.Read(client.PostAsJsonAsync("api/Account/FindAllUsers", new { Email = "" }))).Body["DataModel"];
            Assert.Contains(users, u => (string)u["Email"] == "clerk@galmelin.local");
            // The flat list sends SubUsers as an explicit JSON null instead of nested children.
            Assert.All(users, u => Assert.Equal(JTokenType.Null, u["SubUsers"].Type));
        }

        [Fact]
        public async Task FindUsersFiltersThePracticesUsers()
        {
            var client = await api.SignedIn("admin@galmelin.local");
            var (status, body) = await ApiFixture.Read(client.PostAsJsonAsync("api/Account/FindUsers", Criteria("CRITERIA", "bill")));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(new[] { "biller@galmelin.local" }, Emails(body));
            // TotalRecords must match the one filtered row, not the practice's full user count.
            Assert.Equal(1, (int)body["DataModel"]["TotalRecords"]);
            var blocked = (await ApiFixture.Read(client.PostAsJsonAsync("api/Account/FindUsers", Criteria("BLOCKEDUSER", "true")))).Body;
            Assert.Contains("blocked@galmelin.local", Emails(blocked));
            Assert.DoesNotContain("clerk@galmelin.local", Emails(blocked));
        }

        [Fact]
        public async Task FindBillingUsersAppliesEachCriterion()
        {
            var client = await api.SignedIn("admin@galmelin.local");
            async Task<string[]> Find(params string[] pairs) => Emails((await ApiFixture.Read(client.PostAsJsonAsync("api/Account/FindBillingUsers", Criteria(pairs)))).Body);
            Assert.Equal(new[] { "biller@galmelin.local" }, await Find("USERTYPE", "Billing"));
            Assert.Equal(new[] { "clerk@galmelin.local" }, await Find("NAME", "Clerk", "TEAMID", "1"));
            // DBDETAILID gets a non-numeric value, yet the call still returns the ehr user.
            Assert.Equal(new[] { "ehr@galmelin.local" }, await Find("EMAIL", "ehr@", "DBDETAILID", "one"));
        }

        [Fact]
        public async Task FindGalmeLinUsersRoutesByUserType()
        {
            var client = await api.SignedIn("admin@galmelin.local");
            async Task<string[]> Find(string userType) => Emails((await ApiFixture.Read(client.PostAsJsonAsync("api/Account/FindGalmeLinUsers", Criteria("USERTYPE", userType)))).Body);
            Assert.Equal(new[] { "biller@galmelin.local" }, await Find("BILLING"));
            Assert.Contains("clerk@galmelin.local", await Find("EHR"));
            // Only the 200 status is checked for a null user type, not the users returned.
            Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("api/Account/FindGalmeLinUsers", Criteria("USERTYPE", null))).StatusCode);
        }
    }
}
