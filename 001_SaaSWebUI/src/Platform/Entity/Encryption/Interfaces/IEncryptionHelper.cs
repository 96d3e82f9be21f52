/*
 * Encrypts or decrypts a string with an explicit key and metarevision.
 */
namespace Platform.Entity.Encryption.Interfaces
{
    public interface IEncryptionHelper
    {
        string Encrypt(string data, string key, string metarevision);
        string Decrypt(string data, string key, string metarevision);
    }
}
