/*
 * Implements GetStoredValue, which looks up a stored value by a constant name and converts it by
 * its declared type. Number becomes decimal, Logical or Boolean becomes bool, and other types stay
 * as text. The result type function picks a type descriptor at check time, CheckFunc warns about
 * unknown names, and both Eval and PreEval fetch and convert the value. Eval and the result type
 * function use the settable Repository when one is set; CheckFunc and PreEval always build their
 * own repository.
 */
using DataLayer.StoredValues;
using DataLayer.StoredValues.Definition;
using DataLayer.StoredValues.Migration;
using static DataLayer.ExpressionStatus;
using MetaDataDefinition;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.Expressions.StoredValues
{
    public class GetStoredValueExpressionFunction : IExpressionFunction
    {
        public string Name => "GetStoredValue";

        public ExpressionFunctionImpl.FunctionImpl Implementation { get; }

        public bool IsEnabled => true;

        /// <summary>
        /// When null, each lookup that honours it builds a StoredValuesRepository from the current
        /// session instead.
        /// </summary>
        public IStoredValuesRepository Repository { get; set; }

        public IConnection Connection { get; set;  }

        public GetStoredValueExpressionFunction()
        {
            // PreEval is a field initializer, and field initializers run before this constructor
            // body, so it is already assigned when the FunctionImpl is built here.
            Implementation = new ExpressionFunctionImpl.FunctionImpl
            {
                Category = "System Functions",
                MinimumArgumentCount = 1,
                MaximumArgumentCount = 1,
                IsStatic = true,
                Visibility = ExpressionFunction.DesignerVisibility.RuleEditor | ExpressionFunction.DesignerVisibility.ActionEditor | ExpressionFunction.DesignerVisibility.Search | ExpressionFunction.DesignerVisibility.Reports,
                Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server | ExpressionFunction.ImplementationScope.Sql | ExpressionFunction.ImplementationScope.Browser,
                ResultType = typeof(object),
                ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>
            {
                new ExpressionFunctionImpl.SignatureType{Type=TypeDescriptor.Text,RequireConstant=true}
            },

                CheckFunc = CheckFunc,
                ResultExpressionType = ResultExpressionType(),
                PreEval = PreEval,
                Eval = EvalFunc()
            };
        }

        /// <summary>
        /// Lets the checker pick the result type from the stored value's definition. Number maps to
        /// Number; Text, JSON and XML map to Text; Logical maps to Boolean. A non-constant
        /// argument, a failed or empty lookup, or any other type gives Any, so checking can
        /// continue without a known type.
        /// </summary>
        private ExpressionFunctionImpl.SignatureType ResultExpressionType()
        {
            return new ExpressionFunctionImpl.SignatureType()
            {
                TypeFunc = (node, args, reqType, status) =>
                {
                    var argNode = args[0];
                    IStoredValue stv = new StoredValue();

                    if (!argNode.IsCTE)
                        return TypeDescriptor.Any;  // This function takes only a constant.

                    if (argNode.Value == null)
                    {
                        status.AddError(node, S._S("GetStoredValue is called with a null argument instead of a Stored Value name."));
                        return TypeDescriptor.Any;
                    }

                    try
                    {
                        // If status.context is not an ISessionContext the cast throws, and the
                        // catch below turns that into Any.
                        stv = (Repository ?? new StoredValuesRepository((ISessionContext)status.context)).GetStoredValueByName((string)argNode.Value);
                    }
                    catch (Exception)
                    {
                        return TypeDescriptor.Any;  // Sometimes the repository has no definition for a Stored Value.
                    }

                    if (stv == null)
                        return TypeDescriptor.Any;

                    if (stv.Type == "Number")
                        return TypeDescriptor.Number;
                    else if (stv.Type == "Text" || stv.Type == "JSON" || stv.Type == "XML")
                        return TypeDescriptor.Text;
                    else if (stv.Type == "Logical")
                        return TypeDescriptor.Boolean;
                    else
                        return TypeDescriptor.Any;
                }
            };
        }

        private Func<FunctionNode, IList<TypedValue>, TypeDescriptor, Status, bool> CheckFunc
        {
            get
            {
                // Returns false with a warning only when the lookup succeeds and finds no stored
                // value by that name; the warning appends a did-you-mean suggestion drawn from all
                // stored value names. Any exception, such as a context that is not a session or a
                // non-string argument, yields true.
                return (node, argList, requiredType, status) =>
                {
                    try
                    {
                        var arg = argList[0];
                        var repository = new StoredValuesRepository((ISessionContext)status.context);
                        if (repository.GetStoredValueByName((string)arg.Value) == null)
                        {
                            status.AddWarning(node, S._S(
                                "<code>{0}</code> is not a Stored Value in a call to GetStoredValue{1}",
                                arg.Value,
                                ExpressionSuggestions.DoYouMean((string)arg.Value, repository.GetAllStoredValueNames(), status)));
                            return false;
                        }
                    }
                    catch
                    {
                        return true;
                    }

                    return true;    // Default to true if we don't have enough information.
                };
            }
        }

        private Func<object[], ExpressionEvalContext, object> EvalFunc()
        {
            // A null argument yields null before any lookup. Every failure inside the try,
            // including the not-found exception thrown below, is rewrapped with the prefix
            // "Expression throws an exception: ". A missing name Foo therefore produces that
            // prefix followed by the not-found message.
            return (args, ec) =>
            {
                try
                {
                    if (args[0] == null)
                    {
                        return null;
                    }
                    StoredValue sv = null;

                    var repo = Repository;

                    if (repo == null)
                    {
                        repo = new StoredValuesRepository(ec.SessionContext);
                    }

                    var name = GetTextArg(args, 0, "StoredValue");
                    sv = repo.GetStoredValueByName(name);

                    if (sv == null)
                    {
                        throw new Exception(S._S("GetStoredValue function: could not find stored value with name: \"" + name + "\" "));
                    }
                    
                    if (sv.Type == "Number")
                    {
                        // decimal.Parse uses the current culture and throws on text that is not a
                        // number; that error reaches the caller through the wrapping catch.
                        return decimal.Parse(sv.Value);
                    }
                    else if (sv.Type == "Text" || sv.Type == "JSON" || sv.Type == "XML")
                    {
                        return sv.Value;
                    }
                    else if (sv.Type == "Logical" || sv.Type == "Boolean")
                    {
                        // bool.Parse accepts True or False in any letter case and throws on
                        // anything else.
                        return bool.Parse(sv.Value);
                    }
                    else
                    {
                        return sv.Value;
                    }

                }
                catch (Exception e)
                {
                    throw new Exception(S._S("Expression throws an exception: " + e.Message));
                }
            };
        }

        /// <summary>
        /// Returns defaultValue when index n is past the end or the slot is null, otherwise the
        /// argument's ToString. With one argument and n = 2, for example, 2 &gt;= 1 and
        /// defaultValue is returned.
        /// </summary>
        private static string GetTextArg(object[] args, int n, string function, string defaultValue = null)
        {
            if (n >= args.Length || args[n] == null)
            {
                return defaultValue;
            }

            return args[n].ToString();
        }

        /// <summary>
        /// Resolves the value from the syntax nodes before evaluation, so only a string literal
        /// first argument works; a non-literal node or a non-string literal gives a null name and
        /// the error below. As a field initializer it cannot reach the instance Repository, so it
        /// always builds one from the supplied session. Conversion and error wrapping match
        /// EvalFunc.
        /// </summary>
        private System.Func<IReadOnlyList<IExpressionNode>, ISessionContext, object> PreEval = (System.Collections.Generic.IReadOnlyList<IExpressionNode> args, ISessionContext sessionContext) =>
        {
            try
            {
                StoredValue sv = null;
                string name = args.Count < 1 || args[0].Kind != NodeKind.Literal ? null : ((LiteralNode)args[0])?.Value as string;
                StoredValuesRepository repo = new StoredValuesRepository(sessionContext);

                if (name == null)
                {
                    throw new Exception(S._S("When used in this type of expression, GetStoredValue must be called with a string literal argument."));
                }

                sv = repo.GetStoredValueByName(name);

                if (sv == null)
                {
                    throw new Exception(S._S("GetStoredValue function: could not find stored value with name: \"" + name + "\" "));
                }

                if (sv.Type == "Number")
                {
                    return decimal.Parse(sv.Value);
                }
                else if (sv.Type == "Text" || sv.Type == "JSON" || sv.Type == "XML")
                {
                    return sv.Value;
                }
                else if (sv.Type == "Logical" || sv.Type == "Boolean")
                {
                    return bool.Parse(sv.Value);
                }
                else
                {
                    return sv.Value;
                }

            }
            catch (Exception e)
            {
                throw new Exception(S._S("Expression throws an exception: " + e.Message));
            }
        };

    }
}
