/*
 * Implements HashTrimmedText, which removes every whitespace character from the text, hashes the
 * UTF-8 bytes with MD5, SHA1, SHA256 or SHA512, and returns lower-case hex. The check only warns
 * about a constant algorithm name outside HashingAlgorithms.ValidAlgorithms. Evaluation picks the
 * hash object by its upper-cased name and disposes it after one hash. Empty input, an unknown
 * algorithm or any hashing error gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DataLayer.Expressions.Constants;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Expressions.TextFunctions
{
    internal class HashTrimmedTextFunction : IExpressionFunction
    {
        public string Name => "HashTrimmedText";

        public bool IsEnabled => true;

        public ExpressionFunctionImpl.FunctionImpl Implementation
        {
            get
            {
                // Exactly two arguments are taken; unlike HashString there is no Base64 output
                // option.
                var impl = new ExpressionFunctionImpl.FunctionImpl
                {
                    MinimumArgumentCount = 2,
                    MaximumArgumentCount = 2,
                    Category = "Text Functions",
                    Visibility = ExpressionFunction.DesignerVisibility.RuleEditor | ExpressionFunction.DesignerVisibility.ActionEditor,
                    Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server,
                    ResultType = typeof(string),
                    ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text },
                    ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>
                    {
                        new ExpressionFunctionImpl.SignatureType(){Type = TypeDescriptor.Text, Name = "textValue"},
                        new ExpressionFunctionImpl.SignatureType(){Type = TypeDescriptor.Text, Name = "hashingAlgorithm"},
                    },
                    CheckFunc = (node, argList, requiredType, status) =>
                    {
                        return ValidateArgumentsAndAddWarnings(node, argList, status);
                    },
                    Eval = (args, ec) =>
                    {
                        var textValue = ExpressionFunctionImpl.GetTextArg(args, 0, Name);
                        var hashAlgo = ExpressionFunctionImpl.GetTextArg(args, 1, Name);

                        return EvaluateHashTrimmedText(textValue, hashAlgo);
                    },
                };

                return impl;
            }
        }

        private static string EvaluateHashTrimmedText(string textValue, string hashAlgo)
        {
            // The emptiness test is made on the original text, so text made only of whitespace
            // passes here and is hashed below as an empty string.
            if (string.IsNullOrEmpty(textValue) || string.IsNullOrWhiteSpace(hashAlgo))
            {
                return null;
            }

            // An unknown name gives a null algorithm, which the using statement accepts.
            using (var hashingAlgorithm = GenerateHashingAlgorithm(hashAlgo))
            {
                return GetHash(hashingAlgorithm, textValue);
            }
        }

        private static HashAlgorithm GenerateHashingAlgorithm(string hashAlgo)
        {
            switch (hashAlgo.ToUpper())
            {
                case "MD5":
                    return MD5.Create();
                case "SHA1":
                    return SHA1.Create();
                case "SHA256":
                    return SHA256.Create();
                case "SHA512":
                    return SHA512.Create();
            }

            return null;
        }

        private static string GetHash(HashAlgorithm hashAlgorithm, string textValue)
        {
            byte[] hashValue;
            // Removes all whitespace, not just at the ends: "a b\tc " becomes "abc", so inputs
            // that differ only in whitespace hash the same.
            var trimmedText = new string(textValue.Where(c => !Char.IsWhiteSpace(c)).ToArray());
            try
            {
                // With a null algorithm this call throws, and the catch turns that into a null
                // result.
                hashValue = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(trimmedText));
            }
            catch
            {
                return null;
            }

            // Two lower-case hex digits per byte, for example 40 characters for SHA1.
            return string.Join("", hashValue.Select(b => b.ToString("x2")));
        }

        private static bool ValidateArgumentsAndAddWarnings(IExpressionNode node, IList<TypedValue> args, ExpressionStatus.Status status)
        {
            // The Value is checked only when args[1] reports IsCTE; a name computed at run time is
            // judged only at evaluation.
            if (args[1].IsCTE)
            {
                string hashAlgo = args[1].Value as string;
                if (string.IsNullOrWhiteSpace(hashAlgo) || !HashingAlgorithms.ValidAlgorithms.Contains(hashAlgo.ToUpper()))
                {
                    status.AddWarning(node, S._S("Invalid hashing algorithm. It must be one of {0}.",
                        string.Join(", ", HashingAlgorithms.ValidAlgorithms)));
                }
            }

            // Always returns true, so an invalid constant name draws a warning but never rejects
            // the call.
            return true;
        }
    }
}
