/*
 * Keeps the deprecated HashText name working by forwarding checking and evaluation to the
 * HashString entry in a function dictionary. During a check with transformations enabled, it
 * renames the node to HashString and records a simplification message, so saved expressions move
 * to the newer function. Visibility None hides it from the designers.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace DataLayer.Expressions.TextFunctions
{
    internal class HashTextFunction : IExpressionFunction
    {
        /// <summary>
        /// HashString is looked up here on every call, so it must be registered before this
        /// function is checked or evaluated; otherwise the dictionary indexer throws.
        /// </summary>
        private readonly Dictionary<string, ExpressionFunctionImpl.FunctionImpl> _functionsLookup;

        public string Name => "HashText";
        public bool IsEnabled => true;
        public ExpressionFunctionImpl.FunctionImpl Implementation
        {
            get
            {
                return new ExpressionFunctionImpl.FunctionImpl
                {
                    MinimumArgumentCount = 2,
                    MaximumArgumentCount = 3,
                    Category = "Text Functions",
                    Visibility = ExpressionFunction.DesignerVisibility.None,
                    Scope = ExpressionFunction.ImplementationScope.Server | ExpressionFunction.ImplementationScope.InternalService,
                    ResultType = typeof(string),
                    ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text },
                    ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>
                    {
                        new ExpressionFunctionImpl.SignatureType(){Type = TypeDescriptor.Text, Name = "textValue"},
                        new ExpressionFunctionImpl.SignatureType(){Type = TypeDescriptor.Text, Name = "hashingAlgorithm"},
                        new ExpressionFunctionImpl.SignatureType(){Type = TypeDescriptor.Boolean, Name = "isBase64Result", Optional = true},
                    },
                    Deprecation = ExpressionFunction.FunctionInfo.DeprecationStatus.IsDeprecated,
                    Notes = S._S("Use {0} instead.", "HashString(textValue, hashingAlgorithm, isBase64Result)"),
                    CheckFunc = (node, argList, requiredType, status) =>
                    {
                        // HashString's validation runs first, so algorithm warnings are reported
                        // before the node is renamed.
                        var result = _functionsLookup["HashString"].CheckFunc(node, argList, requiredType, status);
                        // When transformations are off, the node keeps calling HashText, which
                        // still evaluates through the forwarding Eval.
                        if (status.doTransformations)
                        {
                            node.FunctionName = "HashString";
                            status.AddSimplificationMessage(node, S._S("{0} is deprecated. A call to {0} has been replaced by a call to {1}.",
                                                                       "HashText", "HashString")
                                                    );
                            status.transformationsApplied = true;
                        }
                        return result;
                    },
                    Eval = (args, ec) => _functionsLookup["HashString"].Eval(args, ec),
                };
            }
        }

        /// <summary>
        /// Defaults to the shared ExpressionFunctionImpl.Functions table; the second constructor
        /// accepts another dictionary.
        /// </summary>
        public HashTextFunction() : this(ExpressionFunctionImpl.Functions)
        {
        }

        public HashTextFunction(Dictionary<string, ExpressionFunctionImpl.FunctionImpl> functionsLookup)
        {
            _functionsLookup = functionsLookup;
        }
    }
}
