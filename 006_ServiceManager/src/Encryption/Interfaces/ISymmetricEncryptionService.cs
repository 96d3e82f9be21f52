/*
 * Contract for symmetric encryption with Base64 keys and nonces; EncryptionHelper implements it.
 */
namespace ServiceManager.Encryption.Interfaces
{
    public interface ISymmetricEncryptionService
    {
        string GenerateKey();

        string GenerateNonce();

        string Encrypt(string data, string key, string nonce);

        string Decrypt(string data, string key, string nonce);
    }
}
