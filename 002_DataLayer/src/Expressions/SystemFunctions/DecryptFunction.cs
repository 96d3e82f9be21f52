/*
 * Implements Decrypt by handing data, key and nonce to the symmetric encryption service's Decrypt.
 * The parameterless constructor supplies an EncryptionHelper; the other accepts any
 * ISymmetricEncryptionService.
 */
using ServiceManager.Encryption;
using ServiceManager.Encryption.Interfaces;

namespace DataLayer.Expressions.SystemFunctions
{
    internal class DecryptFunction : BaseEncryptFunction
    {
        public DecryptFunction() : this(new EncryptionHelper())
        {
        }

        public DecryptFunction(ISymmetricEncryptionService encryptionService) : base(encryptionService)
        {
        }

        public override string Name => "Decrypt";

        protected override string EncryptOrDecrypt(string data, string key, string nonce)
        {
            return _encryptionService.Decrypt(data, key, nonce);
        }
    }
}
