/*
 * Encrypt and Decrypt are inverse steps over the three serialized arrays. Encrypt keeps the random
 * key and IV that Aes.Create generates, and Decrypt needs the private half of the same RSA pair,
 * as XML, to recover that key before running AES on CipherText.
 */
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace LicensingCommon
{
    /// <summary>
    /// Hybrid encryption: the text is encrypted with a fresh random AES key,
    /// and that key is encrypted with the RSA public key (RSA alone takes too short a block).
    /// </summary>
    [DataContract]
    public class CryptoUtils
    {
        /// <summary>
        /// Order fixes the member sequence in the serialized form, which writer and reader must
        /// share.
        /// </summary>
        [DataMember(Order = 1)]
        public byte[] EncryptedKey { get; set; }

        [DataMember(Order = 2)]
        public byte[] IV { get; set; }

        [DataMember(Order = 3)]
        public byte[] CipherText { get; set; }

        public static CryptoUtils Encrypt(string plainText, string publicKeyXml)
        {
            using (var aes = Aes.Create())
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(publicKeyXml);
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);

                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    // OAEP is requested with true here and in Decrypt; the two must match for the
                    // key to come back.
                    return new CryptoUtils
                    {
                        EncryptedKey = rsa.Encrypt(aes.Key, true), // OAEP
                        IV = aes.IV,
                        CipherText = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length)
                    };
                }
            }
        }

        public static string Decrypt(CryptoUtils data, string privateKeyXml)
        {
            using (var aes = Aes.Create())
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(privateKeyXml);
                // With a different key pair or an altered EncryptedKey, RSA decryption throws
                // CryptographicException, which reaches the caller.
                aes.Key = rsa.Decrypt(data.EncryptedKey, true);
                aes.IV = data.IV;

                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // Neither method sets Mode or Padding, so both rely on the Aes.Create
                    // defaults, CBC with PKCS7.
                    byte[] plainBytes = decryptor.TransformFinalBlock(data.CipherText, 0, data.CipherText.Length);
                    return Encoding.UTF8.GetString(plainBytes);
                }
            }
        }
    }
}
