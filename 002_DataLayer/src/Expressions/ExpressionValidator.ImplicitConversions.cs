/*
 * Reconciles an operand's actual type with the type its position requires, reporting errors,
 * warnings or info messages and updating the TypedValue in place (Type, constant Value,
 * HasErrors). When status.doTransformations is set, some conversions also build a ReplacementNode
 * that spells the conversion out explicitly, wrapping any replacement already present. Callers
 * such as ConvertToCommonType splice that node into the tree. The ref flag not lets a pending
 * negation be absorbed into the rewritten comparison or condition, after which it is cleared.
 * Compatible pairs, sub-expression targets and operands already in error pass through unchanged.
 */
#nullable enable
using DataLayer.Definitions;
using DataLayer.MetaDataGraph;
using HEAT;
using HEAT.Core;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.Expressions
{
    /// <summary>
    /// The expression validator takes as input a parsed expression and type-checks it.  The validator
    /// is responsible for checking that all expressions are semantically valid with respect to HEAT.
    /// </summary>
    public partial class ExpressionValidator
    {
        /// <summary>
        /// Adds implicit conversion between the given types and issues effects warnings.
        /// </summary>
        /// <param name="requiredType">Specifies the type that we would like to convert to.</param>
        static void DoImplicitConversions(IExpressionNode node, TypeDescriptor requiredType, TypedValue actualType, ExpressionStatus.Status status, ref bool not)
        {
            if (requiredType.IsSubExpression == true)
                return;

            if (actualType.HasErrors == true)
                return;

            // Everything below handles only pairs the descriptor reports as incompatible.
            if (actualType.Type.AreCompatible(requiredType) != true)
            {
                // Any type can become Text except sub-expressions and business objects, which are
                // errors. The rest only change the recorded type to Text and add an info message;
                // no replacement node is built.
                if (requiredType == TypeDescriptor.Text)
                {
                    if (actualType.Type.IsSubExpression == true)
                    {
                        status.AddError(node, S._S("The subexpression <code><code>\"{0}\"</code></code> cannot be used here.  Subexpressions can only appear as the arguments to certain function calls.", ExpressionPrinter.ExpressionNodeToString(node, status.otherTableDesignator)));
                        actualType.HasErrors = true;
                        return;
                    }

                    if (actualType.Type == TypeDescriptor.BusinessObject)
                    {
                        status.AddError(node, S._S("No implicit conversion from business object to Text exists.  A relationship specifier must be followed by a field reference or stored expression name."));
                        actualType.HasErrors = true;
                        return;
                    }

                    status.AddInfo(node, S._S("An implicit conversion of from {0} to Text will occur.  Insert an explicit call to ToString to make the conversion clearer.", actualType.Type.ToString()));

                    actualType.Type = TypeDescriptor.Text;
                    return;
                }
                if (requiredType == TypeDescriptor.Boolean)
                {
                    // With transformations on, a Number or Currency operand used as a condition
                    // becomes "x != 0", or "x == 0" when not is set. In that way "not amount"
                    // turns into "amount == 0", and not is cleared because the comparison now
                    // carries the negation.
                    if (actualType.Type == TypeDescriptor.Number ||
                        actualType.Type == TypeDescriptor.Currency)
                    {
                        var actDesc = actualType.Type == TypeDescriptor.Currency ? "Currency" : "Number";
                        var actDescL = actualType.Type == TypeDescriptor.Currency ? "currency" : "number";

                        if (status.doTransformations == true && actualType.HasErrors != true)
                        {
                            status.transformationsApplied = true;
                            actualType.ReplacementNode = new BinaryNode
                            {
                                Kind = NodeKind.Binary,
                                Op = not == true ? BinaryOp.EQUALS : BinaryOp.NOT_EQUALS,
                                Left = actualType.ReplacementNode ?? (ExpressionNode)node,
                                Right = new LiteralNode
                                {
                                    Kind = NodeKind.Literal,
                                    Value = (int)0
                                }
                            };
                            not = false;
                            status.AddSimplificationMessage(node, S._S("An implicit conversion from {0} to Boolean has been eliminated by comparing " +
                                                                       "the {1} value to 0.", actDesc, actDescL));
                        }
                        else
                            status.AddInfo(node, S._S("Implicit conversion from {0} to Boolean.  Consider eliminating the conversion by " +
                                                      "comparing the {1} value to 0.</code>.", actDesc, actDescL));

                        actualType.Type = TypeDescriptor.Boolean;

                        if (actualType.IsCTE)
                        {
                            // A constant operand is folded with Convert.ToBoolean so later
                            // constant checks see a bool.
                            actualType.Value = Convert.ToBoolean(actualType.Value);
                        }

                        return;
                    }
                }
                if (requiredType == TypeDescriptor.Number && actualType.Type == TypeDescriptor.Boolean)
                {
                    if (status.doTransformations == true && actualType.HasErrors != true)
                    {
                        status.transformationsApplied = true;
                        // A Boolean used as a Number becomes "if cond then 1 else 0", with the
                        // literals swapped when not is set, so "not flag" becomes "if flag then 0
                        // else 1".
                        actualType.ReplacementNode = new ConditionNode
                        {
                            Kind = NodeKind.Condition,
                            Condition = actualType.ReplacementNode ?? (ExpressionNode)node,
                            WhenTrue = new LiteralNode
                            {
                                Kind = NodeKind.Literal,
                                Value = not == true ? 0 : 1
                            },
                            WhenFalse = new LiteralNode
                            {
                                Kind = NodeKind.Literal,
                                Value = not == true ? 1 : 0
                            }
                        };
                        not = false;
                        status.AddSimplificationMessage(node, S._S("An implicit conversion from Boolean to Number has been replaced by " +
                                                                   "\"<b>if</b> condition <b><b>then</b></b> 1 <b>else</b> 0\"."));
                    }
                    else
                        status.AddInfo(node, S._S("Implicit conversion from Boolean to Number.  Consider using " +
                                                  "\"<b>if</b> condition <b>then</b> 1 <b>else</b> 0\" to make the conversion clear."));
                    actualType.Type = TypeDescriptor.Number;

                    if (actualType.IsCTE)
                    {
                        // Constant folding maps true to 1 and false to 0.
                        actualType.Value = (bool)actualType.Value == true ? 1 : 0;
                    }

                    return;
                }
                else if (requiredType == TypeDescriptor.Boolean && actualType.Type == TypeDescriptor.Currency)
                {
                    if (status.doTransformations == true && actualType.HasErrors != true)
                    {
                        status.transformationsApplied = true;
                        // Builds the same comparison against 0 as the Number-or-Currency case
                        // above, with the operator chosen by not.
                        actualType.ReplacementNode = new BinaryNode
                        {
                            Kind = NodeKind.Binary,
                            Op = not == true ? BinaryOp.EQUALS : BinaryOp.NOT_EQUALS,
                            Left = actualType.ReplacementNode ?? (ExpressionNode)node,
                            Right = new LiteralNode
                            {
                                Kind = NodeKind.Literal,
                                Value = 0
                            }
                        };
                        not = false;
                        status.AddSimplificationMessage(node, S._S("An explicit conversion from Currency to Boolean has been replaced by \"number != 0\"."));
                    }
                    else
                        status.AddInfo(node, S._S("Implicit conversion from Currency to Boolean.  Consider making the test explicit " +
                                                  "by adding \"number != 0\"."));
                    actualType.Type = TypeDescriptor.Boolean;

                    if (actualType.IsCTE)
                    {
                        actualType.Value = Convert.ToBoolean(actualType.Value);
                    }

                    return;
                }
                else if (requiredType == TypeDescriptor.Currency && actualType.Type == TypeDescriptor.Boolean)
                {
                    if (status.doTransformations == true && actualType.HasErrors != true)
                    {
                        status.transformationsApplied = true;
                        // Uses the same 1/0 conditional as the Number case, though the result type
                        // is recorded as Currency while the literals stay integers.
                        actualType.ReplacementNode = new ConditionNode
                        {
                            Kind = NodeKind.Condition,
                            Condition = actualType.ReplacementNode ?? (ExpressionNode)node,
                            WhenTrue = new LiteralNode
                            {
                                Kind = NodeKind.Literal,
                                Value = not == true ? 0 : 1
                            },
                            WhenFalse = new LiteralNode
                            {
                                Kind = NodeKind.Literal,
                                Value = not == true ? 1 : 0
                            }
                        };
                        not = false;
                        status.AddSimplificationMessage(node, S._S("An implicit conversion from Boolean to Currency has been replaced by " +
                                                                   "\"<code>if</code> condition <b>then</b> 1 <b>else</b> 0\"."));
                    }
                    else
                        status.AddInfo(node, S._S("Implicit conversion from Boolean to Number.  Consider using " +
                                                  "\"<b>if</b> condition <b>then</b> 1 <b>else</b> 0\" to make the conversion clear."));
                    actualType.Type = TypeDescriptor.Currency;

                    if (actualType.IsCTE)
                    {
                        actualType.Value = (bool)actualType.Value == true ? 1 : 0;
                    }

                    return;
                }
                else if (requiredType == TypeDescriptor.Currency && actualType.Type == TypeDescriptor.Number)
                {
                    // No rewrite and no type change; the info message names the tenant's default
                    // currency, fetched on each such call.
                    var currencyInfo = CurrencyController.GetDefaultCurrencyInfo(status.context, status.outerConnection);
                    status.AddInfo(node, S._S("Implicit conversion from Number to Currency.  The converted Currency value " +
                                              "will have the default tenant currency code which is currently {0} ({1}). " +
                                              "Please check that this is what you intend.", currencyInfo.CurrencyCode, currencyInfo.DisplayName));
                    return;
                }
                else if (requiredType == TypeDescriptor.Number && actualType.Type == TypeDescriptor.Currency)
                {
                    // Currency is accepted where Number is required without any message or type
                    // change.
                    return;
                }

                else if (requiredType == TypeDescriptor.DateTimeInterval)
                {
                    // Any incompatible type in a DateTimeInterval position is an error.
                    status.AddError(node, S._S("The expression cannot be converted from {0} to {1}.", actualType.Type.ToString(), requiredType.ToString()));
                    actualType.HasErrors = true;
                }
                else if (requiredType == TypeDescriptor.DateTime && actualType.Type == TypeDescriptor.DateTimeInterval)
                {
                    // A DateTimeInterval is accepted where a DateTime is required without any
                    // message.
                    return;
                }
                else if (actualType.Type == TypeDescriptor.Text)
                {
                    if (!requiredType.IsSubExpression)
                    {
                        // Constant text in a business-object position is read as a business
                        // object's designer name. An unknown name only warns, with suggestions,
                        // and keeps the Text type; a known name retypes the operand as that table.
                        // Non-constant text here gets no message and no change.
                        if (requiredType == TypeDescriptor.BusinessObject)
                        {
                            if (actualType.IsCTE)
                            {
                                var name = (string)actualType.Value;
                                var tableRefName = MetadataUtils.FindTableRefByDesignerName(name, status.context);
                                if (tableRefName == null)
                                {
                                    status.AddWarning(node, S._S("<code>{0}</code> is not the name of a business object{1}", name, ExpressionSuggestions.DoYouMean(name, MetadataUtils.GetUserTableNames(status.context).Select(t => t[0]), status)));
                                    return;
                                }
                                actualType.Type = new TypeDescriptor
                                {
                                    ExpressionType = HEATExpressionType.BusinessObject,
                                    TableMetaData = status.Registry.Get<ITableMetaData>(tableRefName, status.context, status.outerConnection),
                                };
                                return;
                            }
                        }
                        else if (!actualType.HasErrors)
                        {
                            // With transformations on, text is wrapped in a call named after the
                            // target type. For example, a text field used as a Number becomes
                            // Number(field). Targets other than the four listed get no converter.
                            string converterName = null;
                            if (status.doTransformations == true)
                            {
                                if (requiredType == TypeDescriptor.Number)
                                    converterName = "Number";
                                else if (requiredType == TypeDescriptor.Boolean)
                                    converterName = "Boolean";
                                else if (requiredType == TypeDescriptor.Currency)
                                    converterName = "Currency";
                                else if (requiredType == TypeDescriptor.DateTime)
                                    converterName = "DateTime";

                                if (converterName != null)
                                {
                                    status.transformationsApplied = true;
                                    actualType.ReplacementNode = new FunctionNode
                                    {
                                        Kind = NodeKind.Function,
                                        FunctionName = converterName,
                                        Arguments = new List<ExpressionNode>
                                        {
                                            actualType.ReplacementNode ?? (ExpressionNode)node
                                        }
                                    };
                                    status.AddSimplificationMessage(node, S._S("An explicit conversion to {0} has been inserted into this expression.", converterName));
                                }
                            }
                            // Without a converter, non-constant text bound for DateTime warns
                            // about locale parsing, a constant keeps its value as a string, and
                            // other non-constant text warns about the conversion.
                            if (converterName == null)
                            {
                                if (requiredType == TypeDescriptor.DateTime && !actualType.IsCTE && !actualType.HasErrors)
                                {
                                    status.AddWarning(node, S._S("The text expression <code>{0}</code>" +
                                                                 " will be converted to a DateTime value using the rules of the current locale." +
                                                                 "  Make sure this is what you intend.", ExpressionPrinter.ExpressionNodeToString(node, status.otherTableDesignator)));
                                }
                                else if (actualType.IsCTE)
                                {
                                    actualType.Value = actualType.Value.ToString();
                                }
                                else
                                    status.AddWarning(node, S._S("The text expression <code>{0}</code>" +
                                                                 " will be converted to a {1} value.  Make sure this is what you intend.", ExpressionPrinter.ExpressionNodeToString(node, status.otherTableDesignator), requiredType.ToString()));
                            }

                            // In every path that reaches here, the operand is recorded as the
                            // required type, whether or not a converter was inserted.
                            actualType.Type = requiredType;
                            return;
                        }
                    }
                }
                else if (actualType.Type == TypeDescriptor.Number && requiredType == TypeDescriptor.List)
                {
                    if (!actualType.HasErrors)
                    {
                        // Number is allowed in a List position with a warning, and its recorded
                        // type becomes List.
                        status.AddWarning(node, S._S("The number expression <code>{0}</code> will be converted to a {1} value. " +
                                                     "Make sure this is what you intend.",
                                                     ExpressionPrinter.ExpressionNodeToString(node, status.otherTableDesignator), requiredType.ToString()));
                        actualType.Type = requiredType;
                        return;
                    }
                }
                else
                {
                    // Every other incompatible pair, such as a DateTime operand where Boolean is
                    // required, is a warning and marks the operand as having errors.
                    status.AddWarning(node, S._S("This expression cannot be converted from {0} to {1}.", actualType.Type.ToString(), requiredType.ToString()));
                    actualType.HasErrors = true;
                }
            }
        }
    }
}
