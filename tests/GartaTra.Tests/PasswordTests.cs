/*
 * Checks the password flows end to end. The reset link is taken from the mailbox the SMTP server
 * writes, its token is unwrapped with RevealToken, and each new password is proven by signing in
 * again through ApiFixture.Login. Every password travels encrypted with EncryptPassword, as the
 * API's clients send it.
 */
using System.Net;
using System.Net.Http.Json;
using Xunit;

namespace GartaTra.Tests
{
    /// <summary>SendPasswordResetLink, ResetPassword and ChangePassword.</summary>
    [Collection("api")]
    public class PasswordTests(ApiFixture api)
    {
        [Fact]
        public async Task ResetLinkIsMailedWithATokenThatSignsNobodyIn()
        {
            // Asked without signing in, through the fixture's plain client.
            var (status, _) = await ApiFixture.Read(api.Client.GetAsync("api/Account/SendPasswordResetLink/clerk@galmelin.local"));
            Assert.Equal(HttpStatusCode.OK, status);
            // The mailed reset token used as a bearer must be refused with 401, so it cannot stand
            // in for a sign-in.
            var client = api.Bearer(api.ResetToken("clerk@galmelin.local"));
            var user = await ApiFixture.Read(client.GetAsync("api/Account/FindUserByEmail/PMS/clerk@galmelin.local"));
            Assert.Equal(HttpStatusCode.Unauthorized, user.Status);
            // An unknown address gets 400 and is not silently accepted.
            var unknown = await ApiFixture.Read(api.Client.GetAsync("api/Account/SendPasswordResetLink/nobody@galmelin.local"));
            Assert.Equal(HttpStatusCode.BadRequest, unknown.Status);
            Assert.Equal("Please Enter Valid Email Address !", (string)unknown.Body["ResponseMessage"]);
        }

        [Fact]
        public async Task ResetPasswordWithTheLinksTokenReplacesThePasswordAndClearsTheBlock()
        {
            // Blocks the account first. A blocked account cannot sign in, so the successful login
            // after the reset shows that the reset also lifted the block.
            api.Execute("UPDATE AspNetUsers SET IsUserBlock = 1, LogInAttempts = 4, BlockNote = 'Blocked' WHERE Email = 'resetme@galmelin.local'");
            await api.Client.GetAsync("api/Account/SendPasswordResetLink/resetme@galmelin.local");
            // ResetPassword takes the revealed JWT in its body, unlike the previous test, which
            // sent the mailed token as a bearer.
            string token = api.RevealToken(api.ResetToken("resetme@galmelin.local"));
            object Reset(string email, string password) => new { Email = email, NewPassword = api.EncryptPassword(password), Token = token };
            // A too-short password is refused, and the existing PasswordHash must still be there.
            var weak = await ApiFixture.Read(api.Client.PostAsJsonAsync("api/Account/ResetPassword", Reset("resetme@galmelin.local", "abc")));
            Assert.Equal(HttpStatusCode.BadRequest, weak.Status);
            Assert.NotEqual(DBNull.Value, api.Execute("SELECT PasswordHash FROM AspNetUsers WHERE Email = 'resetme@galmelin.local'"));
            var (status, _) = await ApiFixture.Read(api.Client.PostAsJsonAsync("api/Account/ResetPassword", Reset("resetme@galmelin.local", "N3w-Passw0rd")));
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(HttpStatusCode.OK, (await api.Login("resetme@galmelin.local", "N3w-Passw0rd")).Status);
            // A second reset with the same token fails, so the token works only once.
            var spent = await ApiFixture.Read(api.Client.PostAsJsonAsync("api/Account/ResetPassword", Reset("resetme@galmelin.local", "Oth3r-Passw0rd")));
            Assert.Equal("Password reset failed.", (string)spent.Body["ResponseMessage"]);
            var unknown = await ApiFixture.Read(api.Client.PostAsJsonAsync("api/Account/ResetPassword", Reset("nobody@galmelin.local", "N3w-Passw0rd")));
            Assert.Equal("User Not Found", (string)unknown.Body["ResponseMessage"]);
        }

        [Fact]
        public async Task ChangePasswordNeedsTheOldPassword()
        {
            // The admin signs in, and the requests then change other accounts' passwords.
            var client = await api.SignedIn("admin@galmelin.local");
            object Change(string email, string oldPassword) => new { Email = email, OldPassword = api.EncryptPassword(oldPassword), NewPassword = api.EncryptPassword("Chang3d-Passw0rd") };
            var wrong = await ApiFixture.Read(client.PostAsJsonAsync("api/Account/ChangePassword", Change("changeme@galmelin.local", "Wrong0ne!")));
            Assert.Equal(HttpStatusCode.BadRequest, wrong.Status);
            Assert.Equal("Please send Correct Old Password.", (string)wrong.Body["ResponseMessage"]);
            // Even with the right old password, a blocked account is refused with its block note.
            var blocked = await ApiFixture.Read(client.PostAsJsonAsync("api/Account/ChangePassword", Change("blocked@galmelin.local", ApiFixture.Password)));
            Assert.Equal("Due to Invalid Password. Account Blocked.", (string)blocked.Body["ResponseMessage"]);
            // Right old password but too short a new one: the change fails without touching the
            // password, as the final login with the changed password shows.
            var weak = await ApiFixture.Read(client.PostAsJsonAsync("api/Account/ChangePassword", new { Email = "changeme@galmelin.local", OldPassword = api.EncryptPassword(ApiFixture.Password), NewPassword = api.EncryptPassword("abc") }));
            Assert.Equal("Password reset failed.", (string)weak.Body["ResponseMessage"]);
            var changed = await ApiFixture.Read(client.PostAsJsonAsync("api/Account/ChangePassword", Change("changeme@galmelin.local", ApiFixture.Password)));
            Assert.Equal(HttpStatusCode.OK, changed.Status);
            // Signing in with the new password proves it was stored.
            Assert.Equal(HttpStatusCode.OK, (await api.Login("changeme@galmelin.local", "Chang3d-Passw0rd")).Status);
        }
    }
}
