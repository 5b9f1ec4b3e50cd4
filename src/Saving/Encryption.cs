/*
 * Offers two string transforms for save data: EncryptDecrypt, a self-inverse per-character XOR,
 * and the Encrypt and Decrypt pair, which run Rijndael in CBC mode with a key derived from the
 * password and salt strings and produce or accept Base64 text. Decrypt inverts Encrypt because
 * both derive the same key and IV from the same static strings.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Elnevel.Saving
{
    // Used to obfuscate PlayerPrefs data so it's a little more protected
    public class Encryption
    {
        /// <summary>
        /// XOR key. Example: 'A' (65) ^ 129 = 192, and 192 ^ 129 = 65 again, so the same method
        /// both encrypts and decrypts.
        /// </summary>
        static readonly int key = 129;
 
        public static string EncryptDecrypt(string value){
            StringBuilder inSb = new StringBuilder(value);
            StringBuilder outSb = new StringBuilder(value.Length);
            char c;

            for (int i = 0; i < value.Length; i++)
            {
                c = inSb[i];
                c = (char)(c ^ key);
                outSb.Append(c);
            }
            return outSb.ToString();
        }
        
        static readonly string passwordHash = "PASSWORD_PLACEHOLDER";
        static readonly string saltKey = "SALT_PLACEHOLDER";
        static readonly string VIKey = "IV_PLACEHOLDER00";

        public static string Encrypt(string plainText) 
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
 
            // Rfc2898DeriveBytes stretches the password and salt into 32 bytes, a 256-bit key;
            // Decrypt repeats the same derivation so the keys match.
            byte[] keyBytes = new Rfc2898DeriveBytes(passwordHash, Encoding.ASCII.GetBytes(saltKey)).GetBytes(256 / 8);
            // Zero padding fills the last block with zero bytes, which Decrypt strips after
            // reading with no padding.
            var symmetricKey = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.Zeros };
            var encryptor = symmetricKey.CreateEncryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));
 
            byte[] cipherTextBytes;
 
            using (var memoryStream = new MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                    cryptoStream.FlushFinalBlock();
                    cipherTextBytes = memoryStream.ToArray();
                    cryptoStream.Close();
                }
                memoryStream.Close();
            }
            return Convert.ToBase64String(cipherTextBytes);
        }
 
        public static string Decrypt(string encryptedText) 
        {
            byte[] cipherTextBytes = Convert.FromBase64String(encryptedText);
            byte[] keyBytes = new Rfc2898DeriveBytes(passwordHash, Encoding.ASCII.GetBytes(saltKey)).GetBytes(256 / 8);
            var symmetricKey = new RijndaelManaged { Mode = CipherMode.CBC, Padding = PaddingMode.None };
 
            var decryptor = symmetricKey.CreateDecryptor(keyBytes, Encoding.ASCII.GetBytes(VIKey));
            var memoryStream = new MemoryStream(cipherTextBytes);
            var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];
 
            int decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
            memoryStream.Close();
            cryptoStream.Close();
            // Trailing NUL characters left by the zero padding are trimmed, so a plaintext that
            // itself ends in NUL characters comes back without them.
            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount).TrimEnd("\0".ToCharArray());
        }
    }
}
