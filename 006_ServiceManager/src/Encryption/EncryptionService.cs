/*
 * Encrypts and decrypts strings through EncryptionHelper with a key and nonce derived again on
 * every call. The SHA-256 hash of the tenant key is the salt, and PBKDF2 over the content key
 * yields 32 key bytes followed by 16 nonce bytes. The same inputs always give the same pair, which
 * is how Decrypt reproduces what Encrypt used.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ServiceManager.Encryption
{
    public class EncryptionService
    {
        private const int Iterations = 10000;
        private readonly EncryptionHelper _helper = new EncryptionHelper();

        public string Encrypt(string data, string contentKey, string tenantKey)
        {
            string key;
            string nonce;
            // Derivation runs first, so null data with an empty content key still throws.
            DeriveKey(contentKey, tenantKey, out key, out nonce);
            return _helper.Encrypt(data, key, nonce);
        }

        public string Decrypt(string data, string contentKey, string tenantKey)
        {
            string key;
            string nonce;
            DeriveKey(contentKey, tenantKey, out key, out nonce);
            return _helper.Decrypt(data, key, nonce);
        }

        public string[] EncryptList(string[] data, string contentKey, string tenantKey)
        {
            // Each element repeats the 10,000-iteration derivation; a null array gives null.
            return data == null ? null : data.Select(item => Encrypt(item, contentKey, tenantKey)).ToArray();
        }

        public string[] DecryptList(string[] data, string contentKey, string tenantKey)
        {
            return data == null ? null : data.Select(item => Decrypt(item, contentKey, tenantKey)).ToArray();
        }

        private static void DeriveKey(string contentKey, string tenantKey, out string key, out string nonce)
        {
            if (string.IsNullOrEmpty(contentKey))
            {
                throw new ArgumentNullException("contentKey");
            }

            byte[] salt;
            using (var sha = SHA256.Create())
            {
                salt = sha.ComputeHash(Encoding.UTF8.GetBytes(tenantKey ?? string.Empty));
            }

            using (var derive = new Rfc2898DeriveBytes(contentKey, salt, Iterations))
            {
                // Read order matters: GetBytes continues one output stream, so swapping these
                // calls changes both values and stops stored data from decrypting.
                key = Convert.ToBase64String(derive.GetBytes(EncryptionHelper.KeySize));
                nonce = Convert.ToBase64String(derive.GetBytes(EncryptionHelper.NonceSize));
            }
        }
    }
}
