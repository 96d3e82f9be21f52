/*
 * Encrypts and decrypts strings with an RC2 symmetric key, built from the given key text and a
 * fixed initialization vector string. This happens only when the meta revision parses to 671 or
 * higher. Empty input, a lower or non-numeric revision, and any failure all return the data
 * unchanged.
 */
using DataLayer;
using Platform.Entity.Encryption.Interfaces;
using System;

namespace Platform.Entity.Encryption
{
    public class EncryptionHelper : IEncryptionHelper
    {
        internal const SymmetricKeyType KeyType = SymmetricKeyType.RC2;

        internal const string InitializationVector = @"EncryptionHelper";

        public string Encrypt(string data, string key, string metarevision)
        {
            if (!string.IsNullOrEmpty(data) && !string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(metarevision))
            {
                try
                {
                    // For example, "670" leaves the data as is and "671" encrypts it, while "abc"
                    // throws a FormatException that is swallowed. Callers cannot tell pass-through
                    // from success except by comparing output with input.
                    if (Convert.ToInt32(metarevision) >= 671)
                    {
                        data = SecuredField.EncryptString(data, GetSymetricKey(key));
                    }
                }
                catch (Exception)
                {
                    // IGNORE
                }
            }

            return data;
        }

        public string Decrypt(string data, string key, string metarevision)
        {
            if (!string.IsNullOrEmpty(data) && !string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(metarevision))
            {
                try
                {
                    if (Convert.ToInt32(metarevision) >= 671)
                    {
                        data = SecuredField.DecryptString(data, GetSymetricKey(key));
                    }
                }
                catch (Exception)
                {
                    // IGNORE
                }
            }

            return data;
        }

        /// <summary>
        /// Builds a new key object on each call from the key text, the fixed vector and RC2.
        /// </summary>
        private static SymmetricKey GetSymetricKey(string key)
        {
            return new SymmetricKey(key, InitializationVector, KeyType);
        }
    }
}
