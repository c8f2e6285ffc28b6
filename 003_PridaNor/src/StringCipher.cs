using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PridaNor
{
    /// <summary>
    /// Decrypts the database passwords kept in Configuration.ini: Base64 of a 16-byte salt, a
    /// 16-byte IV and the AES-256-CBC cipher text, whose key is derived from the pass phrase with
    /// PBKDF2 (1000 rounds).
    /// </summary>
    public static class StringCipher
    {
        private const int SaltSize = 16;
        private const int Iterations = 1000;

        public static string Decrypt(string cipherText, string passPhrase)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            byte[] salt = new byte[SaltSize];
            byte[] iv = new byte[16];
            Array.Copy(data, 0, salt, 0, SaltSize);
            Array.Copy(data, SaltSize, iv, 0, iv.Length);
            using (var keyBytes = new Rfc2898DeriveBytes(passPhrase, salt, Iterations))
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform decryptor = aes.CreateDecryptor(keyBytes.GetBytes(32), iv))
                using (var stream = new CryptoStream(new MemoryStream(data, SaltSize + iv.Length, data.Length - SaltSize - iv.Length), decryptor, CryptoStreamMode.Read))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>The decrypted text, or the text itself when it is no cipher text of that phrase.</summary>
        public static string AttemptDecrypt(string cipherText, string passPhrase)
        {
            try
            {
                return Decrypt(cipherText, passPhrase);
            }
            catch (Exception)
            {
                return cipherText;
            }
        }
    }
}
