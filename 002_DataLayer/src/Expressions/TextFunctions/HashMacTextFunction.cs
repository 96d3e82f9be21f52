/*
 * Keeps the deprecated name HashMACText working by forwarding both checking and evaluation to the
 * HashMACString entry in a function dictionary. When the check runs with transformations enabled,
 * it renames the node to HashMACString and records a simplification message, so the expression is
 * rewritten to use the newer function. Visibility None keeps it out of the designers, while
 * existing expressions still resolve.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace DataLayer.Expressions.TextFunctions
{
    internal class HashMacTextFunction : IExpressionFunction
    {
        /// <summary>
        /// HashMACString is looked up by name on every check and evaluation, so it must be
        /// registered in this dictionary before either runs; otherwise the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, ExpressionFunctionImpl.FunctionImpl> _functionsLookup;

        public string Name => "HashMACText";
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
                    Visibility = ExpressionFunction.DesignerVisibility.None,
                    Scope = ExpressionFunction.ImplementationScope.Server | ExpressionFunction.ImplementationScope.InternalService,
                    ResultType = typeof(string),
                    ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Name = "hashMACText", Type = TypeDescriptor.Text },
                    ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>
                    {
                        new ExpressionFunctionImpl.SignatureType(){Type = TypeDescriptor.Text, Name = "textValue"},
                        new ExpressionFunctionImpl.SignatureType(){Type = TypeDescriptor.Text, Name = "hashingAlgorithm"},
                        new ExpressionFunctionImpl.SignatureType(){Type = TypeDescriptor.Text, Name = "key"},
                        new ExpressionFunctionImpl.SignatureType(){Type = TypeDescriptor.Boolean, Name = "isBase64Result", Optional = true},
                        new ExpressionFunctionImpl.SignatureType(){Type = TypeDescriptor.Boolean, Name = "isBase64Key", Optional = true},
                    },
                    Deprecation = ExpressionFunction.FunctionInfo.DeprecationStatus.IsDeprecated,
                    Notes = S._S("Use {0} instead.", "HashMACString(textValue, hashingAlgorithm, key, isBase64Result, isBase64Key)"),
                    CheckFunc = (node, argList, requiredType, status) =>
                    {
                        // Validation runs before the rename, so its warnings are recorded while
                        // the node still carries the old name.
                        var result = _functionsLookup["HashMACString"].CheckFunc(node, argList, requiredType, status);
                        // Without transformations the node keeps its old name, and evaluation goes
                        // on forwarding through this wrapper.
                        if (status.doTransformations)
                        {
                            node.FunctionName = "HashMACString";
                            status.AddSimplificationMessage(node, S._S("{0} is deprecated. A call to {0} has been replaced by a call to {1}.",
                                                                       "HashMACText", "HashMACString")
                                                    );
                            status.transformationsApplied = true;
                        }
                        return result;


                    },
                    Eval = (args, ec) => _functionsLookup["HashMACString"].Eval(args, ec),
                };
            }
        }

        /// <summary>
        /// Uses the shared ExpressionFunctionImpl.Functions table; the other constructor lets a
        /// caller pass its own dictionary.
        /// </summary>
        public HashMacTextFunction() : this(ExpressionFunctionImpl.Functions)
        {

        }

        public HashMacTextFunction(Dictionary<string, ExpressionFunctionImpl.FunctionImpl> functionsLookup)
        {
            _functionsLookup = functionsLookup;
        }
    }

}
