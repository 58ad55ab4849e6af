/*
 * Encrypts strings with AES under a key derived by PBKDF2 from a passphrase. Encrypt and Decrypt
 * share CreateAes, so the same passphrase and salt give the same key both ways, and the salt and
 * IV travel inside the result.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SignatureMessageServer
{
    /// <summary>
    /// Verschlüsselt Texte (z.B. das SMTP-Passwort) mit einer Passphrase: AES, Schlüssel über PBKDF2, Salz und IV zufällig.
    /// </summary>
    public static class StringCipher
    {
        private const int Iterations = 10000;

        public static string Encrypt(string plainText, string passPhrase)
        {
            byte[] salt = new byte[16];
            byte[] iv = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
                rng.GetBytes(iv);
            }
            using (Aes aes = CreateAes(passPhrase, salt, iv))
            using (MemoryStream ms = new MemoryStream())
            {
                // The result is Base64 of 16 salt bytes, 16 IV bytes and the ciphertext. A 5-byte
                // UTF-8 text pads to one 16-byte block, giving 48 bytes and 64 Base64 characters.
                ms.Write(salt, 0, salt.Length);
                ms.Write(iv, 0, iv.Length);
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] data = Encoding.UTF8.GetBytes(plainText);
                    cs.Write(data, 0, data.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        public static string Decrypt(string cipherText, string passPhrase)
        {
            // Encrypt never returns an empty string, since even "" gives one padding block, so ""
            // here only means nothing was stored.
            if (cipherText == "")
                return "";

            byte[] all = Convert.FromBase64String(cipherText);
            byte[] salt = new byte[16];
            byte[] iv = new byte[16];
            Array.Copy(all, 0, salt, 0, 16);
            Array.Copy(all, 16, iv, 0, 16);
            using (Aes aes = CreateAes(passPhrase, salt, iv))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                // Decryption starts after the 32 header bytes. A wrong passphrase or altered data
                // can throw CryptographicException.
                byte[] data = decryptor.TransformFinalBlock(all, 32, all.Length - 32);
                return Encoding.UTF8.GetString(data);
            }
        }

        private static Aes CreateAes(string passPhrase, byte[] salt, byte[] iv)
        {
            Aes aes = Aes.Create();
            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(passPhrase, salt, Iterations))
            {
                // 32 key bytes select AES-256; this Rfc2898DeriveBytes constructor uses HMAC-SHA1.
                aes.Key = key.GetBytes(32);
            }
            aes.IV = iv;
            return aes;
        }
    }
}
