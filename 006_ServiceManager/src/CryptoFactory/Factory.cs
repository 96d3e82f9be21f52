/*
 * Creates new instances of the platform's cryptographic service provider classes for symmetric
 * ciphers, random numbers, RSA and hashing. Each is returned as its abstract algorithm type,
 * except the random number generator. Every call returns a fresh object, which the caller owns and
 * should dispose.
 */
using System.Security.Cryptography;

namespace ServiceManager.CryptoFactory
{
    public static class Factory
    {
        /// <summary>
        /// If no key or IV is set on the returned object, reading Key or IV generates random ones.
        /// </summary>
        public static Aes CreateAes()
        {
            return new AesCryptoServiceProvider();
        }

        public static TripleDES CreateTripleDes()
        {
            return new TripleDESCryptoServiceProvider();
        }

        public static DES CreateDes()
        {
            return new DESCryptoServiceProvider();
        }

        public static RC2 CreateRc2()
        {
            return new RC2CryptoServiceProvider();
        }

        /// <summary>
        /// Returns the concrete RNGCryptoServiceProvider type, not RandomNumberGenerator.
        /// </summary>
        public static RNGCryptoServiceProvider CreateRng()
        {
            return new RNGCryptoServiceProvider();
        }

        /// <summary>
        /// Uses the provider's default key size; the overload below takes the key size in bits, for
        /// example 2048.
        /// </summary>
        public static RSA CreateRsa()
        {
            return new RSACryptoServiceProvider();
        }

        public static RSA CreateRsa(int keySize)
        {
            return new RSACryptoServiceProvider(keySize);
        }

        public static MD5 CreateMD5()
        {
            return new MD5CryptoServiceProvider();
        }

        public static SHA1 CreateSHA1()
        {
            return new SHA1CryptoServiceProvider();
        }

        public static SHA256 CreateSHA256()
        {
            return new SHA256CryptoServiceProvider();
        }

        public static SHA384 CreateSHA384()
        {
            return new SHA384CryptoServiceProvider();
        }

        public static SHA512 CreateSHA512()
        {
            return new SHA512CryptoServiceProvider();
        }
    }
}
