/*
 * Names four hash algorithms as internal constants and gathers the same four strings, with the
 * same spelling, in ValidAlgorithms as the list of accepted names.
 */
using System.Collections.Generic;

namespace DataLayer.Expressions.Constants
{
    public static class HashingAlgorithms
    {
        internal const string MD5 = "MD5";
        internal const string SHA1 = "SHA1";
        internal const string SHA256 = "SHA256";
        internal const string SHA512 = "SHA512";
        internal static readonly List<string> ValidAlgorithms = new List<string>() { MD5, SHA1, SHA256, SHA512 };
    }
}
