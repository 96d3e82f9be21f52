/*
 * Converts a PEM-encoded RSA private key into an RSACryptoServiceProvider, and separately
 * generates random NanoID-style strings. Key import parses the PEM with BouncyCastle in
 * ImportPrivateKey, then ToRSAParameters copies each big integer into RSAParameters, padding
 * private fields through ConvertRSAParametersField. ID generation checks arguments in Validate,
 * then GenerateId draws masked random bytes using a mask derived from Clz32. Every GenerateNanoId
 * call shares the one static _random instance.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using System.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto;

namespace SaaS.WebUI.IPaaSJWTManager
{
    public static class IPaaSTokenManager
    {
        public static RSACryptoServiceProvider ImportPrivateKey(string pem)
        {
            var reader = new PemReader(new StringReader(pem));
            var pemObject = reader.ReadObject();
            // A PEM holding a full key pair yields an AsymmetricCipherKeyPair, so its private half
            // is taken; otherwise the parsed object itself is cast, and anything but an RSA CRT
            // private key makes the cast throw InvalidCastException.
            var cipherKeyPair = pemObject as AsymmetricCipherKeyPair;
            var keyPair = (RsaPrivateCrtKeyParameters)(cipherKeyPair != null ? cipherKeyPair.Private : pemObject);
            var parms = ToRSAParameters(keyPair);
            var csp = new RSACryptoServiceProvider();
            csp.ImportParameters(parms);
            return csp;
        }

        internal static RSAParameters ToRSAParameters(RsaPrivateCrtKeyParameters rsaKeyParam)
        {
            RSAParameters rsaRSAParameters;
            rsaRSAParameters = new RSAParameters();
            rsaRSAParameters.Modulus = rsaKeyParam.Modulus.ToByteArrayUnsigned();
            rsaRSAParameters.Exponent = rsaKeyParam.PublicExponent.ToByteArrayUnsigned();
            rsaRSAParameters.P = rsaKeyParam.P.ToByteArrayUnsigned();
            rsaRSAParameters.Q = rsaKeyParam.Q.ToByteArrayUnsigned();
            // ToByteArrayUnsigned drops leading zero bytes, so private fields are left-padded to
            // the sizes RSAParameters expects: D to the modulus length, DP to P's length, DQ and
            // InverseQ to Q's length.
            rsaRSAParameters.D = ConvertRSAParametersField(rsaKeyParam.Exponent, rsaRSAParameters.Modulus.Length);
            rsaRSAParameters.DP = ConvertRSAParametersField(rsaKeyParam.DP, rsaRSAParameters.P.Length);
            rsaRSAParameters.DQ = ConvertRSAParametersField(rsaKeyParam.DQ, rsaRSAParameters.Q.Length);
            rsaRSAParameters.InverseQ = ConvertRSAParametersField(rsaKeyParam.QInv, rsaRSAParameters.Q.Length);
            return rsaRSAParameters;
        }

        /// <summary>
        /// Left-pads the unsigned big-endian bytes with zeros to size and throws if the value needs
        /// more bytes. Example: a 255-byte value with size 256 lands at offset 1, leaving byte 0
        /// zero.
        /// </summary>
        internal static byte[] ConvertRSAParametersField(BigInteger bigInteger, int size)
        {
            byte[] bytes = bigInteger.ToByteArrayUnsigned();
            if (bytes.Length == size)
                return bytes;

            if (bytes.Length > size)
                throw new ArgumentException("Specified size too small", "size");

            byte[] padded = new byte[size];
            System.Array.Copy(bytes, 0, padded, size - bytes.Length, bytes.Length);
            return padded;
        }

        private static readonly CryptoRandom _random = new CryptoRandom();
        private const string _defaultAlphabet = "_-0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";

        /// <summary>
        /// Generates an optimized NanoID string that is both non-sequential AND cryptographically secure.
        /// </summary>
        /// <param name="alphabet">The allowable characters of the returned ID.</param>
        /// <param name="size">Length of the returned ID.</param>
        public static string GenerateNanoId(string alphabet = _defaultAlphabet, int size = 21)
        {
            Validate(alphabet, size);
            return GenerateId(_random, alphabet, size);
        }

        internal static void Validate(string alphabet, int size)
        {
            if (_random == null)
                throw new ArgumentNullException("random cannot be null.");

            if (alphabet == null)
                throw new ArgumentNullException("alphabet cannot be null.");

            if (alphabet.Length <= 0 || alphabet.Length >= 256)
                throw new ArgumentOutOfRangeException("alphabet must contain between 1 and 255 symbols.");

            if (size <= 0)
                throw new ArgumentOutOfRangeException("size must be greater than zero.");
        }

        /// <summary>
        /// Masks each random byte to the smallest all-ones value covering every alphabet index and
        /// keeps only values below the alphabet length. Example, 64-symbol default alphabet and
        /// size 21: Clz32(63) is 26, so mask is (2 &lt;&lt; 5) - 1 = 63, every byte is accepted,
        /// and step is ceil(1.6 * 63 * 21 / 64) = 34.
        /// </summary>
        internal static string GenerateId(Random random, string alphabet = _defaultAlphabet, int size = 21)
        {
            if (string.IsNullOrEmpty(alphabet) || size <= 0)
                throw new ArgumentException("Alphabet cannot be null or empty, and size must be greater than 0.");

            int mask = (2 << (31 - Clz32(alphabet.Length - 1 | 1))) - 1;
            int step = (int)Math.Ceiling(1.6 * mask * size / alphabet.Length);
            char[] id = new char[size];
            byte[] bytes = new byte[step];
            int i = 0;

            while (true)
            {
                random.NextBytes(bytes);

                for (int j = 0; j < step; j++)
                {
                    // uses bitshifting and masking to use purely random bytes,
                    // and chops off any bytes out of bounds.
                    int byteValue = bytes[j] & mask;
                    if (byteValue < alphabet.Length)
                    {
                        id[i] = alphabet[byteValue];
                        // i survives across batches, so accepted characters are kept and the
                        // method returns once the last slot fills.
                        if (++i == size)
                            return new string(id);
                    }
                }
            }
        }

        /// <summary>
        /// Smears the highest set bit into all lower bits, counts the set bits, and returns 32
        /// minus that count. Example: 63 stays 63, has 6 set bits, and gives 26.
        /// </summary>
        internal static int Clz32(int x)
        {
            x |= (x >> 1);
            x |= (x >> 2);
            x |= (x >> 4);
            x |= (x >> 8);
            x |= (x >> 16);
            x -= ((x >> 1) & 0x55555555);
            x = (((x >> 2) & 0x33333333) + (x & 0x33333333));
            x = (((x >> 4) + x) & 0x0f0f0f0f);
            x += (x >> 8);
            x += (x >> 16);
            return 32 - (x & 0x3f);
        }
    }
}
