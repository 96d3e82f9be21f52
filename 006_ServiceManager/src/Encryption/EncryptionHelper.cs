/*
 * Applies AES in CBC mode with PKCS7 padding to UTF-8 text; ciphertext, keys and nonces are all
 * passed as Base64. GenerateKey and GenerateNonce return 32 and 16 random bytes. CreateAes decodes
 * both, checks their lengths, and sets the nonce as the IV.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using ServiceManager.Encryption.Interfaces;

namespace ServiceManager.Encryption
{
    public class EncryptionHelper : ISymmetricEncryptionService
    {
        /// <summary>
        /// 32 bytes selects AES-256; the Base64 form is 44 characters.
        /// </summary>
        public const int KeySize = 32;
        /// <summary>
        /// Matches the 16-byte AES block size that CBC requires for its IV.
        /// </summary>
        public const int NonceSize = 16;

        public string GenerateKey()
        {
            return Convert.ToBase64String(RandomBytes(KeySize));
        }

        public string GenerateNonce()
        {
            return Convert.ToBase64String(RandomBytes(NonceSize));
        }

        public string Encrypt(string data, string key, string nonce)
        {
            // Null returns before the key is examined, so an invalid key goes unnoticed here.
            if (data == null)
            {
                return null;
            }

            using (var aes = CreateAes(key, nonce))
            using (var encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(data);
                // PKCS7 adds 1 to 16 bytes, so an empty string encrypts to one 16-byte block,
                // which is 24 Base64 characters.
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public string Decrypt(string data, string key, string nonce)
        {
            if (data == null)
            {
                return null;
            }

            using (var aes = CreateAes(key, nonce))
            using (var decryptor = aes.CreateDecryptor())
            {
                // Input that is not Base64 throws FormatException; a wrong key or nonce usually
                // fails the padding check with a CryptographicException.
                byte[] cipher = Convert.FromBase64String(data);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        internal static byte[] RandomBytes(int size)
        {
            var bytes = new byte[size];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            return bytes;
        }

        private static Aes CreateAes(string key, string nonce)
        {
            // A null value throws ArgumentNullException and text that is not Base64 throws
            // FormatException, both before any AES object is created.
            byte[] keyBytes = Convert.FromBase64String(key ?? throw new ArgumentNullException("key"));
            byte[] nonceBytes = Convert.FromBase64String(nonce ?? throw new ArgumentNullException("nonce"));
            if (keyBytes.Length != KeySize)
            {
                throw new ArgumentException(string.Format("The key must be {0} bytes long.", KeySize), "key");
            }

            if (nonceBytes.Length != NonceSize)
            {
                throw new ArgumentException(string.Format("The nonce must be {0} bytes long.", NonceSize), "nonce");
            }

            var aes = CryptoFactory.Factory.CreateAes();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = keyBytes;
            aes.IV = nonceBytes;
            return aes;
        }
    }
}
