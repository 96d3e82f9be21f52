/*
 * Implements Encrypt by handing data, key and nonce to the symmetric encryption service's Encrypt.
 * The parameterless constructor supplies an EncryptionHelper; the other accepts any
 * ISymmetricEncryptionService.
 */
using ServiceManager.Encryption;
using ServiceManager.Encryption.Interfaces;

namespace DataLayer.Expressions.SystemFunctions
{
    internal class EncryptFunction : BaseEncryptFunction
    {
        public EncryptFunction() : this(new EncryptionHelper())
        {
        }

        public EncryptFunction(ISymmetricEncryptionService encryptionService) : base(encryptionService)
        {
        }

        public override string Name => "Encrypt";

        protected override string EncryptOrDecrypt(string data, string key, string nonce)
        {
            return _encryptionService.Encrypt(data, key, nonce);
        }
    }
}
