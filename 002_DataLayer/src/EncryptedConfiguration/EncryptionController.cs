/*
 * Gives one process-wide access point for tenant encryption. Each Encrypt, EncryptList, Decrypt
 * and DecryptList call fetches the tenant's key through EncryptionCacheHelper and passes its cKey
 * and tkey to one shared EncryptionService. ClearCache drops cached keys for all tenants, so the
 * next call reloads them.
 */
using ServiceManager.Encryption;

namespace DataLayer.EncryptedConfiguration
{
    public class EncryptionController
    {
        private readonly EncryptionService service;
        private static EncryptionController _instance;
        private static readonly object Instancelock = new object();
        /// <summary>
        /// Cached keys live in the shared cache entry, not in this helper object.
        /// </summary>
        private readonly EncryptionCacheHelper encryptionCacheHelper;

        private EncryptionController()
        {
            service = new EncryptionService();           
            encryptionCacheHelper = new EncryptionCacheHelper();
        }

        public static EncryptionController Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner check stops two threads that both saw null from each creating one.
                if (_instance == null)
                {
                    lock (Instancelock)
                    {
                        if (_instance == null)
                        {
                            _instance = new EncryptionController();
                        }
                    }
                }
                return _instance;
            }
        }

        public string Encrypt(string data, string tenantId)
        {
            var key = encryptionCacheHelper.GetkeyfromCache(tenantId);
            return service.Encrypt(data, key.cKey, key.tkey);
        }

        public string[] EncryptList(string[] data,string tenantId)
        {
            var key = encryptionCacheHelper.GetkeyfromCache(tenantId);
            return service.EncryptList(data,key.cKey,key.tkey);
        }

        public string Decrypt(string data, string tenantId)
        {
            var key = encryptionCacheHelper.GetkeyfromCache(tenantId);
            return service.Decrypt(data, key.cKey, key.tkey);
        }

        public string[] DecryptList(string[] data, string tenantId)
        {
            var key = encryptionCacheHelper.GetkeyfromCache(tenantId);
            return service.DecryptList(data, key.cKey, key.tkey);
        }
        public static void ClearCache()
        {
            EncryptionCacheHelper.ClearCache();
        }

    }
}
