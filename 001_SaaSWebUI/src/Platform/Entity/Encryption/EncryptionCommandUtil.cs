/*
 * Process-wide static store for the tenant encryption key and the meta revision. The Get-prefixed
 * properties read and write the same public fields that EncryptionService reads on every call.
 */
namespace Platform.Entity.Encryption
{
    public class EncryptionCommandUtil
    {
        public static string EncryptionKey;

        public static string MetaRevision;

        public static string GetEncryptionKey
        {
            get => EncryptionKey;
            set => EncryptionKey = value;
        }

        public static string GetMetaRevision
        {
            get => MetaRevision;
            set => MetaRevision = value;
        }
    }
}
