/*
 * Reads SCWEncryptionKey from appSettings on each access; it is null when the key is absent.
 */
using Platform.Entity.Encryption.Interfaces;
using System.Configuration;

namespace Platform.Entity.Encryption
{
    public class EncryptionConfiguration : IEncryptionConfiguration
    {
        public string SCWEncryptionKey => ConfigurationManager.AppSettings["SCWEncryptionKey"];
    }
}
