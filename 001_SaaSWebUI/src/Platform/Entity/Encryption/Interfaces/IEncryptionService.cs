/*
 * Encrypts or decrypts a string without the caller passing a key.
 */
namespace Platform.Entity.Encryption.Interfaces
{
    public interface IEncryptionService
    {
        string Encrypt(string data);
        string Decrypt(string data);
    }
}
