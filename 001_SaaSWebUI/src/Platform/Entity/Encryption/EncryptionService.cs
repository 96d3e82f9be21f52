/*
 * Encrypts and decrypts data with a tenant key that is itself first encrypted with the configured
 * SCW key. Every call reads the tenant key and the meta revision from EncryptionCommandUtil, so
 * both must be set beforehand. The default constructor wires up the appSettings reader and
 * EncryptionHelper.
 */
using Platform.Entity.Encryption.Interfaces;
using System;

namespace Platform.Entity.Encryption
{
    public class EncryptionService : IEncryptionService
    {
        private readonly IEncryptionConfiguration _encryptionConfiguration;

        private readonly IEncryptionHelper _encryptionHelper;

        public EncryptionService() : this(new EncryptionConfiguration(), new EncryptionHelper())
        {
        }

        /// <summary>
        /// Both dependencies are required; a null throws ArgumentNullException at construction
        /// time.
        /// </summary>
        public EncryptionService(
            IEncryptionConfiguration encryptionConfiguration, 
            IEncryptionHelper encryptionHelper)
        {
            _encryptionConfiguration =
                encryptionConfiguration ?? throw new ArgumentNullException(nameof(encryptionConfiguration));
            _encryptionHelper =
                encryptionHelper ?? throw new ArgumentNullException(nameof(encryptionHelper));
        }

        public string Encrypt(string data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            return _encryptionHelper.Encrypt(data, GetTenantEncryptionKey(EncryptionCommandUtil.GetEncryptionKey), EncryptionCommandUtil.GetMetaRevision);
        }

        public string Decrypt(string data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            return _encryptionHelper.Decrypt(data, GetTenantEncryptionKey(EncryptionCommandUtil.GetEncryptionKey), EncryptionCommandUtil.GetMetaRevision);
        }

        /// <summary>
        /// check is true only when decryption changed the data. Output equal to input gives false,
        /// which covers failed decryption, a revision below 671 or an empty derived key.
        /// </summary>
        public void Decrypt(string data, out bool check)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (_encryptionHelper.Decrypt(data, GetTenantEncryptionKey(EncryptionCommandUtil.GetEncryptionKey), EncryptionCommandUtil.GetMetaRevision) == data)
            {
                check = false;
                return;
            }
            else
            {
                check = true;
                return;
            }
        }

        /// <summary>
        /// The SCW key encrypts the tenant key to form the actual key. If the SCW key is missing or
        /// the revision is below 671, the helper returns the tenant key unchanged.
        /// </summary>
        private string GetTenantEncryptionKey(string tenantEncryptionKey)
        {
            var scwEncryptionKey = _encryptionConfiguration.SCWEncryptionKey;
            return _encryptionHelper.Encrypt(tenantEncryptionKey, scwEncryptionKey, EncryptionCommandUtil.GetMetaRevision);
        }
    }
}
