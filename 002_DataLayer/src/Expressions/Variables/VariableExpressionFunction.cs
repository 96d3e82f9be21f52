/*
 * Expression function "Variable" takes one text argument naming a variable and resolves it through
 * a repository. It uses the injected Repository and Connection when they are set. Otherwise each
 * call opens its own connection, disposes it afterwards and builds a repository on the shared
 * VariablesCache. At design time the result type follows the variable's DataType. PreEval, for
 * literal names, evaluates the variable's default expression. Eval reads the value stored for the
 * current composite action. Both paths turn the text into a number, boolean or date through
 * GetTypedResult.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.SqlPredicateMetaData;
using static DataLayer.QuerySyntax;
using static DataLayer.ExpressionStatus;
using SharedLocalization;

namespace DataLayer.Expressions.Variables
{
    public class VariableExpressionFunction : IExpressionFunction
    {
        public string Name { get { return "Variable"; } }

        /// <summary>
        /// Built once in the constructor, so the delegates below are captured at that point.
        /// </summary>
        public ExpressionFunctionImpl.FunctionImpl Implementation { get; }

        public bool IsEnabled { get { return true; } }

        /// <summary>
        /// Optional; when null, each lookup creates a VariablesExpressionRepository over the
        /// connection in use.
        /// </summary>
        public IVariablesExpressionRepository Repository { get; set; }

        /// <summary>
        /// Optional; when null, each lookup opens a connection from the session context and
        /// disposes it afterwards.
        /// </summary>
        public IConnection Connection { get; set; }

        public VariableExpressionFunction()
        {
            Implementation = new ExpressionFunctionImpl.FunctionImpl
            {
                Category = "Variables",
                MinimumArgumentCount = 1,
                MaximumArgumentCount = 1,
                IsStatic = true,
                Visibility = ExpressionFunction.DesignerVisibility.None,
                Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server | ExpressionFunction.ImplementationScope.Sql | ExpressionFunction.ImplementationScope.Browser,
                ResultType = typeof(object),
                ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>
                {
                    new ExpressionFunctionImpl.SignatureType
                    {
                        Type = TypeDescriptor.Text
                    }
                },
                CheckFunc = CheckFunc,
                ResultExpressionType = ResultExpressionType,
                PreEval = PreEval,
                Eval = Eval
            };
        }

        private ExpressionFunctionImpl.SignatureType ResultExpressionType
        {
            get
            {
                return new ExpressionFunctionImpl.SignatureType
                {
                    TypeFunc = (ExpressionNode node, IList<TypedValue> args, TypeDescriptor reqType, Status status) =>
                    {
                        var arg = args[0];
                        // A non-constant or null argument cannot be resolved at design time, so
                        // the result type stays Any.
                        if (!arg.IsCTE || arg.Value == null)
                        {
                            return TypeDescriptor.Any;
                        }

                        if (arg.Value == null)
                        {
                            status.AddError(node, S._S("Variable function is called with a null argument instead of a Variable name."));
                            return TypeDescriptor.Any;
                        }

                        IVariablesParameterValue variable;
                        try
                        {
                            // A using block accepts a null resource and then disposes nothing, so
                            // an injected Connection is left open and only one created here is
                            // disposed.
                            using (var ownedConnection = Connection == null ? new Connection(status.context) : null)
                            {
                                var connection = Connection ?? ownedConnection;
                                var repository = Repository ?? new VariablesExpressionRepository(connection, VariablesCache.Instance);
                                variable = repository.GetVariableByName(null, (string)arg.Value);
                            }
                        }
                        catch (Exception)
                        {
                            // Any lookup failure degrades the type to Any instead of failing type
                            // checking.
                            return TypeDescriptor.Any;
                        }

                        if (variable == null)
                        {
                            return TypeDescriptor.Any;
                        }
                        // Number, Boolean and DateTime keep their own types; the listed
                        // reference-like kinds are typed as text, and any other kind is Any.
                        switch (variable.DataType)
                        {
                            case VariableDataType.Number:
                                return TypeDescriptor.Number;
                            case VariableDataType.Boolean:
                                return TypeDescriptor.Boolean;
                            case VariableDataType.DateTime:
                                return TypeDescriptor.DateTime;
                            case VariableDataType.Text:
                            case VariableDataType.DataForm:
                            case VariableDataType.Service:
                            case VariableDataType.Category:
                            case VariableDataType.SLAItem:
                                return TypeDescriptor.Text;
                            default:
                                return TypeDescriptor.Any;
                        }
                    }
                };
            }
        }
        /// <summary>
        /// Rejects only a null argument value; an exception while reading the value fails the check
        /// without a message.
        /// </summary>
        private bool CheckFunc(FunctionNode node, IList<TypedValue> argList, TypeDescriptor requiredType, Status status)
        {
            var arg = argList[0];
            try
            {
                if (arg.Value == null)
                {
                    status.AddError(node, S._S("Variable function is called with a null argument instead of a variable name."));
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        private object PreEval(IReadOnlyList<IExpressionNode> args, ISessionContext sessionContext)
        {
            try
            {
                // Only a string literal works here, because the name must be known before any
                // record context exists.
                var nameOfVariable = args.Count < 1 || args[0].Kind != NodeKind.Literal ? null : ((LiteralNode)args[0]).Value as string;
                if (nameOfVariable == null)
                {
                    throw new Exception("When used in this type of expression, Variable must be called with a string literal argument.");
                }

                IVariablesParameterValue variable = null;
                using (var ownedConnection = Connection == null ? new Connection(sessionContext) : null)
                {
                    var connection = Connection ?? ownedConnection;
                    var repository = Repository ?? new VariablesExpressionRepository(connection, VariablesCache.Instance);
                    variable = repository.GetVariableByName(null, nameOfVariable);
                    if (variable == null)
                    {
                        throw new Exception(S._S("Variables function: could not find Variable with name: \"" + nameOfVariable + "\" "));
                    }

                    // The variable's own expression is evaluated, or prompted for, to obtain its
                    // default value, which is then typed from its string form.
                    var defaultValue = ExpressionEvalContext.GetValueOrPrompt(variable.Expression, null, null, sessionContext,
                        connection);

                    return GetTypedResult(variable, defaultValue?.ToString());
                }
            }
            catch (Exception e)
            {
                // PromptException is rethrown unchanged so the caller can still prompt; any other
                // error is rethrown with its message only.
                if (e is PromptException)
                {
                    throw;
                }
                throw new Exception("Expression throws an exception: " + e.Message);
            }
        }

        private object Eval(object[] args, ExpressionEvalContext ec)
        {
            try
            {
                // Without a name or a composite action id there is no stored value to read, so the
                // result is null.
                if (args[0] == null
                    || string.IsNullOrEmpty(ec.CompositeActionRecId))
                {
                    return null;
                }

                var nameOfVariable = GetTextArg(args, 0);
                IVariablesParameterValue variable = null;
                using (var ownedConnection = Connection == null ? new Connection(ec.SessionContext) : null)
                {
                    var connection = Connection ?? ownedConnection;
                    var repository = Repository ?? new VariablesExpressionRepository(connection, VariablesCache.Instance);
                    // The lookup is scoped to the running composite action, unlike the design-time
                    // and PreEval lookups, which pass null.
                    variable = repository.GetVariableByName(ec.CompositeActionRecId, nameOfVariable);
                }

                if (variable == null)
                {
                    throw new Exception(S._S("Variable function: could not find variable with name: \"" + nameOfVariable + "\" "));
                }
                return GetTypedEvaluationResult(variable, ec);
            }
            catch (Exception e)
            {
                if (e is PromptException)
                {
                    throw;
                }
                // This wrapped message also carries the source and stack trace of the original
                // error.
                throw new Exception($"Expression throws an exception: {e.Message} {e.Source} {e.StackTrace}");
            }
        }

        private static string GetTextArg(object[] args, int n, string defaultValue = null)
        {
            // Returns defaultValue when the index is past the end or the slot is null; otherwise
            // the value's ToString().
            return n >= args.Length || args[n] == null ? defaultValue : args[n].ToString();
        }

        private object GetTypedEvaluationResult(IVariablesParameterValue variable, ExpressionEvalContext ec)
        {
            string evaluatedExpressionResult;
            using (var ownedConnection = Connection == null ? new Connection(ec.SessionContext) : null)
            {
                var connection = Connection ?? ownedConnection;
                var repository = Repository ?? new VariablesExpressionRepository(connection, VariablesCache.Instance);
                // A parent execution instance gives the variable its own value slot; for example,
                // "Count" with parent id "p1" is read as "Count-p1".
                var variableName = string.IsNullOrEmpty(ec.ParentActionExecutionInstanceId)
                    ? variable.Name
                    : $"{variable.Name}-{ec.ParentActionExecutionInstanceId}";
                // The value is read under a key made of the session, composite action id and
                // application ID.
                evaluatedExpressionResult = repository.GetVariableValue(variableName, ec.CompositeActionRecId, ec.SessionContext.SessionId(), ec.SessionContext.ApplicationID());
            }
            return GetTypedResult(variable, evaluatedExpressionResult);
        }

        private static object GetTypedResult(IVariablesParameterValue variable, string evaluatedExpressionResult)
        {
            // Null or empty text is returned as is, without parsing.
            if (string.IsNullOrEmpty(evaluatedExpressionResult))
            {
                return evaluatedExpressionResult;
            }

            switch (variable.DataType)
            {
                case VariableDataType.Number:
                    // Parsing follows the current culture and throws on text that does not parse;
                    // Eval and PreEval wrap that error in their catch blocks.
                    return double.Parse(evaluatedExpressionResult);
                case VariableDataType.Boolean:
                    return bool.Parse(evaluatedExpressionResult);
                case VariableDataType.DateTime:
                    return DateTime.Parse(evaluatedExpressionResult);
                default:
                    return evaluatedExpressionResult;
            }
        }
    }
}
