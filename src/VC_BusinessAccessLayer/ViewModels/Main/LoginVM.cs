namespace VC_BusinessAccessLayer.ViewModels.Main
{
    public class LoginVM
    {
        public string Email { get; set; }
        /// <summary>AES-encrypted by the client (see AESEncrytDecrypt).</summary>
        public string Password { get; set; }
        /// <summary>Asks for a reset mail when the first password change is still due.</summary>
        public bool Reset { get; set; }
    }
}
