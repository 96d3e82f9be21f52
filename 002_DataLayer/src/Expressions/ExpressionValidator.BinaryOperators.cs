/*
 * Type checking and rewriting for a binary operator node. Both operands first get preliminary
 * types, which choose the type each operand is then checked against. Replacement nodes returned
 * for the operands are written back into the node. A TypedValue whose ReplacementNode is set tells
 * the caller to substitute the whole node. The ref flag not carries a pending negation from an
 * enclosing not; it is cleared when the node absorbs it by inverting the operator or by folding a
 * Boolean constant. Every rewrite happens only when status.doTransformations is set, and each one
 * sets status.transformationsApplied and adds a simplification message.
 */
using DataLayer.Expressions.TypeInformation;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.Expressions
{
    /// <summary>
    /// Class used to validate an <code>ExpressionNode</code> tree.
    /// </summary>
    public partial class ExpressionValidator
    {
        /// <summary>
        /// Validate the binary operator construct.
        /// </summary>
        /// <param name="node">The expression node that is being validated.</param>
        /// <param name="fieldRefs">The list of field references or null if the expression does not refer to objects.</param>
        /// <param name="requiredType">The type of value that this expression term is permitted to have.</param>
        /// <param name="status">The status object that receives errors, warnings, and messages.</param>
        /// <param name="not">The value is true if there is a pending operator.</param>
        /// <returns>The value TypedValue giving the run-time type of the node.</returns>
        private TypedValue CheckBinary(IExpressionNode node, IReadOnlyList<string> fieldRefs, TypeDescriptor requiredType, ExpressionStatus.Status status, ref bool not)
        {
            // The returned type. Its ReplacementNode, when set, tells the caller to replace the
            // whole binary node.
            TypedValue result;    // The value returned.

            // A direct cast, so a node that is not a BinaryNode throws InvalidCastException.
            BinaryNode binary = (BinaryNode)node;     // The binary node.

            // Determine information about the operator.

            ExpressionExtensions.OpInfo opInfo;
            // An operator without operator info gets an error and type Any, and neither operand is
            // checked.
            if (!ExpressionExtensions.OpInfo.TryGetOpInfo(binary.Op, out opInfo))
            {
                status.AddError(node, S._S("Unknown binary operator <b>{0}</b>.", binary.Op));
                result = TypeDescriptor.Any;
                return result;
            }

            // Describe left and right operands.

            TypedValue left = null;
            TypedValue right = null;

            // Preliminary operand types, taken before the operands are checked. They pick each
            // operand's required type, such as Currency versus Number, and they drive the Boolean
            // folding for == and !=.
            TypedValue ltv = this.GetExpressionType(binary.Left, fieldRefs, status);
            TypedValue rtv = this.GetExpressionType(binary.Right, fieldRefs, status);

            // Perform checks on the left and right operands depending on up operator provided.

            switch (binary.Op)
            {
                case BinaryOp.EQ:
                case BinaryOp.NE:
                    // Each side's required type is Any, annotated with the other side's
                    // preliminary type, so each operand is validated against its counterpart.
                    TypeDescriptor leftType = TypeDescriptor.Any.SupplyValidationInfo(rtv.Type);
                    TypeDescriptor rightType = TypeDescriptor.Any.SupplyValidationInfo(ltv.Type);

                    // Determine if we can eliminate a NOT(!) operator by inverting the test.

                    if (not && status.doTransformations && NegateBinaryOperator(binary))
                    {
                        // NegateBinaryOperator reported that the pending not is now absorbed by
                        // the node, so the flag is cleared and not applied again.
                        status.transformationsApplied = true;
                        not = false;
                        status.AddSimplificationMessage(node, S._S("A <b>not</b>(!) operator has been eliminated by inverting this operator."));
                    }
                    // realNot is true for != and false for ==.
                    bool realNot;

                    // If the left and right nodes are Boolean and we are doing transformations, try to transform the 
                    // expression to something simpler.

                    if (status.doTransformations && ltv.Type == TypeDescriptor.Boolean && rtv.Type == TypeDescriptor.Boolean)
                    {
                        switch (binary.Op)
                        {

                            // true == <expr> remove the true.
                            //
                            // false == <expr> replace with (!)<expr>
                            //
                            // true != <expr> replace with <expr>
                            // 
                            // false != <expr> remove the false.


                            case BinaryOp.EQ:
                            case BinaryOp.NE:
                                // The negation to apply is !v ^ realNot, XORed into the pending
                                // not. Traced from the code: true == x gives x, false == x gives
                                // !x, true != x gives !x and false != x gives x.
                                realNot = binary.Op == BinaryOp.NE;
                                if (ltv.IsCTE)
                                {
                                    bool v = Convert.ToBoolean(ltv.Value);
                                    not = not ^ (!v ^ realNot);
                                    // The non-constant operand is checked with the updated not
                                    // passed by ref, so it may absorb the negation itself. Here
                                    // ltv.Type is Boolean, since both sides are Boolean.
                                    result = this.CheckExpression2(binary.Right, fieldRefs, ltv.Type, status, ref not);
                                    // With no replacement from the check, the operand node itself
                                    // replaces the comparison. Any negation still pending is left
                                    // in not for the caller.
                                    if (result.ReplacementNode == null)
                                    {
                                        status.transformationsApplied = true;
                                        result.ReplacementNode = binary.Right;
                                    }
                                    status.AddSimplificationMessage(binary.Right, S._S("<b>{0}</b> {1} <i>expr</i> has been replaced by <code>{2}</code>.  The comparison is unnecessary.", v ? "true" : "false", realNot ? "!=" : "==", (!v ^ realNot) ? "!expr" : "expr"));
                                    return result;
                                }
                                else if (rtv.IsCTE)
                                {
                                    bool v = Convert.ToBoolean(rtv.Value);
                                    not = not ^ (!v ^ realNot);
                                    result = this.CheckExpression2(binary.Left, fieldRefs, ltv.Type, status, ref not);
                                    if (result.ReplacementNode == null)
                                    {
                                        status.transformationsApplied = true;
                                        result.ReplacementNode = binary.Left;
                                    }
                                    status.AddSimplificationMessage(binary.Left, S._S("<i>expr</i> {1} <b>{0}</b> has been replaced by <code>{2}</code>.  The comparison is unnecessary.", v ? "true" : "false", realNot ? "!=" : "==", (!v ^ realNot) ? "!expr" : "expr"));
                                    return result;
                                }
                                // Neither side is a constant, so the general comparison path below
                                // handles the node.
                                break;
                            default:
                                result = TypeDescriptor.Any;
                                break;
                        }
                    }

                    // Operands of a comparison get a literal false for not, so a pending negation
                    // is never pushed into them.
                    left = this.CheckExpression2(binary.Left, fieldRefs, leftType, status, false);
                    right = this.CheckExpression2(binary.Right, fieldRefs, rightType, status, false);
                    if (left != null && left.ReplacementNode != null)
                    {
                        binary.Left = left.ReplacementNode;
                    }

                    if (right != null && right.ReplacementNode != null)
                    {
                        binary.Right = right.ReplacementNode;
                    }

                    // Convert the numeric types so that we can operate on them.

                    ConvertToCommonType(binary, opInfo, left, right, status, ref not);
                    result = TypeDescriptor.Boolean;

                    // Replace binary expressions that have a constant value on both sides with the corresponding Boolean equivalent.  We aren't
                    // a theorem prover so we won't remove statements that can have side affects like <code>x = x</code> by rewriting them to <code>True</code> because x
                    // might not be assigned.

                    if ((left.IsCTE && right.IsCTE && object.Equals(left.Value, right.Value)) || binary.Left.ExpressionEquals(binary.Right))
                    {
                        bool v = (binary.Op == BinaryOp.EQ);
                        result.ReplacementNode = new LiteralNode() { Kind = NodeKind.CONSTANT, Value = v };
                        result.IsCTE = true;
                        result.Value = v;
                        status.AddSimplificationMessage(result.ReplacementNode, S._S("Replaced <i>expr</i> <code>{0}<code> <i>expr</i> with {1}.", v ? "==" : "!=", v ? "true" : "false"));
                    }

                    // If we're rewriting Nvl functions, convert <nvl(x, y) != y> to <<x != null> && <x != y>> and <nvl(x, y) == y> to <<x == null> || <x == y>>.

                    if (status.doTransformations)
                    {
                        // An Nvl call on the left is preferred, with the right side as its
                        // counterpart. Failing that, the right side is tried, with the left side
                        // as the counterpart.
                        ExpressionNode nvlSide = binary.Right;
                        FunctionNode nvlFunc = binary.Left as FunctionNode;
                        if (nvlFunc == null)
                        {
                            nvlFunc = binary.Right as FunctionNode;
                            nvlSide = binary.Left;
                        }
                        // The rewrite applies only when Nvl's second argument equals the other
                        // operand. Nvl(x, 0) == 0 becomes (x == null) || (x == 0), and Nvl(x, 0)
                        // != 0 becomes (x != null) && (x != 0).
                        if (nvlFunc != null && nvlFunc.FunctionName.Equals("nvl", StringComparison.OrdinalIgnoreCase) && nvlFunc.Arguments[1].ExpressionEquals(nvlSide))
                        {
                            ExpressionNode nullTest = new BinaryNode()
                            {
                                Kind = NodeKind.BINARY,
                                Op = binary.Op,
                                Left = nvlFunc.Arguments[0],
                                Right = new LiteralNode()
                                {
                                    Kind = NodeKind.CONSTANT,
                                    Value = null
                                }
                            };
                            // The value test gets a clone of x, so the null test and the value
                            // test do not share one node instance.
                            BinaryNode valueTest = new BinaryNode()
                            {
                                Kind = NodeKind.BINARY,
                                Op = binary.Op,
                                Left = nvlFunc.Arguments[0].Clone() as ExpressionNode,
                                Right = nvlSide
                            };
                            // This replacement overwrites any literal set by the constant folding
                            // above, since both can apply to the same node.
                            result.ReplacementNode = new BinaryNode()
                            {
                                Kind = NodeKind.BINARY,
                                Op = binary.Op == BinaryOp.EQ ? BinaryOp.OR : BinaryOp.AND,
                                Left = nullTest,
                                Right = valueTest
                            };
                            status.AddSimplificationMessage(node, S._S("A usage of the <code>Nvl<code> function to test for <b>null</b> or and another value has been replaced."));
                            status.transformationsApplied = true;
                        }
                    }
                    break;

                // Less than, less than equal, greater than, greater then equal operators

                case BinaryOp.LT:
                case BinaryOp.LE:
                case BinaryOp.GT:
                case BinaryOp.GE:
                    // Ordering comparisons impose no operand type, and their operands get a
                    // literal false for not.
                    left = this.CheckExpression2(binary.Left, fieldRefs, TypeDescriptor.Any, status, false);
                    right = this.CheckExpression2(binary.Right, fieldRefs, TypeDescriptor.Any, status, false);
                    // A null literal on either side makes the result null. With transformations
                    // on, the whole comparison is replaced by that null literal. Otherwise only a
                    // warning is added.
                    if ((left.IsCTE && left.Value == null) || (right.IsCTE && right.Value == null))
                    {
                        if (status.doTransformations)
                        {
                            status.AddSimplificationMessage(node, S._S("Comparing any value with <code>null</code> for <, <=, >, or >=, including <code>null</code> itself, always yields <code>null</code>.  This comparison has been replaced by <code>null</code>."));
                            result = TypeDescriptor.Null;
                            // The null operand's own node becomes the replacement. The break skips
                            // the write-back, the not handling and the common-type conversion.
                            result.ReplacementNode = (left.IsCTE && left.Value == null) ? binary.Left : binary.Right;
                            status.transformationsApplied = true;
                            break;
                        }
                        else
                        {
                            status.AddWarning(node, S._S("Comparing any value with <code>null</code> for <, <=, >, or >=, including <code>null</code> itself, always yields <code>null</code>."));
                        }
                    }
                    if (left != null && left.ReplacementNode != null)
                    {
                        binary.Left = left.ReplacementNode;
                    }

                    if (right != null && right.ReplacementNode != null)
                    {
                        binary.Right = right.ReplacementNode;
                    }

                    // Determine if we can drop a Not by inverting the test.

                    if (not && status.doTransformations && NegateBinaryOperator(binary))
                    {
                        status.transformationsApplied = true;
                        not = false;
                        status.AddSimplificationMessage(node, S._S("A <b>not</b>(!) operator has been eliminated by inverting this operator."));
                    }

                    // Conversion runs after the not handling, so it sees the operator as it stands
                    // after any inversion.
                    ConvertToCommonType(binary, opInfo, left, right, status, ref not);
                    result = TypeDescriptor.Boolean;
                    break;
                

                // <code>IN</code> and <code>NOT IN<code>

                case BinaryOp.IN:
                case BinaryOp.NOT_IN:
                    left = this.CheckExpression2(binary.Left, fieldRefs, TypeDescriptor.Any, status, false);
                    // The right operand must be a list whose element type is the left operand's
                    // checked type. A Number left side in x IN (1, 2, 3) therefore requires a list
                    // of Number.
                    TypeDescriptor rightTerm = new TypeDescriptor(HEATExpressionType.List, false, true)
                    {
                        ElementType = left.Type
                    };
                    right = this.CheckExpression2(binary.Right, fieldRefs, rightTerm, status, false);
                    if (left != null && left.ReplacementNode != null)
                    {
                        binary.Left = left.ReplacementNode;
                    }

                    if (right != null && right.ReplacementNode != null)
                    {
                        binary.Right = right.ReplacementNode;
                    }

                    // Determine if we can drop a Not by inverting the test.

                    if (not && status.doTransformations && NegateBinaryOperator(binary))
                    {
                        status.transformationsApplied = true;
                        not = false;
                        status.AddSimplificationMessage(node, S._S("A <b>not</b>(!) operator has been eliminated by inverting this operator."));
                    }
                    result = TypeDescriptor.Boolean;
                    break;

                // Date/Time operators

                case BinaryOp.BeginsAt:
                case BinaryOp.EndsAt:
                case BinaryOp.BeginsAfter:
                case BinaryOp.EndsBefore:
                case BinaryOp.BeginsBefore:
                case BinaryOp.EndsAfter:
                    // The left operand must be a DateTime and the right a DateTimeInterval. Unlike
                    // comparisons, the pending not is passed to both operand checks by value.
                    left = this.CheckExpression2(binary.Left, fieldRefs, TypeDescriptor.DateTime, status, not);
                    right = this.CheckExpression2(binary.Right, fieldRefs, TypeDescriptor.DateTimeInterval, status, not);
                    if (left != null && left.ReplacementNode != null)
                    {
                        binary.Left = left.ReplacementNode;
                    }

                    if (right != null && right.ReplacementNode != null)
                    {
                        binary.Right = right.ReplacementNode;
                    }

                    // Determine if we can drop a Not by inverting the test.

                    if (not && status.doTransformations && NegateBinaryOperator(binary))
                    {
                        status.transformationsApplied = true;
                        not = false;
                        status.AddSimplificationMessage(node, S._S("A <b>not</b>(!) operator has been eliminated by inverting this operator."));
                    }

                    result = TypeDescriptor.Boolean;
                    break;

                // And and Or

                case BinaryOp.AND:
                case BinaryOp.OR:
                    // Both operands must be Boolean, and the pending not is passed to each check
                    // by value.
                    left = this.CheckExpression2(binary.Left, fieldRefs, TypeDescriptor.Boolean, status, not);
                    right = this.CheckExpression2(binary.Right, fieldRefs, TypeDescriptor.Boolean, status, not);
                    if (left != null && left.ReplacementNode != null)
                    {
                        binary.Left = left.ReplacementNode;
                    }

                    if (right != null && right.ReplacementNode != null)
                    {
                        binary.Right = right.ReplacementNode;
                    }

                    // Determine if we can drop a Not by inverting the test.

                    if (not && status.doTransformations && NegateBinaryOperator(binary))
                    {
                        status.transformationsApplied = true;
                        not = false;
                        status.AddSimplificationMessage(node, S._S("A <b>not</b>(!) operator has been eliminated by inverting this operator."));
                    }

                    // Constant folding keeps the TypedValue of the surviving side and points its
                    // ReplacementNode at that side's node. true && x gives x, false && x gives
                    // false, x && true gives x and x && false gives false. The Value null check
                    // guards the bool cast.
                    switch (binary.Op)
                    {
                        // <expr> && true -> <expr>
                        // <expr> && false -> false

                        // true && <expr> -> <expr>
                        // false && <expr2 -> false

                        case BinaryOp.AND:
                            if (status.doTransformations)
                            {
                                if (left.Value != null && left.IsCTE)
                                {
                                    if ((bool)left.Value)
                                    {
                                        status.transformationsApplied = true;
                                        right.ReplacementNode = binary.Right;
                                        result = right;
                                        status.AddSimplificationMessage(binary.Right, S._S("<b>true</b> &amp;&amp; <i>expr</i> has been replaced by <i>expr</i>."));
                                    }
                                    else
                                    {
                                        status.transformationsApplied = true;
                                        left.ReplacementNode = binary.Left;
                                        result = left;
                                        status.AddSimplificationMessage(binary.Left, S._S("<b>false</b> &amp;&amp; <i>expr</i> has been replaced by <b>false</b>."));
                                    }
                                }
                                else if (right.Value != null && right.IsCTE)
                                {
                                    if ((bool)right.Value)
                                    {
                                        status.transformationsApplied = true;
                                        left.ReplacementNode = binary.Left;
                                        result = left;
                                        status.AddSimplificationMessage(binary.Left, S._S("<i>expr</i> &amp;&amp; <b>true</b> has been replaced by <i>expr</i>."));
                                    }
                                    else
                                    {
                                        status.transformationsApplied = true;
                                        right.ReplacementNode = binary.Right;
                                        result = right;
                                        status.AddSimplificationMessage(binary.Right, S._S("<i>expr</i> &amp;&amp; <b>false</b> has been replaced by <b>false</b>."));
                                    }
                                }
                                else
                                {
                                    result = TypeDescriptor.Boolean;
                                }
                            }
                            else
                            {
                                result = TypeDescriptor.Boolean;
                            }
                            break;

                        // <expr> || true -> true
                        // <expr> || false -> <expr>
                        //
                        // true || <expr> -> true
                        // false || <expr> -> <expr>

                        case BinaryOp.OR:
                            if (status.doTransformations)
                            {
                                if (left.Value != null && left.IsCTE)
                                {
                                    // transformationsApplied is set before choosing the surviving
                                    // side, because either choice is a rewrite.
                                    status.transformationsApplied = true;
                                    if ((bool)left.Value && left.IsCTE)
                                    {
                                        left.ReplacementNode = binary.Left;
                                        result = left;
                                        status.AddSimplificationMessage(binary.Left, S._S("<b>true</b> || <code>expr</code> has been replaced by <b>true</b>."));
                                    }
                                    else
                                    {
                                        right.ReplacementNode = binary.Right;
                                        result = right;
                                        status.AddSimplificationMessage(binary.Right, S._S("<b>false</b> || <i>expr</i> has been replaced by <i>expr</i>."));
                                    }
                                }
                                else if (right.Value != null && right.IsCTE)
                                {
                                    status.transformationsApplied = true;
                                    if ((bool)right.Value)
                                    {
                                        right.ReplacementNode = binary.Right;
                                        result = right;
                                        status.AddSimplificationMessage(binary.Right, S._S("<code>expr</code> || <b>true</b> has been replaced by <b>true</b>."));
                                    }
                                    else
                                    {
                                        left.ReplacementNode = binary.Left;
                                        result = left;
                                        status.AddSimplificationMessage(binary.Left, S._S("<code>expr</code> || <b>false</b> has been replaced by <code>expr</code>"));
                                    }
                                }
                                else
                                {
                                    result = TypeDescriptor.Boolean;
                                }
                            }
                            else
                            {
                                result = TypeDescriptor.Boolean;
                            }
                            break;
                        default:
                            result = TypeDescriptor.Any;
                            break;
                    }
                    // After constant folding, identical operands collapse, so x && x and x || x
                    // both become x. This overwrites any replacement chosen above. result is then
                    // passed by ref to the membership conversion, which may change it.
                    if (status.doTransformations)
                    {
                        // x && x -> x..
                        //
                        // x || x -> x..
                        if (binary.Left.ExpressionEquals(binary.Right))
                        {
                            result.ReplacementNode = binary.Left;
                            status.AddSimplificationMessage(result.ReplacementNode, S._S("Replaced <i>expr</i> <code>{0}<code> <i>expr</i> with <i>expr</i>.", binary.Op == BinaryOp.OR ? "||" : "&amp;&amp;"));
                            status.transformationsApplied = true;
                        }
                        this.ApplyConversionToMembershipOperators(binary, fieldRefs, requiredType, status, ref not, ref result);
                    }
                    break;

                // Power operator

                case BinaryOp.POW:
                    // Each operand is required to be Currency when its preliminary type is
                    // Currency, and Number otherwise.
                    left = this.CheckExpression2(binary.Left, fieldRefs, ((ltv.Type == TypeDescriptor.Currency) ? TypeDescriptor.Currency : TypeDescriptor.Number), status, not);
                    right = this.CheckExpression2(binary.Right, fieldRefs, ((rtv.Type == TypeDescriptor.Currency) ? TypeDescriptor.Currency : TypeDescriptor.Number), status, not);
                    if (left != null && left.ReplacementNode != null)
                    {
                        binary.Left = left.ReplacementNode;
                    }

                    if (right != null && right.ReplacementNode != null)
                    {
                        binary.Right = right.ReplacementNode;
                    }

                    // Verify that currency operands have the same currency code.

                    this.CheckSameCurrencyCode(binary, opInfo, left, right, status);
                    // The result is Currency when either operand is Currency, so currency ^ 2 is
                    // Currency and 2 ^ 3 is Number.
                    if (left.Type == TypeDescriptor.Currency || right.Type == TypeDescriptor.Currency)
                    {
                        result = TypeDescriptor.Currency;
                    }
                    else
                    {
                        result = TypeDescriptor.Number;
                    }
                    break;

                //  Multiplication operator

                case BinaryOp.STAR:
                    // Two currency operands only draw a warning; checking continues and the result
                    // is still Currency. This case does no currency-code comparison.
                    if (ltv.Type == TypeDescriptor.Currency && rtv.Type == TypeDescriptor.Currency)
                    {
                        status.AddWarning(node, S._S("Two currency values cannot be multiplied."));
                    }

                    left = this.CheckExpression2(binary.Left, fieldRefs, ((ltv.Type == TypeDescriptor.Currency) ? TypeDescriptor.Currency : TypeDescriptor.Number), status, not);
                    right = this.CheckExpression2(binary.Right, fieldRefs, ((rtv.Type == TypeDescriptor.Currency) ? TypeDescriptor.Currency : TypeDescriptor.Number), status, not);
                    if (left != null && left.ReplacementNode != null)
                    {
                        binary.Left = left.ReplacementNode;
                    }

                    if (right != null && right.ReplacementNode != null)
                    {
                        binary.Right = right.ReplacementNode;
                    }

                    if (left.Type == TypeDescriptor.Currency || right.Type == TypeDescriptor.Currency)
                    {
                        result = TypeDescriptor.Currency;
                    }
                    else
                    {
                        result = TypeDescriptor.Number;
                    }
                    break;

                    // Division and modulus operators.

                case BinaryOp.SLASH:
                case BinaryOp.PERCENT:
                    left = this.CheckExpression2(binary.Left, fieldRefs, ((ltv.Type == TypeDescriptor.Currency) ? TypeDescriptor.Currency : TypeDescriptor.Number), status, not);
                    right = this.CheckExpression2(binary.Right, fieldRefs, ((rtv.Type == TypeDescriptor.Currency) ? TypeDescriptor.Currency : TypeDescriptor.Number), status, not);
                    if (left != null && left.ReplacementNode != null)
                    {
                        binary.Left = left.ReplacementNode;
                    }

                    if (right != null && right.ReplacementNode != null)
                    {
                        binary.Right = right.ReplacementNode;
                    }

                    // Verify that currency operands have the same currency code.

                    this.CheckSameCurrencyCode(binary, opInfo, left, right, status);
                    // A non-numeric operand draws a warning but is still accepted.
                    if (left.Type != TypeDescriptor.Number && left.Type != TypeDescriptor.Currency)
                    {
                        status.AddWarning(node, S._S("The left operand of <code>{0}</code> is not a numeric or currency value and cannot be converted to a Number value.", opInfo.Image));
                    }
                    if (right.Type != TypeDescriptor.Number && right.Type != TypeDescriptor.Currency)
                    {
                        status.AddWarning(node, S._S("The right operand of <code>{0}</code> is not a numeric or currency value and cannot be converted to a Number value.", opInfo.Image));
                    }
                    // The result takes the left operand's checked type, so Currency / Number is
                    // Currency and Number / Currency is Number.
                    result = new TypedValue() { Type = left.Type };
                    break;

                // Bitwise operators on numbers.

                case BinaryOp.LAND:
                case BinaryOp.LOR:
                case BinaryOp.LXOR:
                    // Both operands must be Number. The & and | operators add an info message
                    // about their bitwise meaning; LXOR adds none.
                    left = this.CheckExpression2(binary.Left, fieldRefs, TypeDescriptor.Number, status, not);
                    right = this.CheckExpression2(binary.Right, fieldRefs, TypeDescriptor.Number, status, not);
                    if (left != null && left.ReplacementNode != null)
                    {
                        binary.Left = left.ReplacementNode;
                    }

                    if (right != null && right.ReplacementNode != null)
                    {
                        binary.Right = right.ReplacementNode;
                    }

                    switch (binary.Op)
                    {
                        case BinaryOp.LAND:
                            status.AddInfo(node, S._S("The & operator is now bitwise and.  In past releases, it was equivalent to &&."));
                            break;
                        case BinaryOp.LOR:
                            status.AddInfo(node, S._S("The | operator is now bitwise <b>or</b>.  In past releases, it was equivalent to ||."));
                            break;
                    }

                    // A warning is added when either operand did not check as Number, and the
                    // result is still Number.
                    if (left.Type != TypeDescriptor.Number || right.Type != TypeDescriptor.Number)
                    {
                        status.AddWarning(node, S._S("The operands of the bitwise operator {0} are not numeric expressions.", opInfo.Image));
                    }
                    result = TypeDescriptor.Number;
                    break;

                // The bar and extension operators on numbers.

                case BinaryOp.BAR:
                case BinaryOp.EXT:
                    left = this.CheckExpression2(binary.Left, fieldRefs, TypeDescriptor.Number, status, not);
                    right = this.CheckExpression2(binary.Right, fieldRefs, TypeDescriptor.Number, status, not);
                    if (left != null && left.ReplacementNode != null)
                    {
                        binary.Left = left.ReplacementNode;
                    }

                    if (right != null && right.ReplacementNode != null)
                    {
                        binary.Right = right.ReplacementNode;
                    }

                    // Only the left operand's type is examined for this warning. After it,
                    // ValidateConstruct limits the construct to the internal service, server and
                    // browser scopes.
                    if (left.Type != TypeDescriptor.Number)
                    {
                        status.AddWarning(node, S._S("Operands of the {0} are not numeric expressions.", opInfo.Reference));
                    }

                    // Validate that we can use this construct from the indicated pathways.

                    ExpressionFunction.ValidateConstruct(node, opInfo.Reference, null, status, ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server | ExpressionFunction.ImplementationScope.Browser);
                    result = TypeDescriptor.Number;
                    break;

                // Plus operator.

                case BinaryOp.PLUS:
                    // A Text or DateTime operand on either side makes both operands checked as
                    // Text. Otherwise each is checked as Currency or Number, and currency codes
                    // are compared.
                    if (ltv.Type == TypeDescriptor.Text || ltv.Type == TypeDescriptor.DateTime || rtv.Type == TypeDescriptor.Text || rtv.Type == TypeDescriptor.DateTime)
                    {
                        left = this.CheckExpression2(binary.Left, fieldRefs, TypeDescriptor.Text, status, not);
                        right = this.CheckExpression2(binary.Right, fieldRefs, TypeDescriptor.Text, status, not);
                    }
                    else
                    {
                        left = this.CheckExpression2(binary.Left, fieldRefs, ((ltv.Type == TypeDescriptor.Currency) ? TypeDescriptor.Currency : TypeDescriptor.Number), status, not);
                        right = this.CheckExpression2(binary.Right, fieldRefs, ((rtv.Type == TypeDescriptor.Currency) ? TypeDescriptor.Currency : TypeDescriptor.Number), status, not);

                        // Verify that currency operands have the same currency code.

                        this.CheckSameCurrencyCode(binary, opInfo, left, right, status);
                    }

                    if (left != null && left.ReplacementNode != null)
                    {
                        binary.Left = left.ReplacementNode;
                    }

                    if (right != null && right.ReplacementNode != null)
                    {
                        binary.Right = right.ReplacementNode;
                    }
                    // The result takes the left operand's checked type, so the order of the
                    // operands decides the type of the sum.
                    result = new TypedValue() { Type = left.Type };
                    break;

                // No type is imposed on either operand, and the result takes the left operand's
                // checked type.
                case BinaryOp.MINUS:

                    // the left and right operands must have the same type.

                    left = this.CheckExpression2(binary.Left, fieldRefs, TypeDescriptor.Any, status, not);
                    right = this.CheckExpression2(binary.Right, fieldRefs, TypeDescriptor.Any, status, not);
                    if (left != null && left.ReplacementNode != null)
                    {
                        binary.Left = left.ReplacementNode;
                    }

                    if (right != null && right.ReplacementNode != null)
                    {
                        binary.Right = right.ReplacementNode;
                    }
                    result = new TypedValue() { Type = left.Type };
                    break;
                // Reached only for an operator that has operator info but no case above. Both
                // operands are still checked, so errors inside them are reported along with this
                // one.
                default:
                    left = this.CheckExpression2(binary.Left, fieldRefs, TypeDescriptor.Any, status, not);
                    right = this.CheckExpression2(binary.Right, fieldRefs, TypeDescriptor.Any, status, not);
                    status.AddError(node, S._S("Unknown binary operator <code>{0}</code>.", binary.Op));
                    result = TypeDescriptor.Any;
                    break;
            }

            // A set ReplacementNode here tells the caller to substitute the whole binary node.
            return result;
        }


    }
}
