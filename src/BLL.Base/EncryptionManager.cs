using System;
using System.Security.Cryptography;
using System.Text;

namespace BLL.Base
{
    /// <summary>
    /// AES-256-CBC with the system's fixed key; cipher text travels as Base64.
    /// </summary>
    public static class EncryptionManager
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("VelmeDor.Licenses.AES-256.Key.01");
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("VelmeDor.IV.0001");

        public static string Encrypt(string plainText)
        {
            using (var aes = CreateAes())
            {
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), IV));
            }
        }

        public static string Decrypt(string cipherText)
        {
            using (var aes = CreateAes())
            {
                return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipherText), IV));
            }
        }

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.Key = Key;
            return aes;
        }
    }
}
