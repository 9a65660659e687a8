using System;
using System.Security.Cryptography;
using System.Text;

namespace TorraRix.Services.Encryption
{
    /// <summary>
    /// Output layout is the 16-byte IV followed by the ciphertext, all Base64-encoded. Decrypt
    /// depends on this order.
    /// </summary>
    public class EncryptionHelper
    {
        /// <summary>
        /// Encrypts plain text using AES encryption
        /// </summary>
        /// <param name="plainText">The text to encrypt</param>
        /// <param name="encryptionKey">The encryption key</param>
        /// <returns>Base64 encoded encrypted string</returns>
        public static string Encrypt(string plainText, string encryptionKey)
        {
            // A fresh random IV per call, so the same text encrypts differently each time.
            using (Aes aes = Aes.Create())
            {
                // Set up the encryption key
                aes.Key = Encoding.UTF8.GetBytes(encryptionKey.PadRight(32).Substring(0, 32));
                aes.GenerateIV();

                ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using (var ms = new System.IO.MemoryStream())
                {
                    // Write the IV to the stream first
                    ms.Write(aes.IV, 0, aes.IV.Length);

                    using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    using (var sw = new System.IO.StreamWriter(cs))
                    {
                        sw.Write(plainText);
                    }

                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Decrypts encrypted text using AES decryption
        /// </summary>
        /// <param name="cipherText">Base64 encoded encrypted text</param>
        /// <param name="encryptionKey">The encryption key</param>
        /// <returns>Decrypted plain text</returns>
        public static string Decrypt(string cipherText, string encryptionKey)
        {
            byte[] fullBytes = Convert.FromBase64String(cipherText); // Full data (IV + encrypted text)

            using (Aes aes = Aes.Create())
            {
                // The key is padded with spaces or cut to 32 characters. The byte count then
                // equals 32 only when every character is single-byte in UTF-8; multi-byte
                // characters give a longer key, which Aes rejects.
                aes.Key = Encoding.UTF8.GetBytes(encryptionKey.PadRight(32).Substring(0, 32)); // Ensure key size is 32 bytes for AES-256

                // Extract IV
                byte[] iv = new byte[aes.BlockSize / 8];  // AES block size is 16 bytes (128 bits / 8 = 16 bytes)
                // Input shorter than 16 bytes gives a negative length here and throws.
                byte[] encryptedText = new byte[fullBytes.Length - iv.Length];

                // Splits the blob in the same order Encrypt wrote it: IV first, then ciphertext.
                System.Array.Copy(fullBytes, 0, iv, 0, iv.Length);
                System.Array.Copy(fullBytes, iv.Length, encryptedText, 0, encryptedText.Length);

                aes.IV = iv; // Set IV for decryption

                ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using (var ms = new System.IO.MemoryStream(encryptedText)) // Only decrypt the encrypted text part
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var sr = new System.IO.StreamReader(cs))
                {
                    // A wrong key or damaged data usually surfaces here as a
                    // CryptographicException from padding checks.
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
