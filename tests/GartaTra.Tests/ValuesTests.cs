/*
 * Checks the fixed sample values endpoint and that an authorized account action answers 401 when
 * called without signing in.
 */
using System.Net;
using Xunit;

namespace GartaTra.Tests
{
    [Collection("api")]
    public class ValuesTests(ApiFixture api)
    {
        [Fact]
        public async Task ValuesAnswersItsFixedValues()
        {
            Assert.Equal("[\"value1\",\"value2\"]", await api.Client.GetStringAsync("api/values"));
            Assert.Equal("value", await api.Client.GetStringAsync("api/values/5"));
        }

        [Fact]
        public async Task AuthorizedActionWithoutTokenAnswers401()
        {
            // Uses api.Client instead of a SignedIn client, so no token is attached.
            var response = await api.Client.GetAsync("api/Account/GetAllRoles");
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }
    }
}
