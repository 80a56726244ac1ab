using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace lorvenor.fenvavo.data.access
{
    /// <summary>
    /// AES encryption with a key derived from the passphrase; the random salt and IV are stored in
    /// front of the cipher text, and the whole is base64.
    /// </summary>
    public static class StringCipher
    {
        /// <summary>
        /// Stored layout: 16 salt bytes, then the IV, then the cipher text. Changing SaltSize or
        /// Iterations makes earlier strings undecryptable.
        /// </summary>
        private const int SaltSize = 16;
        private const int Iterations = 10000;

        public static string Encrypt(string plainText, string passPhrase)
        {
            byte[] salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }

            using (var aes = CreateAes(passPhrase, salt))
            using (var memoryStream = new MemoryStream())
            {
                // A fresh IV per call, so equal texts encrypt differently.
                aes.GenerateIV();
                memoryStream.Write(salt, 0, salt.Length);
                memoryStream.Write(aes.IV, 0, aes.IV.Length);
                // The CryptoStream must be closed before ToArray so the final padded block is
                // written.
                using (var cryptoStream = new CryptoStream(memoryStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                    cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                }
                return Convert.ToBase64String(memoryStream.ToArray());
            }
        }

        public static string Decrypt(string cipherText, string passPhrase)
        {
            byte[] allBytes = Convert.FromBase64String(cipherText);
            byte[] salt = new byte[SaltSize];
            Array.Copy(allBytes, salt, SaltSize);

            using (var aes = CreateAes(passPhrase, salt))
            {
                // IV length follows the block size: 128 bits / 8 = 16 bytes, so the cipher text
                // starts at byte 32.
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(allBytes, SaltSize, iv, 0, iv.Length);
                aes.IV = iv;
                int offset = SaltSize + iv.Length;
                using (var decryptor = aes.CreateDecryptor())
                {
                    byte[] plainBytes = decryptor.TransformFinalBlock(allBytes, offset, allBytes.Length - offset);
                    return Encoding.UTF8.GetString(plainBytes);
                }
            }
        }

        private static Aes CreateAes(string passPhrase, byte[] salt)
        {
            var aes = Aes.Create();
            using (var keyDerivation = new Rfc2898DeriveBytes(passPhrase, salt, Iterations))
            {
                // 32 bytes gives a 256-bit key.
                aes.Key = keyDerivation.GetBytes(32);
            }
            return aes;
        }
    }
}
