/*
 * Shared base for the Encrypt and Decrypt expression functions, which take data, key and nonce as
 * text and return text. The check step warns when the key or nonce is a constant that is blank or
 * not Base64-decodable, and never rejects the expression. Evaluation reads the three arguments as
 * text and hands them to the subclass's EncryptOrDecrypt, which uses the injected symmetric
 * encryption service.
 */
using DataLayer.Extensions;
using static DataLayer.ExpressionStatus;
using MetaDataDefinition;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using ServiceManager.Encryption.Interfaces;
using System;
using System.Collections.Generic;

namespace DataLayer.Expressions.SystemFunctions
{
    internal abstract class BaseEncryptFunction : IExpressionFunction
    {
        /// <summary>
        /// Set once by the constructor and used by subclasses in EncryptOrDecrypt.
        /// </summary>
        protected ISymmetricEncryptionService _encryptionService;

        protected BaseEncryptFunction(ISymmetricEncryptionService encryptionService)
        {
            _encryptionService = encryptionService;
        }

        public abstract string Name { get; }

        public bool IsEnabled => true;

        /// <summary>
        /// Rebuilt on every access; ValidateBase64ArgumentAt also reads it to get the argument
        /// names key and nonce for its warning text.
        /// </summary>
        public ExpressionFunctionImpl.FunctionImpl Implementation => new ExpressionFunctionImpl.FunctionImpl
        {
            Category = "System Functions",
            Visibility = ExpressionFunction.DesignerVisibility.RuleEditor | ExpressionFunction.DesignerVisibility.ActionEditor | ExpressionFunction.DesignerVisibility.Reports,
            Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server,
            MinimumArgumentCount = 3,
            MaximumArgumentCount = 3,
            ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text },
            ResultType = typeof(string),
            ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>
            {
                new ExpressionFunctionImpl.SignatureType {Type = TypeDescriptor.Text, Name = "data" },
                new ExpressionFunctionImpl.SignatureType {Type = TypeDescriptor.Text, Name = "key" },
                new ExpressionFunctionImpl.SignatureType {Type = TypeDescriptor.Text, Name = "nonce" }
            },
            CheckFunc = ValidateArguments,
            Eval = Evaluate
        };

        protected abstract string EncryptOrDecrypt(string data, string key, string nonce);

        private bool ValidateArguments(FunctionNode node, IList<TypedValue> args, TypeDescriptor a, Status status)
        {
            // Only indexes 1 and 2 are checked, so the data argument is never validated. Returning
            // true means these warnings never fail the check.
            ValidateBase64ArgumentAt(1, args, status, node.FunctionName);
            ValidateBase64ArgumentAt(2, args, status, node.FunctionName);

            return true;
        }

        private void ValidateBase64ArgumentAt(int argIndex, IList<TypedValue> args, Status status, string functionName)
        {
            // An index past the argument count also gets a warning. For example, a blank constant
            // key in a call to Encrypt produces "The key argument of Encrypt must be
            // Base64-decodable."
            if (argIndex < args.Count && IsValidBase64Argument(args[argIndex]))
            {
                return;
            }

            var argName = Implementation.ArgumentTypes[argIndex].Name;
            status.AddWarning(S._S("The {0} argument of {1} must be Base64-decodable.", argName, functionName));
        }

        private bool IsValidBase64Argument(TypedValue arg)
        {
            if (arg == null)
            {
                return false;
            }

            if (!arg.IsCTE)
            {
                // We can't validate an expression-based TypedValue.
                return true;
            }

            // If it's a constant argument, validate that it's Base64-decodable.
            var strArg = arg.Value as string;
            return !string.IsNullOrWhiteSpace(strArg) && strArg.IsBase64String();
        }

        /// <summary>
        /// The evaluation context is not used; the three arguments are read as text under this
        /// function's Name.
        /// </summary>
        private string Evaluate(object[] args, ExpressionEvalContext _)
        {
            var data = ExpressionFunctionImpl.GetTextArg(args, 0, Name);
            var key = ExpressionFunctionImpl.GetTextArg(args, 1, Name);
            var nonce = ExpressionFunctionImpl.GetTextArg(args, 2, Name);

            try
            {
                return EncryptOrDecrypt(data, key, nonce);
            }
            catch (Exception exception) when (
                exception is ArgumentException
                || exception is System.Security.Cryptography.CryptographicException)
            {
                // If we can't encrypt or decrypt the data (bad arguments or a failed decryption)
                // then the failure is passed on to the caller.
                throw;
            }
        }
    }
}
