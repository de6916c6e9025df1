namespace VC_BusinessAccessLayer.ViewModels.Common
{
    public class CResetPass
    {
        public string Email { get; set; }
        /// <summary>AES-encrypted by the client.</summary>
        public string NewPassword { get; set; }
        /// <summary>The password reset token from the reset link, reversed as the client reverses a login token.</summary>
        public string Token { get; set; }
    }
}
