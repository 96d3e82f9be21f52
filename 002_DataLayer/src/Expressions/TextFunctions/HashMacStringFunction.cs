/*
 * Implements HashMACString, which computes a keyed HMAC of text with MD5, SHA1, SHA256 or SHA512
 * and returns it as hex or Base64. At check time it only adds warnings, for a constant algorithm
 * name that is not valid or a constant key that is not Base64 when Base64 is required; it never
 * rejects the call. At evaluation the arguments are read, the key is trimmed, and text and key are
 * turned into bytes. The HMAC object is then chosen by name and disposed after one hash. Missing
 * inputs and unknown algorithm names yield null.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using DataLayer.Expressions.Constants;
using DataLayer.Extensions;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Expressions.TextFunctions
{
    internal class HashMacStringFunction : IExpressionFunction
    {
        public string Name => "HashMACString";

        public bool IsEnabled => true;

        public ExpressionFunctionImpl.FunctionImpl Implementation
        {
            get
            {
                return new ExpressionFunctionImpl.FunctionImpl
                {
                    MinimumArgumentCount = 3,
                    MaximumArgumentCount = 5,
                    Category = "Text Functions",
                    Visibility = ExpressionFunction.DesignerVisibility.RuleEditor | ExpressionFunction.DesignerVisibility.ActionEditor,
                    Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server,
                    ResultType = typeof(string),
                    ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text },
                    ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>
                    {
                        new ExpressionFunctionImpl.SignatureType(){Type = TypeDescriptor.Text, Name = "textValue"},
                        new ExpressionFunctionImpl.SignatureType(){Type = TypeDescriptor.Text, Name = "hashingAlgorithm"},
                        new ExpressionFunctionImpl.SignatureType(){Type = TypeDescriptor.Text, Name = "key"},
                        new ExpressionFunctionImpl.SignatureType(){Type = TypeDescriptor.Boolean, Name = "isBase64Result", Optional = true},
                        new ExpressionFunctionImpl.SignatureType(){Type = TypeDescriptor.Boolean, Name = "isBase64Key", Optional = true}},
                    CheckFunc = (node, argList, requiredType, status) =>
                    {
                        // The check result is always true, so problems show up only as warnings on
                        // the node.
                        return ValidateArgumentsAndAddWarnings(node, argList, status);
                    },
                    Eval = (args, ec) =>
                    {
                        var textValue = ExpressionFunctionImpl.GetTextArg(args, 0, Name);
                        var hashAlgo = ExpressionFunctionImpl.GetTextArg(args, 1, Name);
                        // Whitespace around the key is dropped before use, and the
                        // null-conditional keeps a null key null so the evaluator can return null
                        // for it.
                        var key = ExpressionFunctionImpl.GetTextArg(args, 2, Name)?.Trim();
                        // Both flags default to false when omitted, so the result is not Base64
                        // and the key is read as UTF-8 text.
                        var returnBase64 = ExpressionFunctionImpl.GetBooleanArg(args, 3, Name, false);
                        var isBase64Key = ExpressionFunctionImpl.GetBooleanArg(args, 4, Name, false);

                        return EvaluateHashMacString(
                            textValue: textValue,
                            hashAlgo: hashAlgo,
                            key: key,
                            returnBase64: returnBase64,
                            isBase64Key: isBase64Key);
                    }
                };
            }
        }

        private static string EvaluateHashMacString(string textValue, string hashAlgo, string key, bool returnBase64, bool isBase64Key)
        {
            // Empty text or a blank algorithm gives null, but an empty key passes this test and is
            // used as a zero-length key.
            if (string.IsNullOrEmpty(textValue) || string.IsNullOrWhiteSpace(hashAlgo) || key == null)
            {
                return null;
            }

            // A key flagged as Base64 that fails the Base64 test returns the input text itself,
            // not null, so the caller gets the unhashed value back.
            if (isBase64Key && !key.IsBase64String())
            {
                return textValue;
            }

            var keyBytes = GetBytes(key, isBase64Key);

            // The text is always read as UTF-8; only the key follows the Base64 flag.
            var result = CreateHash(GetBytes(textValue), keyBytes, hashAlgo);
            // Null here means the algorithm name matched none of the four supported names.
            if (result == null)
            {
                return null;
            }

            // For example, SHA256 yields 32 bytes, which give 44 Base64 characters when
            // returnBase64 is true; otherwise the bytes go to ToHexString.
            return returnBase64
                ? Convert.ToBase64String(result)
                : result.ToHexString();
        }


        private static byte[] CreateHash(byte[] valueBytes, byte[] keyBytes, string algorithm)
        {
            // A null algorithm is allowed in the using block, and the null-conditional call then
            // makes the result null instead of throwing.
            using (var hashAlgorithm = GetHashingAlgorithm(algorithm, keyBytes))
            {
                var hashValue = hashAlgorithm?.ComputeHash(valueBytes);
                return hashValue;
            }
        }

        private static HMAC GetHashingAlgorithm(string algorithm, byte[] keyByte)
        {
            // Matching goes through ToUpper, so "sha256" and "SHA256" both select HMACSHA256.
            switch (algorithm.ToUpper())
            {
                case "MD5":
                    return new HMACMD5(keyByte);
                case "SHA1":
                    return new HMACSHA1(keyByte);
                case "SHA256":
                    return new HMACSHA256(keyByte);
                case "SHA512":
                    return new HMACSHA512(keyByte);
            }

            return null;
        }

        private static byte[] GetBytes(string val, bool isBase64 = false)
        {
            return isBase64 ? Convert.FromBase64String(val) : Encoding.UTF8.GetBytes(val);
        }

        private static bool ValidateArgumentsAndAddWarnings(IExpressionNode node, IList<TypedValue> args, ExpressionStatus.Status status)
        {
            // The algorithm is checked only when args[1] reports IsCTE, since only then is its
            // Value read here; the name is upper-cased before it is looked up in
            // HashingAlgorithms.ValidAlgorithms.
            if (args[1].IsCTE)
            {
                string hashAlgo = args[1].Value as string;
                if (string.IsNullOrWhiteSpace(hashAlgo) || !HashingAlgorithms.ValidAlgorithms.Contains(hashAlgo.ToUpper()))
                {
                    status.AddWarning(node, S._S("Invalid hashing algorithm. It must be one of {0}.",
                        string.Join(", ", HashingAlgorithms.ValidAlgorithms)));
                }
            }

            // With fewer than five arguments the Base64 key flag is absent, so the key is not
            // checked at all.
            if (args.Count < 5)
            {
                return true;
            }

            if (args[2].IsCTE)
            {
                var key = args[2].Value as string;
                // A missing fifth value counts as false, and then the key draws a warning only
                // when its constant value is not a string.
                var base64Key = (bool?)args[4]?.Value ?? false;
                if (key == null || (base64Key && !key.IsBase64String()))
                {
                    status.AddWarning(node, S._S("The 'key' must be a valid base64 string when specified by the fifth parameter."));
                }
            }

            return true;
        }
    }
}
