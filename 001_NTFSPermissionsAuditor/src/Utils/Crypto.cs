/*
 * Encrypts and decrypts strings with Rijndael, using one static key and IV and PKCS7 padding.
 * Encrypt UTF-8 encodes the text, transforms it and returns Base64. Decrypt reverses those steps.
 * Both go through Transform, and null or empty input is returned unchanged.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NTFSPermissionsAuditor.Utils
{
    /// <summary>
    /// Light encryption implementation for Rijndael cryptosystem.
    /// </summary>
    public class Crypto
    {
        /// <summary>
        /// The same key and IV serve both directions, so text can only be decrypted with the values
        /// used to encrypt it. The 32-byte key gives a 256-bit key, and the 16-byte IV matches the
        /// 128-bit block size.
        /// </summary>
        private static byte[] key = new byte[32] /* KEY_PLACEHOLDER */;
        private static byte[] vector = new byte[16] /* IV_PLACEHOLDER */;
        private static UTF8Encoding encoder;

        /// <summary>
        /// Encrypt a string.
        /// </summary>
        /// <param name="unencrypted">String to encrypt.</param>
        public static string Encrypt(string unencrypted)
        {
            encoder = new UTF8Encoding();
            using (var rijndael = new RijndaelManaged())
            {
                rijndael.Padding = PaddingMode.PKCS7;
                if (!string.IsNullOrEmpty(unencrypted))
                {
                    // Padding rounds the bytes up to whole 16-byte blocks. For example, "abc" is 3
                    // bytes, which pads to 16 and encodes as 24 Base64 characters.
                    return System.Convert.ToBase64String(Encrypt(encoder.GetBytes(unencrypted), rijndael.CreateEncryptor(key, vector)));
                }
                else
                {
                    return unencrypted;
                }
            }
        }

        /// <summary>
        /// Decrypt a string.
        /// </summary>
        /// <param name="encrypted">String to decrypt.</param>
        public static string Decrypt(string encrypted)
        {
            encoder = new UTF8Encoding();
            using (var rijndael = new RijndaelManaged())
            {
                rijndael.Padding = PaddingMode.PKCS7;
                if (!string.IsNullOrEmpty(encrypted))
                {
                    // Input that is not valid Base64 throws a FormatException. Corrupted
                    // ciphertext or a mismatched key typically fails when the padding is removed.
                    return encoder.GetString(Decrypt(System.Convert.FromBase64String(encrypted), rijndael.CreateDecryptor(key, vector)));
                }
                else
                {
                    return encrypted;
                }
            }
        }

        static byte[] Encrypt(byte[] buffer, ICryptoTransform encryptor)
        {
            return Transform(buffer, encryptor);
        }

        static byte[] Decrypt(byte[] buffer, ICryptoTransform decryptor)
        {
            return Transform(buffer, decryptor);
        }

        protected static byte[] Transform(byte[] buffer, ICryptoTransform transform)
        {
            byte[] output = null;
            // The transform is disposed here, so each ICryptoTransform passed in can be used only
            // once.
            using (transform)
            {
                using (var stream = new MemoryStream())
                {
                    // The CryptoStream is disposed before ToArray, which flushes the final padded
                    // block. Reading the stream earlier would lose that block.
                    using (var cs = new CryptoStream(stream, transform, CryptoStreamMode.Write))
                        cs.Write(buffer, 0, buffer.Length);
                    output = stream.ToArray();
                }
            }
            return output;
        }
    }
}
