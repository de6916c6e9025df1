using System.Security.Cryptography;
using System.Text;

namespace VC_CommonMethod.Model
{
    /// <summary>
    /// Password-based AES-256-CBC in the format of `openssl enc -aes-256-cbc -pbkdf2 -a`:
    /// Base64("Salted__" + 8-byte salt + cipher text), key and IV from PBKDF2-HMAC-SHA256
    /// (10,000 iterations), so a client can reverse it with openssl.
    /// </summary>
    public static class Encrypt
    {
        public static string EncryptString(string text, string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(8);
            byte[] keyAndIv = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 10000, HashAlgorithmName.SHA256, 48);
            using var aes = Aes.Create();
            aes.Key = keyAndIv[..32];
            byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), keyAndIv[32..]);
            return Convert.ToBase64String([.. Encoding.ASCII.GetBytes("Salted__"), .. salt, .. cipher]);
        }
    }
}
