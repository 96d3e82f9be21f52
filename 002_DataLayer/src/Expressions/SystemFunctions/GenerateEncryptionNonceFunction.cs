/*
 * Implements GenerateEncryptionNonce, an argument-free expression function whose result is the
 * text returned by the symmetric encryption service's GenerateNonce. Its result signature names
 * that text base64Nonce. The parameterless constructor uses an EncryptionHelper; the other accepts
 * any ISymmetricEncryptionService.
 */
using static DataLayer.ExpressionStatus;
using MetaDataDefinition;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using ServiceManager.Encryption;
using ServiceManager.Encryption.Interfaces;
using System.Collections.Generic;

namespace DataLayer.Expressions.SystemFunctions
{
    internal class GenerateEncryptionNonceFunction : IExpressionFunction
    {
        /// <summary>
        /// Set once in the constructor and read only by Eval.
        /// </summary>
        private readonly ISymmetricEncryptionService _encryptionService;

        public GenerateEncryptionNonceFunction() : this(new EncryptionHelper())
        {
        }

        public GenerateEncryptionNonceFunction(ISymmetricEncryptionService encryptionService)
        {
            _encryptionService = encryptionService;
        }

        public string Name => "GenerateEncryptionNonce";

        public bool IsEnabled => true;

        /// <summary>
        /// Rebuilt on every access with no CheckFunc. The Eval lambda ignores its arguments and
        /// context and captures this instance, so every copy calls the same service.
        /// </summary>
        public ExpressionFunctionImpl.FunctionImpl Implementation => new ExpressionFunctionImpl.FunctionImpl
        {
            Category = "System Functions",
            Visibility = ExpressionFunction.DesignerVisibility.RuleEditor | ExpressionFunction.DesignerVisibility.ActionEditor | ExpressionFunction.DesignerVisibility.Reports,
            Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server,
            ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>(0),
            ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text, Name = "base64Nonce" },
            ResultType = typeof(string),
            Eval = (object[] args, ExpressionEvalContext ec) =>
            {
                return _encryptionService.GenerateNonce();
            }
        };
    }
}
