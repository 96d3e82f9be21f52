/*
 * Exposes one read-only encryption key string from configuration.
 */
namespace Platform.Entity.Encryption.Interfaces
{
    public interface IEncryptionConfiguration
    {
        string SCWEncryptionKey { get; }
    }
}
