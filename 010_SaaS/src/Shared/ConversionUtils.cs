/*
 * Computes the SHA-256 digest of a byte array and returns it as a lowercase hex string of 64
 * characters, two per byte; null input gives null rather than throwing.
 */
using System.Security.Cryptography;
using System.Text;

namespace SaaS.Shared
{
    public static class ConversionUtils
    {
        public static string ComputeHash(byte[] data)
        {
            if (data == null)
            {
                return null;
            }

            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(data);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }

                return sb.ToString();
            }
        }
    }
}
