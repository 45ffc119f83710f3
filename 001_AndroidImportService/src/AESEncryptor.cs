/*
 * Turns text into Base64 AES ciphertext and back, keyed by a password. GetKey hashes the password
 * with MD5, and both methods pass that result as both key and IV. Decryption therefore needs the
 * same password that was used to encrypt. Ciphertext travels as Base64 text.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Data.SQLite;

namespace AndroidImportService
{
    public static class AESEncryptor
    {
        public static string EncryptString(string toEncrypt, string password)
        {
            // Blank or whitespace-only input yields an empty string rather than ciphertext; a null
            // input throws on Trim.
            if (toEncrypt.Trim().Length == 0)
                return "";
            else
            {
                byte[] key = GetKey(password);

                using (var aes = Aes.Create())
                using (var encryptor = aes.CreateEncryptor(key, key))
                {
                    byte[] data = UTF8Encoding.UTF8.GetBytes(toEncrypt);
                    byte[] encrypted = encryptor.TransformFinalBlock(data, 0, data.Length);
                    return Convert.ToBase64String(encrypted);
                }
            }
        }


        public static string DecryptToString(string encrypted, string password)
        {

            // Mirrors the encrypt guard, so an empty result from EncryptString round-trips back to
            // an empty string.
            if (encrypted.Trim().Length == 0)
                return "";
            else
            {
                byte[] data = Convert.FromBase64String(encrypted);
                byte[] key = GetKey(password);

                using (var aes = Aes.Create())
                using (var decryptor = aes.CreateDecryptor(key, key))
                {
                    byte[] decrypted = decryptor.TransformFinalBlock(data, 0, data.Length);
                    return UTF8Encoding.UTF8.GetString(decrypted);
                }
            }
        }

        /// <summary>
        /// MD5 always yields 16 bytes, so the AES key is 128 bits and the same array also fits the
        /// 16-byte IV.
        /// </summary>
        private static byte[] GetKey(string password)
        {
            var bytes = Encoding.UTF8.GetBytes(password);

            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(bytes);
            }
        }
    }


    


   }
