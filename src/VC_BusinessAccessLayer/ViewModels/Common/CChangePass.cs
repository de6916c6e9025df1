namespace VC_BusinessAccessLayer.ViewModels.Common
{
    public class CChangePass
    {
        public string Email { get; set; }
        /// <summary>AES-encrypted by the client, like NewPassword.</summary>
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }
}
