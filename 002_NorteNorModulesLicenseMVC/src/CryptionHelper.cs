/*
 * Encrypts and decrypts license text with AES and carries the ciphertext as Base64. Every call
 * derives the same key and IV from constants, so text encrypted in one process decrypts in any
 * other. Errors are caught, and both methods then return an empty string.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NorteNor.Modules.LicenseMVC
{
    /// <summary>
    /// 授权文件与授权请求的加解密 (AES, Base64 文本)
    /// </summary>
    public static class CryptionHelper
    {
        private const string PassPhrase = "NorteNor.Modules.LicenseMVC.Store";
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("LicenseMVC.Salt");

        private static Aes CreateAes()
        {
            Aes aes = Aes.Create();
            // The derivation uses PBKDF2 (Rfc2898) with 1000 iterations. Its first 32 bytes become
            // an AES-256 key and the next 16 the IV.
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(PassPhrase, Salt, 1000))
            {
                aes.Key = derive.GetBytes(32);
                aes.IV = derive.GetBytes(16);
            }
            return aes;
        }

        /// <summary>
        /// 加密,失败返回空字符串
        /// </summary>
        public static string EncryptString(string text)
        {
            try
            {
                // Null text makes GetBytes throw; the catch turns that into an empty result.
                byte[] data = Encoding.UTF8.GetBytes(text);
                using (Aes aes = CreateAes())
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 解密,失败返回空字符串
        /// </summary>
        public static string DecryptString(string text)
        {
            try
            {
                // Trim lets a stored file with a trailing newline still decode. Bad Base64 or a
                // wrong padding block ends in the catch.
                byte[] data = Convert.FromBase64String(text.Trim());
                using (Aes aes = CreateAes())
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
