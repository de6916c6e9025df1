namespace VC_BusinessAccessLayer.ViewModels.Common
{
    public class CResetPass
    {
        public string Email { get; set; }
        /// <summary>AES-encrypted by the client.</summary>
        public string NewPassword { get; set; }
    }
}
