/*
 * Encrypts strings with AES under a key read once from the EncryptionKey app setting and decrypts
 * both its own output and data written without the prefix. Encrypt writes "v2:" plus Base64 of a
 * fresh random IV followed by the ciphertext, so one input never gives the same output twice.
 * Decrypt accepts that form, plain Base64 ciphertext made with the fixed IV, or text that was
 * never encrypted, which it returns unchanged.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SelfUI.Utilities
{
    /// <summary>
    /// Key is read when the class is first used; if the setting is missing, UTF8.GetBytes(null)
    /// throws and every use of the class fails with TypeInitializationException. AES accepts only
    /// 16, 24 or 32 key bytes, so any other length makes Encrypt throw and Decrypt return its
    /// input.
    /// </summary>
    public static class EncryptionHelper
    {
        // 256-bit (32 bytes) key, App.config "EncryptionKey" ayarından okunur
        private static readonly byte[] Key = Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["EncryptionKey"]);

        // 128-bit (16 bytes) static IV: yalnızca eski biçimde (IV'siz) yazılmış verileri okumak için
        private static readonly byte[] IV = Encoding.UTF8.GetBytes("REPLACE_16B_IV!!");

        // Yeni biçim: "v2:" + Base64(her şifrelemede rastgele üretilen IV + şifreli metin)
        private const string IVPrefix = "v2:";

        public static string Encrypt(string plainText)
        {
            // Null and empty strings pass through unchanged, matching Decrypt's handling of the
            // same inputs.
            if (string.IsNullOrEmpty(plainText)) return plainText;

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = Key;
                aesAlg.GenerateIV();

                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    // The IV goes first in the stream, so the Base64 payload is 16 IV bytes
                    // followed by the ciphertext, the layout Decrypt reads back.
                    msEncrypt.Write(aesAlg.IV, 0, aesAlg.IV.Length);
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, aesAlg.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(plainText);
                        }
                    }
                    // Runs after the StreamWriter and CryptoStream are disposed, which flushes the
                    // final padded block; MemoryStream.ToArray still works on a closed stream.
                    return IVPrefix + Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
        }

        public static string Decrypt(string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText)) return cipherText;

            // Any failure inside, such as bad Base64, a wrong key or bad padding, returns the
            // input unchanged, so a caller cannot tell failed decryption from text that was never
            // encrypted.
            try
            {
                // Check if it's already plain JSON before attempting decryption
                string trimmed = cipherText.TrimStart();
                // Neither '[' nor '{' is in the Base64 alphabet and "v2:" output never starts with
                // them, so only unencrypted JSON-like text takes this branch.
                if (trimmed.StartsWith("[") || trimmed.StartsWith("{"))
                {
                    return cipherText; // Already plain, return as is
                }

                bool hasIV = cipherText.StartsWith(IVPrefix);
                // With the prefix the buffer holds IV then ciphertext; without it the whole buffer
                // is ciphertext made with the fixed IV.
                byte[] buffer = Convert.FromBase64String(hasIV ? cipherText.Substring(IVPrefix.Length) : cipherText);

                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Key = Key;
                    // The fixed IV is the default for unprefixed input and is replaced just below
                    // when the prefix is present.
                    aesAlg.IV = IV;

                    using (MemoryStream msDecrypt = new MemoryStream(buffer))
                    {
                        if (hasIV)
                        {
                            // Takes one block-sized IV, 16 bytes for AES, from the front of the
                            // buffer, leaving the stream at the start of the ciphertext.
                            byte[] iv = new byte[aesAlg.IV.Length];
                            msDecrypt.Read(iv, 0, iv.Length);
                            aesAlg.IV = iv;
                        }

                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, aesAlg.CreateDecryptor(), CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                                return srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch
            {
                // If not base64 decodable, it might be completely plain text! Return it as is for flexibility
                return cipherText;
            }
        }
    }
}
