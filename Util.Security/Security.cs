/*
 * Encrypts strings to Base64 text and back with a caller-supplied Rijndael algorithm, using a key
 * and IV fixed when each instance is built. The constructor stores the algorithm and derives the
 * 32-byte key once. Encode and Decode pass that key and IV explicitly to each transform, so the
 * algorithm's own Key and IV properties are not read. Both methods log any exception and return
 * their input unchanged, so a failed call looks like an ordinary string result.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Melravia.PureAccess.ADPod.Common;

namespace Util.Security
{
    public class Security
    {
        /// <summary>
        /// EncryptionKey
        /// </summary>
        private byte[] key;
        /// <summary>
        /// EncryptionIV
        /// </summary>
        private byte[] iv;
        /// <summary>
        /// Symmetric algorithm used for encryption
        /// </summary>
        private readonly RijndaelManaged symmetricKey;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rijndaelManaged">Rijndaelmanaged</param>
        public Security(RijndaelManaged rijndaelManaged)
        {
            symmetricKey = rijndaelManaged;
            // Must run before any Encode or Decode call, since key and iv stay null until it does.
            InitializeSecurityManager();
        }
        /// <summary>
        /// Initializes Security Manager
        /// </summary>
        private void InitializeSecurityManager()
        {
            string password = "PLACEHOLDER_PASSWORD";
            string salt = "PLACEHOLDER_SALT";
            // The string named salt is passed as the password and the ASCII bytes of the string
            // named password as the salt, with the library's default iteration count; taking 32
            // bytes gives a 256-bit key.
            key = new Rfc2898DeriveBytes(salt, Encoding.ASCII.GetBytes(password)).GetBytes(32);
            // Sixteen bytes, so the supplied algorithm's block size must be 128 bits or
            // CreateEncryptor and CreateDecryptor throw.
            iv = new byte[16] { 1, 17, 36, 89, 136, 35, 99, 135, 153, 5, 17, 64, 84, 18, 103, 51 };
        }

        /// <summary>
        /// Encodes the given input
        /// </summary>
        /// <param name="input">input string to encode</param>
        /// <returns>encoded string</returns>
        public string Encode(string input)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(input);

                ICryptoTransform encryptor = symmetricKey.CreateEncryptor(key, iv);
                byte[] encrypted;
                using (MemoryStream stream = new MemoryStream())
                {
                    using (CryptoStream crStream = new CryptoStream(stream, encryptor, CryptoStreamMode.Write))
                    {
                        crStream.Write(bytes, 0, bytes.Length);
                        // Writes the final padded block; reading the stream before this would drop
                        // the last block. With PKCS7 padding, a 5-byte input becomes 16 bytes,
                        // then 24 Base64 characters.
                        crStream.FlushFinalBlock();
                        encrypted = stream.ToArray();
                    }
                }
                return Convert.ToBase64String(encrypted);
            }
            catch (Exception ex)
                    {
                        LogUtil.Error("Failed to Encode String.", ex);
                    }
            return input;
        }
        /// <summary>
        /// Decodes the given input
        /// </summary>
        /// <param name="input">input string to Decode</param>
        /// <returns>plain text</returns>
        public string Decode(string input)
        {
            
            try
            {
                // Input that is not valid Base64 throws here and falls through to the catch.
                var inputAsBytes = Convert.FromBase64String(input);                
                ICryptoTransform decryptor = symmetricKey.CreateDecryptor(key, iv);
                byte[] decryptedData;

                using (MemoryStream msDecrypt = new MemoryStream(inputAsBytes))
                {
                    using (MemoryStream originalText = new MemoryStream())
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (BinaryReader srDecrypt = new BinaryReader(csDecrypt))
                            {
                                byte[] buffer = new byte[64];
                                int count;
                                // Reads decrypted bytes in 64-byte chunks until Read returns 0,
                                // because the plaintext length is only known once the padding is
                                // removed.
                                while( (count =srDecrypt.Read(buffer,0,buffer.Length)) != 0)
                                    originalText.Write(buffer,0,count);

                                decryptedData = originalText.ToArray();
                            }
                        }
                    }
                }
                return Encoding.UTF8.GetString(decryptedData);
            }
            catch (Exception ex)
            {
                LogUtil.Error("Failed to Decode Encrypted String.", ex);
            }
            // Reached only after a failure.
            return input;
        }
    }
}
