using System.Security.Cryptography;
using System.Text;

namespace VC_CommonMethod.Model
{
    /// <summary>
    /// Opens the passwords that clients send: Base64 of AES-128-CBC (PKCS7) with the key and IV
    /// of KeySettings:AesKey and KeySettings:AesIV (16 characters each).
    /// </summary>
    public static class AESEncrytDecrypt
    {
        public static string DecryptStringAES(string cipherText)
        {
            using var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(CommonUtil.Configuration["KeySettings:AesKey"]);
            byte[] plain = aes.DecryptCbc(Convert.FromBase64String(cipherText), Encoding.UTF8.GetBytes(CommonUtil.Configuration["KeySettings:AesIV"]));
            return Encoding.UTF8.GetString(plain);
        }
    }
}
