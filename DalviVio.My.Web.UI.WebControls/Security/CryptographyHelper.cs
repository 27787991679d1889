/*
 * Turns strings into Base64 text and back. Encrypt and Decrypt derive a 16-byte two-key Triple DES
 * key from the MD5 hash of the private key, run in ECB mode, and default to Unicode (UTF-16) text
 * encoding, so a value decrypts only with the same key and encoding. CreateMask decrypts a value
 * just to learn its length. Encode and Decode are plain Base64 of UTF-16 bytes. EncryptSHA256
 * gives a hex SHA-256 digest of UTF-8 text, and CreateSalt32Bytes gives 32 random bytes as Base64.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace DalviVio.My.Web.UI.WebControls.Security
{
    public class CryptographyHelper
    {
        public static string Encrypt(string originalValue, string privateKey)
        {
            return Encrypt(originalValue, privateKey, Encoding.Unicode);
        }
        public static string Encrypt(string originalValue, string privateKey, Encoding encoding)
        {
            string crypted = null;
            byte[] key = null;
            byte[] toEncrypt = null;
            TripleDESCryptoServiceProvider des = null;
            MD5CryptoServiceProvider md5 = null;

            md5 = new MD5CryptoServiceProvider();

            // A null or empty key is hashed as empty bytes, so both give the same Triple DES key.
            key = md5.ComputeHash(encoding.GetBytes(!String.IsNullOrEmpty(privateKey) ? privateKey : string.Empty));
            md5 = null;

            des = new TripleDESCryptoServiceProvider();
            des.Key = key;
            // Padding stays at the PKCS7 default, so output rounds up to whole 8-byte blocks; e.g.
            // 5 characters in UTF-16 are 10 bytes, giving 16 cipher bytes and 24 Base64
            // characters.
            des.Mode = CipherMode.ECB;
            // A null originalValue throws here, whereas Decrypt returns null or empty input
            // unchanged.
            toEncrypt = encoding.GetBytes(originalValue);
            crypted = Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(toEncrypt, 0, toEncrypt.Length));
            return crypted;
        }

        public static string Decrypt(string encryptedValue, string privateKey)
        {
            return Decrypt(encryptedValue, privateKey, Encoding.Unicode);
        }

        public static string Decrypt(string encryptedValue, string privateKey, Encoding encoding)
        {
            string decrypted = null;
            byte[] key = null;
            byte[] toDecrypt = null;
            TripleDESCryptoServiceProvider des = null;
            MD5CryptoServiceProvider md5 = null;

            // Null or empty input comes back as is, before any key work.
            if (string.IsNullOrEmpty(encryptedValue))
            {
                return encryptedValue;
            }

            try
            {
                md5 = new MD5CryptoServiceProvider();

                key = md5.ComputeHash(encoding.GetBytes(!String.IsNullOrEmpty(privateKey) ? privateKey : string.Empty));
                md5 = null;

                des = new TripleDESCryptoServiceProvider();
                des.Key = key;
                des.Mode = CipherMode.ECB;
                toDecrypt = Convert.FromBase64String(encryptedValue);
                decrypted = encoding.GetString(des.CreateDecryptor().TransformFinalBlock(toDecrypt, 0, toDecrypt.Length));

            }
            catch
            {
                // Any failure, such as malformed Base64 or padding that does not check out under
                // another key, yields null instead of an exception.
                decrypted = null;
                return null;
            }

            return decrypted;
        }

        public static string CreateMask(string encryptedValue, string privateKey, char maskChar)
        {
            string decrypted = null;
            string mask = null;

            // Uses the Unicode overload, so values encrypted with another encoding give a wrong
            // length or null.
            decrypted = Decrypt(encryptedValue, privateKey);

            // Null comes back when decryption fails or the plain text is empty; e.g. a decrypted
            // "abc" with '*' gives "***".
            if (string.IsNullOrEmpty(decrypted) == false)
            {
                mask = string.Empty.PadRight(decrypted.Length, maskChar);
            }

            return mask;
        }

        /// <summary>
        /// Plain Base64 of the UTF-16 bytes, reversed by Decode; e.g. "A" gives "QQA=".
        /// </summary>
        public static string Encode(string originalValue, string privateKey)
        {
            return Convert.ToBase64String(Encoding.Unicode.GetBytes(originalValue));
        }



        public static string Decode(string encryptedValue, string privateKey)
        {
            // Malformed Base64 throws FormatException here, unlike Decrypt.
            return Encoding.Unicode.GetString(Convert.FromBase64String(encryptedValue));
        }


        /// <summary>
        /// Encrypt a value using the 'encode to SHA256' method
        /// </summary>
        public static string EncryptSHA256(string password)
        {
            SHA256Managed sha256 = new SHA256Managed();
            StringBuilder sb = new StringBuilder();
            // Hashes the UTF-8 bytes of the whole string; a null password throws.
            byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(password), 0, Encoding.UTF8.GetByteCount(password));

            foreach (byte b in bytes)
            {
                // Two lowercase hex digits per byte, so the result is always 64 characters.
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }


        /// <summary>
        /// Create 32 (256 bits) salt value in base64 string.
        /// </summary>
        public static string CreateSalt32Bytes()
        {
            RNGCryptoServiceProvider rg = new RNGCryptoServiceProvider();
            byte[] salt = new byte[32];

            rg.GetBytes(salt); // The array is now filled with cryptographically strong random bytes.
            // 32 bytes encode to 44 Base64 characters ending in one '='.
            return Convert.ToBase64String(salt);
        }
    }
}
