/*
 * Turns expression text into Metadef.ExpressionMetaData trees. Text that does not start with $(
 * becomes one literal, converted according to the target field type. $( ... ) text is lexed by
 * ExpressionLexer and parsed by recursive descent, from ParseBinary through ParseUnary and
 * ParsePrimary down to the selector and relationship parsers. Each parse method takes the current
 * token t and the lexer's look-ahead character c by reference, and normally leaves t on the first
 * token after what it consumed. Field names are collected in a shared fieldRefs list whose
 * positions become FieldNode indexes, and parse problems are recorded on the status object instead
 * of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using Metadef = MetaDataDefinition.Revisions.R1;
using MetaDataDefinition;
using SaaS.Shared;
using DALSATIAExpressionType = DataLayer.Expressions.HEATExpressionType;
using static SaaS.Shared.TokenReader;
using static SaaS.Shared.ParserStatus;
using DataLayer.Expressions;
using DataLayer.StoredExpressions;

namespace DataLayer
{
    /// <summary>
    /// Holds only static members and no instance state. Everything a parse needs travels in the
    /// reader, the current token, the look-ahead character, the fieldRefs list and the status
    /// object, and those objects carry the only state shared between calls.
    /// </summary>
    public class ExpressionParser2
    {
        #region Expression Vaidation
        /// <summary>
        /// Re-runs ExpressionValidator on a tree that has already been parsed, using the target
        /// type mapped from fieldDataType, and returns the same metadata object with its Tree
        /// replaced. The metadata's own FieldRefs list is passed, not a copy. Any exception from
        /// the validator becomes a warning on status, and the previous Tree is kept because the
        /// assignment never completes.
        /// </summary>
        public static Metadef.ExpressionMetaData CheckExpression(Metadef.ExpressionMetaData expressionMetaData, string fieldDataType, ExpressionStatus.Status status)
        {
            try
            {
                List<string> fieldRefs = expressionMetaData.FieldRefs;
                DALSATIAExpressionType exprType = ToMetadataExpressionType(fieldDataType);
                expressionMetaData.Tree = ExpressionValidator.CheckExpression(expressionMetaData.Tree, fieldRefs, exprType, status);
            }
            catch (Exception)
            {
                status.AddWarning(S._S("Unknown failure in expression validation."));
            }
            return expressionMetaData;
        }

        /// <summary>
        /// Parses the supplied expression back into a form we can manipulate and transform.
        /// </summary>
        /// <param name="expression">Expression to parse into an object graph.</param>
        /// <returns>Node with the classified object tree from the parser, and the referenced field names list.</returns>
        public static Metadef.ExpressionMetaData ParseExpression(string expression, ExpressionStatus.Status status)
        {
            // With an empty field type, ParseLiteralValue matches none of its cases, so plain text
            // stays the raw string, and ToMetadataExpressionType gives Any.
            return ParseExpression(expression, string.Empty, status);
        }
        /// <summary>
        /// Builds the full metadata result: the tree from ParseExpressionNode plus the field names
        /// it referenced, in the order that the FieldNode indexes point to.
        /// </summary>
        public static Metadef.ExpressionMetaData ParseExpression(string expression, string fieldType, ExpressionStatus.Status status)
        {
            List<string> fieldRefs = new List<string>();
            // The trim runs before the placeholder is swapped for a space. Text that starts with
            // [This#Form] therefore begins with a space afterwards, is not seen as starting with
            // $(, and takes the literal path.
            expression = expression.Trim().Replace("[This#Form]", " ");
            Metadef.ExpressionMetaData.ExpressionNode tree = ParseExpressionNode(expression, fieldType, fieldRefs, status);

            // Source keeps the normalized text only when status.transformationsApplied is false.
            // IsFullExpression is judged on the same normalized text that was parsed.
            return new Metadef.ExpressionMetaData
            {
                FieldRefs = fieldRefs,
                Tree = tree,
                IsFullExpression = expression.StartsWith("$("),
                Source = (status.transformationsApplied ? null : expression)
            };
        }
        /// <summary>
        /// Parses one expression into a tree and merges its field references into fieldRefs. It
        /// returns null when the $( ... ) framing is wrong or the nesting is too deep. Otherwise it
        /// returns the tree even when status holds errors raised inside the expression.
        /// </summary>
        public static Metadef.ExpressionMetaData.ExpressionNode ParseExpressionNode(string expression, string fieldType, List<string> fieldRefs, ExpressionStatus.Status status)
        {
            // Parsing appends to this copy, and the caller's list is refreshed from it only when
            // status.Ok() holds at the end, so a failed parse leaves fieldRefs as it was. Existing
            // entries are kept, so new references get indexes after them.
            List<string> cachedFieldRefs = new List<string>(fieldRefs);
            Metadef.ExpressionMetaData.ExpressionNode tree = new Metadef.ExpressionMetaData.LiteralNode() { Kind = Metadef.ExpressionMetaData.NodeKind.Literal, Value = null };
            // Without the $( prefix the whole text is one literal value; no operators, fields or
            // functions are recognized.
            if (!expression.StartsWith("$("))
            {
                object param = expression;

                // if the parameter is a token {0} the type should be a string as it will be later replace with actual value at runtime                
                if (!IsRequestOfferingParam(expression))
                {
                    // The raw string is passed as the fallback value. A failed conversion records
                    // an error and, for most types, leaves the literal holding the text itself.
                    param = ParseLiteralValue(expression, fieldType, status, param);
                }

                tree = new Metadef.ExpressionMetaData.LiteralNode() { Kind = Metadef.ExpressionMetaData.NodeKind.Literal, Value = param };
            }
            else
            {
                CountingStringReader reader = new CountingStringReader(expression);

                // The reader is primed with one character here. originalChar then serves as the
                // lexer's look-ahead and is advanced by every ExpressionLexer.Next call through
                // the ref parameter.
                int originalChar = reader.Read();
                if (originalChar != -1)
                {
                    // The first two tokens must be $ and (. If either check fails, the parse ends
                    // with null before any tree is built.
                    ExpressionLexer.Token tok = ExpressionLexer.Next(reader, ref originalChar, status);
                    if (tok.Kind != ExpressionLexer.TokenKind.DollarSign)
                    {
                        status.AddParseError(reader, S._S("Expressions must begin with a dollar sign."));
                        return null;
                    }
                    tok = ExpressionLexer.Next(reader, ref originalChar, status);
                    if (tok.Kind != ExpressionLexer.TokenKind.LParen)
                    {
                        status.AddParseError(reader, S._S("Expressions must be surrounded by parenthesis."));
                        return null;
                    }
                    // From here on, operands are read with allowNewLine and
                    // considerPeriodDcolonAsOperator set, the same options the parse methods use
                    // after most operators and opening symbols.
                    tok = ExpressionLexer.Next(reader, ref originalChar, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                    try
                    {
                        // Parsing starts at precedence 0 and call depth 0. ParseBinary stops on
                        // the first token that cannot continue an expression, which for valid
                        // input is the closing parenthesis checked below.
                        tree = ParseBinary(reader, ref tok, ref originalChar, cachedFieldRefs, status, 0);
                    }
                    catch (ExpressionComplexityException)
                    {
                        // Only the depth guard's exception is caught. The message is recorded at
                        // the reader's current position, and the field references gathered so far
                        // are discarded with the copy.
                        status.AddParseError(reader, S._S("This expression is too complex and cannot be validated."));
                        return null;
                    }

                    // Running out of input always gets its own message. Any other stray token is
                    // reported only if no error has been recorded yet, so an earlier message is
                    // not followed by a second one. Both cases return null.
                    if (tok.Kind != ExpressionLexer.TokenKind.RParen)
                    {
                        if (tok.Kind == ExpressionLexer.TokenKind.End)
                        {
                            status.AddParseError(reader, S._S("There are not enough right parentheses."));
                        }
                        else if (!status.HasErrors())
                        {
                            status.AddParseError(reader, S._S("Got <i>{0}</i> instead of a right parenthesis to close the expression.", tok.Image));
                        }
                        return null;
                    }
                    status.IgnoreComments = false;
                    tok = ExpressionLexer.Next(reader, ref originalChar, status);
                    // Anything after the outermost closing parenthesis is reported and stops the
                    // parse only when no earlier error exists. When an error is already recorded,
                    // trailing text is neither reported nor rejected here.
                    if (tok.Kind != ExpressionLexer.TokenKind.End && !status.HasErrors())
                    {
                        status.AddParseError(reader, S._S("There are extra characters <i>{0}</i> following the outermost right parenthesis.", tok.Image));
                        return null;
                    }
                }
            }
            // The remaining steps run only when status.Ok() is true, so a parse with errors
            // neither runs detailed validation nor publishes its field references.
            if (status.Ok())
            {
                // When a second object is named on status, its metadata is looked up once for the
                // whole expression. A missing object is a warning, not an error, so the tree is
                // still returned.
                if (status.otherTableRef != null)
                {
                    var meta = status.Registry.Get<Metadef.ReadOnly.ITableMetaData>(status.otherTableRef, status.context, status.outerConnection);
                    if (meta == null)
                        status.AddWarning(S._S("Other object not found: <i>{0}</i>.", status.otherTableRef));
                }

                // Detailed validation runs only when status.doDetailedValidation is set, and it
                // can replace the tree. Any exception it throws is reduced to a warning, and the
                // unvalidated tree is returned.
                if (tree != null && status.doDetailedValidation)
                {
                    DALSATIAExpressionType exprType = ToMetadataExpressionType(fieldType);
                    try
                    {
                        tree = ExpressionValidator.CheckExpression(tree, cachedFieldRefs, exprType, status);
                    }
                    catch (Exception)
                    {
                        status.AddWarning(S._S("Unknown failure in expression validation."));
                    }
                }
                // Clear and AddRange keep the caller's list object while giving it the cached
                // content, so every holder of that list sees the update.
                fieldRefs.Clear();
                fieldRefs.AddRange(cachedFieldRefs);
            }
            return tree;
        }
        /// <summary>
        /// Maps a database column type to a field type name. Both date types give date, Money and
        /// Decimal both give decimal, and unlisted types give any. Feeding the result to
        /// ToMetadataExpressionType(string) does not always agree with
        /// ToMetadataExpressionType(DBDataType): Decimal becomes Currency by way of the name but
        /// Number when mapped directly.
        /// </summary>
        public static string ToExpressionType(DBDataType type)
        {
            switch (type)
            {
                case DBDataType.DateTime:
                case DBDataType.Date:
                    return "date";
                case DBDataType.Text:
                case DBDataType.PlainText:
                case DBDataType.FixedText:
                case DBDataType.VarCharWithCulture:
                case DBDataType.FixedCharWithCulture:
                case DBDataType.Encrypted:
                    return "text";
                case DBDataType.Boolean:
                    return "boolean";
                case DBDataType.Number:
                case DBDataType.Float:
                case DBDataType.Real:
                case DBDataType.Double:
                case DBDataType.BigInt:
                    return "number";
                case DBDataType.Money:
                case DBDataType.Decimal:
                    return "decimal";
                case DBDataType.Guid:
                    return "guid";
                default:
                    return "any";
            }
        }
        /// <summary>
        /// Maps a database column type straight to the expression type. Unlike the name mapping
        /// above, Decimal is grouped with the numeric types and only Money becomes Currency. Types
        /// without a case give Any.
        /// </summary>
        public static DALSATIAExpressionType ToMetadataExpressionType(DBDataType type)
        {
            switch (type)
            {
                case DBDataType.DateTime:
                case DBDataType.Date:
                    return DALSATIAExpressionType.DateTime;
                case DBDataType.Text:
                case DBDataType.PlainText:
                case DBDataType.FixedText:
                case DBDataType.VarCharWithCulture:
                case DBDataType.FixedCharWithCulture:
                case DBDataType.Encrypted:
                    return DALSATIAExpressionType.Text;
                case DBDataType.Boolean:
                    return DALSATIAExpressionType.Boolean;
                case DBDataType.Number:
                case DBDataType.Float:
                case DBDataType.Real:
                case DBDataType.Double:
                case DBDataType.BigInt:
                case DBDataType.Decimal:
                    return DALSATIAExpressionType.Number;
                case DBDataType.Money:
                    return DALSATIAExpressionType.Currency;
                case DBDataType.Guid:
                    return DALSATIAExpressionType.Guid;
                default:
                    return DALSATIAExpressionType.Any;
            }
        }
        /// <summary>
        /// Gives the name for an expression type. Each name it returns maps back to the same value
        /// through ToMetadataExpressionType(string), so the pair round-trips: DateTime gives
        /// datetime, and datetime gives DateTime again.
        /// </summary>
        public static string ToExpressionType(DALSATIAExpressionType exprType)
        {
            switch (exprType)
            {
                case DALSATIAExpressionType.DateTime:
                    return "datetime";
                case DALSATIAExpressionType.Text:
                    return "text";
                case DALSATIAExpressionType.Boolean:
                    return "boolean";
                case DALSATIAExpressionType.Number:
                    return "number";
                case DALSATIAExpressionType.Currency:
                    return "currency";
                case DALSATIAExpressionType.Guid:
                    return "guid";
                case DALSATIAExpressionType.List:
                    return "list";
                default:
                    return "any";
            }
        }
        /// <summary>
        /// Accepts a null or mixed-case name. Null is treated as an empty string and the switch
        /// compares the lower-cased text, so Number and NUMBER both give Number. Several aliases
        /// share one result: int and float give Number, decimal gives Currency, and string gives
        /// Text. Unknown names give Any.
        /// </summary>
        public static DALSATIAExpressionType ToMetadataExpressionType(string fieldType)
        {
            switch ((fieldType ?? string.Empty).ToLowerInvariant())
            {
                case "date":
                case "time":
                case "datetime":
                    return DALSATIAExpressionType.DateTime;
                case "text":
                case "string":
                    return DALSATIAExpressionType.Text;
                case "boolean":
                    return DALSATIAExpressionType.Boolean;
                case "number":
                case "int":
                case "float":
                    return DALSATIAExpressionType.Number;
                case "currency":
                case "decimal":
                    return DALSATIAExpressionType.Currency;
                case "guid":
                    return DALSATIAExpressionType.Guid;
                case "list":
                    return DALSATIAExpressionType.List;
                default:
                    return DALSATIAExpressionType.Any;
            }
        }
        #endregion

        /// <summary>
        /// Every call to ParseBinary, ParseSet, ParseUnary and ParsePrimary adds one to a depth
        /// passed by value, so this bounds nesting rather than total work. Each parenthesized group
        /// costs three levels: ParseBinary, ParseUnary and ParsePrimary. The operand inside n
        /// nested groups is parsed at depth 3 + 3n, so 365 groups reach 1098, while a 366th group
        /// reaches 1101 and throws ExpressionComplexityException.
        /// </summary>
        private const int MaximumCallDepth = 1100; // To prevent a dynamically generated expression (created by user code) from causing a stack overflow.

        #region Binary Operators
        /// <summary>
        /// Parses a chain of binary operators by precedence climbing. It reads one unary operand,
        /// then repeatedly takes an operator whose precedence is above the level it was called
        /// with, or equal for right-associative operators. It parses that operator's right side by
        /// recursing at the operator's own level. For a Y b X c, where X binds tighter than Y, the
        /// level-0 call takes a and Y, and the recursive call takes b, sees X and builds b X c,
        /// giving a Y (b X c).
        /// </summary>
        private static Metadef.ExpressionMetaData.ExpressionNode ParseBinary(TextReader reader, ref ExpressionLexer.Token t, ref int c, List<string> fieldRefs, ExpressionStatus.Status status, int callDepth, int precedence = 0)
        {
            // The incremented depth is passed to every nested call, so the limit counts how deeply
            // parse methods are nested at this moment.
            if (++callDepth > MaximumCallDepth) throw new ExpressionComplexityException();

            // Starting tree node is the left-hand side. Then the loop will create layers
            // on top of this node for each of the operators at the current precedence level.
            Metadef.ExpressionMetaData.ExpressionNode treeNode = ParseUnary(reader, ref t, ref c, fieldRefs, status, callDepth);

            for(;;)
            {
                Metadef.ExpressionMetaData.BinaryOp? op = null;
                bool isSet = false;

                // The switch only chooses an operator. The operator token itself is consumed
                // further down, once its precedence says this call should take it; Not is the
                // exception, since the token after it is read here.
                switch (t.Kind)
                {
                    // Not followed by in, during, before or after forms a negated operator. The
                    // token after Not has already been read, so when it is none of these four, op
                    // stays null and the loop ends. The Not is then consumed and t is left on the
                    // token that followed it.
                    case ExpressionLexer.TokenKind.Not:
                        t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: false, considerPeriodDcolonAsOperator: true);
                        switch (t.Kind)
                        {
                            case ExpressionLexer.TokenKind.In: op = Metadef.ExpressionMetaData.BinaryOp.NotIn; isSet = true; break;
                            case ExpressionLexer.TokenKind.During: op = Metadef.ExpressionMetaData.BinaryOp.NotDuring; break;
                            case ExpressionLexer.TokenKind.Before: op = Metadef.ExpressionMetaData.BinaryOp.NotBefore; break;
                            case ExpressionLexer.TokenKind.After: op = Metadef.ExpressionMetaData.BinaryOp.NotAfter; break;
                        }
                        break;
                    // in and not in take a parenthesized set on the right, so isSet routes the
                    // right side to ParseSet instead of ParseBinary.
                    case ExpressionLexer.TokenKind.In: op = Metadef.ExpressionMetaData.BinaryOp.In; isSet = true; break;
                    case ExpressionLexer.TokenKind.During: op = Metadef.ExpressionMetaData.BinaryOp.During; break;
                    case ExpressionLexer.TokenKind.Before: op = Metadef.ExpressionMetaData.BinaryOp.Before; break;
                    case ExpressionLexer.TokenKind.After: op = Metadef.ExpressionMetaData.BinaryOp.After; break;

                    case ExpressionLexer.TokenKind.Div: op = Metadef.ExpressionMetaData.BinaryOp.Divide; break;
                    case ExpressionLexer.TokenKind.Mod: op = Metadef.ExpressionMetaData.BinaryOp.Mod; break;
                    case ExpressionLexer.TokenKind.Mult: op = Metadef.ExpressionMetaData.BinaryOp.Multiply; break;
                    case ExpressionLexer.TokenKind.Plus: op = Metadef.ExpressionMetaData.BinaryOp.Plus; break;
                    case ExpressionLexer.TokenKind.Minus: op = Metadef.ExpressionMetaData.BinaryOp.Minus; break;
                    case ExpressionLexer.TokenKind.LeftShift: op = Metadef.ExpressionMetaData.BinaryOp.LeftShift; break;
                    case ExpressionLexer.TokenKind.RightShift: op = Metadef.ExpressionMetaData.BinaryOp.RightShift; break;
                    case ExpressionLexer.TokenKind.Equal: op = Metadef.ExpressionMetaData.BinaryOp.EqualTo; break;
                    case ExpressionLexer.TokenKind.NotEqual: op = Metadef.ExpressionMetaData.BinaryOp.NotEqualTo; break;
                    case ExpressionLexer.TokenKind.Less: op = Metadef.ExpressionMetaData.BinaryOp.LesserThan; break;
                    case ExpressionLexer.TokenKind.LessOrEqual: op = Metadef.ExpressionMetaData.BinaryOp.LesserThanOrEqualTo; break;
                    case ExpressionLexer.TokenKind.Greater: op = Metadef.ExpressionMetaData.BinaryOp.GreaterThan; break;
                    case ExpressionLexer.TokenKind.GreaterOrEqual: op = Metadef.ExpressionMetaData.BinaryOp.GreaterThanOrEqualTo; break;
                    case ExpressionLexer.TokenKind.BitwiseAnd: op = Metadef.ExpressionMetaData.BinaryOp.BitwiseAnd; break;
                    case ExpressionLexer.TokenKind.BitwiseOr: op = Metadef.ExpressionMetaData.BinaryOp.BitwiseOr; break;
                    case ExpressionLexer.TokenKind.BitwiseXor: op = Metadef.ExpressionMetaData.BinaryOp.BitwiseXor; break;
                    case ExpressionLexer.TokenKind.And: op = Metadef.ExpressionMetaData.BinaryOp.LogicalAnd; break;
                    case ExpressionLexer.TokenKind.Or: op = Metadef.ExpressionMetaData.BinaryOp.LogicalOr; break;
                    case ExpressionLexer.TokenKind.DoubleQuestion: op = Metadef.ExpressionMetaData.BinaryOp.NullCoalesce; break;
                    case ExpressionLexer.TokenKind.Constrains: op = Metadef.ExpressionMetaData.BinaryOp.Constrains; break;
                }
                // A token that is not an operator ends the chain, for example a closing
                // parenthesis, a comma, then or else. It stays in t for the caller to check.
                if (!op.HasValue) break;
                ExpressionExtensions.OpInfo opInfo;
                // opInfo supplies the precedence and associativity that decide whether this call
                // takes the operator or hands it back to a caller.
                ExpressionExtensions.OpInfo.TryGetOpInfo(op.Value, out opInfo);
                // An operator at the current level that is not right-associative belongs to the
                // caller. For a Y b Y c with Y left-associative, the call parsing Y's right side
                // stops on the second Y and returns b. The outer loop then builds a Y b and takes
                // the second Y itself, giving (a Y b) Y c. A right-associative operator at the
                // same level falls through and nests to the right instead.
                if (opInfo.Precedence == precedence && opInfo.Associativity != ExpressionExtensions.OpInfo.AssociativityKind.Right)
                {
                    if (opInfo.Associativity != ExpressionExtensions.OpInfo.AssociativityKind.Nonassociative)
                    {
                        break;
                    }
                    // A repeated non-associative operator gets only a warning. The inner call
                    // returns, and when the outer call runs at a lower level it still takes the
                    // repeated operator, so a X b X c becomes (a X b) X c with the warning
                    // attached.
                    status.AddWarning(reader, "Operators of this kind cannot be used consecutively.");
                    break;
                }
                // An operator that binds more loosely than the current level is left for a caller
                // running at a lower level.
                if (opInfo.Precedence < precedence) break;

                // Looks like we've got a binary operator with an appropriate precedence, so create this node.
                // The symbol token t is now positioned at the right hand side of this binary operator expression.
                t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                // The old tree becomes the left child, so each pass through the loop stacks
                // another left-nested node.
                treeNode = new Metadef.ExpressionMetaData.BinaryNode()
                {
                    Kind = Metadef.ExpressionMetaData.NodeKind.Binary,
                    Op = op.Value,
                    Left = treeNode,
                    // Below, next operand is parsed with the precedence of this operator, creating the right branch of this binary operator.
                    Right = isSet ? ParseSet(reader, ref t, ref c, fieldRefs, status, callDepth) : ParseBinary(reader, ref t, ref c, fieldRefs, status, callDepth, opInfo.Precedence)
                };
            }

            return treeNode;
        }

        /// <summary>
        /// Parse a set of expressions in the form (expr1, expr2, expr3) used with the 'in' or 'not in' operators.
        /// </summary>
        /// <param name="reader">Source of the text to parse.</param>
        /// <param name="t">The current lexical token.</param>
        /// <param name="fieldRefs">Accumulate fields being referenced.</param>
        /// <param name="status">For accumulating error messages.</param>
        /// <returns>A node with the classified parse tree.</returns>
        private static Metadef.ExpressionMetaData.ExpressionNode ParseSet(TextReader reader, ref ExpressionLexer.Token t, ref int c, List<string> fieldRefs, ExpressionStatus.Status status, int callDepth)
        {
            // Parses the right side of in or not in. Call depth is counted again here, on top of
            // ParseBinary's own count.
            if (++callDepth > MaximumCallDepth) throw new ExpressionComplexityException();

            // Without an opening parenthesis the right side is an ordinary operand, for example a
            // field holding a list, and no SetNode is created.
            if (t.Kind != ExpressionLexer.TokenKind.LParen)
                return ParseBinary(reader, ref t, ref c, fieldRefs, status, callDepth);
            // Current token should be a left parenthesis.
            t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
            // Get an expression tree for each value inside the parenthesis and put its node in this list.
            List<Metadef.ExpressionMetaData.ExpressionNode> setValues = new List<Metadef.ExpressionMetaData.ExpressionNode>();
            // Each element is a full binary expression. An empty pair of parentheses gives an
            // empty SetValues list, and a trailing comma before the closing parenthesis is
            // accepted, so (a, b,) holds two elements.
            while (t.Kind != ExpressionLexer.TokenKind.RParen)
            {
                Metadef.ExpressionMetaData.ExpressionNode entryValueNode = ParseBinary(reader, ref t, ref c, fieldRefs, status, callDepth);
                setValues.Add(entryValueNode);
                if (t.Kind == ExpressionLexer.TokenKind.Comma)
                {
                    t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                }
                else if (t.Kind != ExpressionLexer.TokenKind.RParen)
                {
                    // Any other token after an element abandons the whole set with null, and that
                    // null becomes the right child of the in node.
                    status.AddParseError(reader, S._S("<i>)</i> or <i>,</i> is expected in the set expression following <b>in</b> or <b>NOT IN</b>."));
                    return null;
                }
            }

            // Next token should be the right parenthesis.
            t = ExpressionLexer.Next(reader, ref c, status);
            Metadef.ExpressionMetaData.SetNode treeNode = new Metadef.ExpressionMetaData.SetNode()
            {
                Kind = Metadef.ExpressionMetaData.NodeKind.Set,
                SetValues = setValues
            };
            return treeNode;
        }
        #endregion

        #region Unary Operators
        /// <summary>
        /// Parses prefix operators. Minus, not and complement each wrap the next unary operand in a
        /// UnaryNode by recursing, so - - x gives two nested Negate nodes and each prefix adds one
        /// depth level. Anything else is handed to ParsePrimary.
        /// </summary>
        private static Metadef.ExpressionMetaData.ExpressionNode ParseUnary(TextReader reader, ref ExpressionLexer.Token t, ref int c, List<string> fieldRefs, ExpressionStatus.Status status, int callDepth)
        {
            if (++callDepth > MaximumCallDepth) throw new ExpressionComplexityException();

            Metadef.ExpressionMetaData.ExpressionNode treeNode = null;
            switch (t.Kind)
            {
                case ExpressionLexer.TokenKind.Minus:
                    t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                    treeNode = new Metadef.ExpressionMetaData.UnaryNode()
                    {
                        Kind = Metadef.ExpressionMetaData.NodeKind.Unary,
                        Op = Metadef.ExpressionMetaData.UnaryOp.Negate,
                        Arg = ParseUnary(reader, ref t, ref c, fieldRefs, status, callDepth)
                    };
                    break;
                // A leading plus is consumed and produces no node, so +x parses exactly like x.
                case ExpressionLexer.TokenKind.Plus:
                    t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                    treeNode = ParseUnary(reader, ref t, ref c, fieldRefs, status, callDepth);
                    break;
                case ExpressionLexer.TokenKind.Not:
                    t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                    treeNode = new Metadef.ExpressionMetaData.UnaryNode()
                    {
                        Kind = Metadef.ExpressionMetaData.NodeKind.Unary,
                        Op = Metadef.ExpressionMetaData.UnaryOp.Not,
                        Arg = ParseUnary(reader, ref t, ref c, fieldRefs, status, callDepth)
                    };
                    break;
                case ExpressionLexer.TokenKind.Complement:
                    t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                    treeNode = new Metadef.ExpressionMetaData.UnaryNode()
                    {
                        Kind = Metadef.ExpressionMetaData.NodeKind.Unary,
                        Op = Metadef.ExpressionMetaData.UnaryOp.Complement,
                        Arg = ParseUnary(reader, ref t, ref c, fieldRefs, status, callDepth)
                    };
                    break;
                // An unknown operator is reported, and its operand is still parsed so the token
                // stream moves past it. That operand is thrown away and the result is null.
                case ExpressionLexer.TokenKind.UnknownOperator:
                    status.AddParseError(reader, S._S("Invalid unary operator <i>{0}</i>.", t.Image));
                    t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                    ParseUnary(reader, ref t, ref c, fieldRefs, status, callDepth);
                    treeNode = null;
                    break;
                default:
                    treeNode = ParsePrimary(reader, ref t, ref c, fieldRefs, status, callDepth);
                    break;
            }
            return treeNode;
        }
        #endregion

        #region Primary Tokens
        /// <summary>
        /// Parses one operand: a literal, brace-skipped text, a regular expression, a parenthesized
        /// group, a $ subexpression or stored-expression call, a field or function reference,
        /// if-then-else, or case. On success t is left on the token after the operand. Several
        /// error paths record a message and yield a null node instead.
        /// </summary>
        private static Metadef.ExpressionMetaData.ExpressionNode ParsePrimary(TextReader reader, ref ExpressionLexer.Token t, ref int c, List<string> fieldRefs, ExpressionStatus.Status status, int callDepth)
        {
            if (++callDepth > MaximumCallDepth) throw new ExpressionComplexityException();

            Metadef.ExpressionMetaData.ExpressionNode treeNode = null;
            switch (t.Kind)
            {
                // A literal can become a currency value. Either the lexer already attached a code
                // to it, or the next token is an identifier that is taken as the code. Either way
                // the following token must be read before the node is built, so lit keeps the
                // literal token.
                case ExpressionLexer.TokenKind.Literal:
                    ExpressionLexer.Token lit = t;
                    object litValue = t.Value;
                    decimal temp;
                    if (!string.IsNullOrEmpty(t.CurrencyCode))
                    {
                        // The literal already carries its currency code.
                        litValue = new Metadef.Currency(Convert.ToDecimal(litValue), t.CurrencyCode);
                        t = ExpressionLexer.Next(reader, ref c, status);
                    }
                    else
                    {
                        // An identifier following the literal is treated as a currency code.
                        t = ExpressionLexer.Next(reader, ref c, status);
                        // When the token after the literal is not an identifier, the literal is
                        // kept as it is and that token is left in t for the caller.
                        if (t.Kind == ExpressionLexer.TokenKind.Identifier)
                        {
                            // A CLR numeric literal followed by an identifier becomes a Currency
                            // whose code is that identifier token's Value; this branch does not
                            // call IsValidCurrencyCode. For example, 10 followed by an identifier
                            // whose Value is EUR gives a Currency of 10 with code EUR.
                            if (lit.Value is int || lit.Value is byte || lit.Value is short || lit.Value is long || lit.Value is float || lit.Value is double || lit.Value is decimal)
                                litValue = new Metadef.Currency(Convert.ToDecimal(lit.Value), (string)t.Value);
                            else if (!decimal.TryParse(lit.Value.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out temp))
                            {
                                // A literal that does not parse as a decimal cannot take a code.
                                // The error is recorded and the value becomes null, but the
                                // identifier is still consumed below.
                                status.AddParseError(reader, S._S("The value <i>{0}</i> cannot be followed by the identifier <i>{1}</i>.", lit.Value, t.Value));
                                litValue = null;
                            }
                            else
                            {
                                // A literal whose text parses as a decimal has its code checked
                                // against the known currency codes. The Currency is built from the
                                // parsed decimal and the identifier's image even when that check
                                // fails.
                                if (!CurrencyController.IsValidCurrencyCode(t.Image, status.context, status.outerConnection))
                                {
                                    status.AddParseError(reader, S._S("The currency value <i>{0}</i> has an invalid currency code.", lit.Image + " " + t.Image));
                                }
                                litValue = new Metadef.Currency(temp, t.Image);
                            }

                            t = ExpressionLexer.Next(reader, ref c, status);
                        }
                    }
                    // IsHex is copied from the original literal token, which lit still holds after
                    // t has moved on.
                    treeNode = new Metadef.ExpressionMetaData.LiteralNode()
                    {
                        Kind = Metadef.ExpressionMetaData.NodeKind.Literal,
                        Value = litValue,
                        IsHex = lit.IsHex
                    };
                    break;
                // Verbatim text keeps its value unchanged and is marked IsVerbatimText on the
                // node.
                case ExpressionLexer.TokenKind.VerbatimLiteral:
                    treeNode = new Metadef.ExpressionMetaData.LiteralNode()
                    {
                        Kind = Metadef.ExpressionMetaData.NodeKind.Literal,
                        Value = t.Value,
                        IsVerbatimText = true
                    };
                    t = ExpressionLexer.Next(reader, ref c, status);
                    break;
                // Everything between braces is skipped and no node is produced, so treeNode stays
                // null. The loop stops on the right brace without consuming it, or on End if the
                // braces never close.
                case ExpressionLexer.TokenKind.LBrace:
                    // Skip over everything to the right brace.
                    t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                    while (t.Kind != ExpressionLexer.TokenKind.RBrace && t.Kind != ExpressionLexer.TokenKind.End)
                    {
                        t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                    }
                    break;
                // A regular expression token becomes its own node, carrying the pattern text and
                // the lexer's flags.
                case ExpressionLexer.TokenKind.RegularExpression:
                    treeNode = new Metadef.ExpressionMetaData.RegularExpressionNode()
                    {
                        Kind = Metadef.ExpressionMetaData.NodeKind.RegularExpression,
                        Value = (string)t.Value,
                        Flags = t.Flags
                    };
                    t = ExpressionLexer.Next(reader, ref c, status);
                    break;
                // Parentheses only group: the inner expression is returned without a wrapper node.
                // A missing closing parenthesis is reported, but the inner node is still returned,
                // with t left on the unexpected token.
                case ExpressionLexer.TokenKind.LParen:
                    t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                    treeNode = ParseBinary(reader, ref t, ref c, fieldRefs, status, callDepth);
                    if (t.Kind == ExpressionLexer.TokenKind.RParen)
                    {
                        t = ExpressionLexer.Next(reader, ref c, status);
                    }
                    else
                    {
                        status.AddParseError(reader, S._S("Missing closing parenthesis <i>)</i>."));
                    }
                    break;

                // Three forms follow a dollar sign. $( ... ) is a nested subexpression, and $
                // followed by an identifier or a bracket is a stored-expression reference.
                // Anything else is an error that yields null.
                case ExpressionLexer.TokenKind.DollarSign:
                    t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                    if (t.Kind == ExpressionLexer.TokenKind.LParen)
                    {
                        t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                        // While the subexpression body is parsed, status.doNotCheckOtherFields is
                        // forced to true. The previous value is restored afterwards, so the outer
                        // setting is unchanged once the body returns normally.
                        bool doNotCheckOtherFields = status.doNotCheckOtherFields;
                        status.doNotCheckOtherFields = true;
                        // The subexpression keeps its own field list, so its field indexes point
                        // into that list and its fields do not enter the outer fieldRefs.
                        List<string> subExpressionFieldRefs = new List<string>();
                        Metadef.ExpressionMetaData.ExpressionNode subExpressionBody = ParseBinary(reader, ref t, ref c, subExpressionFieldRefs, status, callDepth); // recursion
                        status.doNotCheckOtherFields = doNotCheckOtherFields;                        
                        // Without a closing parenthesis the parsed body is discarded and the
                        // result is null.
                        if (t.Kind != ExpressionLexer.TokenKind.RParen)
                        {
                            status.AddParseError(reader, S._S("A closing parenthesis <i>)</i> is missing at end of this subexpression."));
                        }
                        else
                        {
                            t = ExpressionLexer.Next(reader, ref c, status);
                            treeNode = new Metadef.ExpressionMetaData.SubExpressionNode()
                            {
                                Kind = Metadef.ExpressionMetaData.NodeKind.SubExpression,
                                Expr = new Metadef.ExpressionMetaData()
                                {
                                    Tree = subExpressionBody,
                                    FieldRefs = subExpressionFieldRefs,
                                },
                            };
                        }
                    }
                    else if (t.Kind != ExpressionLexer.TokenKind.Identifier && t.Kind != ExpressionLexer.TokenKind.LBracket)
                    {
                        // Next token after a dollar sign must be an identifier (stored expr) or a left parenthesis (subexpression) or left bracket (folder access).
                        status.AddParseError(reader, S._S("<i>{0}</> follows a dollar sign $ instead of an identifier, an opening parenthesis <i>(</i> or an opening bracket <i>[</i>.", t.Image));
                    }
                    else
                    {
                        // considerAsStoredExpression makes a call such as $Name(...) become a
                        // StoredExpressionNode instead of a FunctionNode. Without parentheses, the
                        // name is parsed as a field reference like any other.
                        treeNode = ParseSelectorsAndMethodCalls(reader, ref t, ref c, fieldRefs, status, callDepth, /*considerAsStoredExpression:*/true);
                    }
                    break;
                // A bare identifier or bracket starts a field reference, a function call or a
                // relationship-qualified chain; ParseSelectorsAndMethodCalls decides which.
                case ExpressionLexer.TokenKind.Identifier:
                    treeNode = ParseSelectorsAndMethodCalls(reader, ref t, ref c, fieldRefs, status, callDepth);
                    break;
                case ExpressionLexer.TokenKind.LBracket:
                    treeNode = ParseSelectorsAndMethodCalls(reader, ref t, ref c, fieldRefs, status, callDepth);
                    break;
                // In if cond then a else b, the condition and both branches are each a full binary
                // expression. A missing then or else is reported and the result is null; the parts
                // parsed so far are dropped.
                case ExpressionLexer.TokenKind.If:
                    t = ExpressionLexer.Next(reader, ref c, status);
                    Metadef.ExpressionMetaData.ExpressionNode cond = ParseBinary(reader, ref t, ref c, fieldRefs, status, callDepth);
                    if (t.Kind != ExpressionLexer.TokenKind.Then)
                    {
                        status.AddParseError(reader, S._S("<b>then</b> is expected to continue an <b>if</b> expression."));
                    }
                    else
                    {
                        t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                        Metadef.ExpressionMetaData.ExpressionNode whenTrue = ParseBinary(reader, ref t, ref c, fieldRefs, status, callDepth);
                        if (t.Kind != ExpressionLexer.TokenKind.Else)
                        {
                            status.AddParseError(reader, S._S("<b>else</b> is expected to continue an <b>if</b> expression."));
                        }
                        else
                        {
                            t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                            Metadef.ExpressionMetaData.ExpressionNode whenFalse = ParseBinary(reader, ref t, ref c, fieldRefs, status, callDepth);
                            treeNode = new Metadef.ExpressionMetaData.ConditionNode()
                            {
                                Kind = Metadef.ExpressionMetaData.NodeKind.Condition,
                                Condition = cond,
                                WhenTrue = whenTrue,
                                WhenFalse = whenFalse
                            };
                        }
                    }
                    break;
                // case has two forms. With a value after case, each when lists values to compare
                // it with; with when straight after case, CaseValue stays null. Each when may hold
                // several comma-separated entries before then. Zero when items and a missing else
                // are both allowed, giving an empty WhenItems list or a null ElseAction.
                case ExpressionLexer.TokenKind.Case:
                    Metadef.ExpressionMetaData.ExpressionNode caseValue = null;
                    t = ExpressionLexer.Next(reader, ref c, status);
                    if (t.Kind != ExpressionLexer.TokenKind.When)
                    {
                        caseValue = ParseBinary(reader, ref t, ref c, fieldRefs, status, callDepth);
                    }
                    List<Metadef.ExpressionMetaData.CaseItemNode> items = new List<Metadef.ExpressionMetaData.CaseItemNode>();
                    while (t.Kind == ExpressionLexer.TokenKind.When)
                    {
                        t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                        List<Metadef.ExpressionMetaData.ExpressionNode> whenValues = new List<Metadef.ExpressionMetaData.ExpressionNode>();
                        for (; ; )
                        {
                            whenValues.Add(ParseBinary(reader, ref t, ref c, fieldRefs, status, callDepth));

                            if (t.Kind != ExpressionLexer.TokenKind.Comma)
                                break;

                            // The token after a comma between when values is read with the lexer's
                            // default options, unlike most operand positions.
                            t = ExpressionLexer.Next(reader, ref c, status);
                        }
                        if (t.Kind != ExpressionLexer.TokenKind.Then)
                        {
                            status.AddParseError(reader, S._S("<b>then</b> is expected to continue a <b>case</b> expression."));
                            // A missing then abandons the whole case expression, including items
                            // already built, and returns null straight from ParsePrimary.
                            return null;
                        }
                        t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                        Metadef.ExpressionMetaData.ExpressionNode whenAction = ParseBinary(reader, ref t, ref c, fieldRefs, status, callDepth);
                        items.Add(new Metadef.ExpressionMetaData.CaseItemNode()
                        {
                            Kind = Metadef.ExpressionMetaData.NodeKind.CaseItem,
                            PatternsOrValues = whenValues,
                            WhenAction = whenAction
                        });
                    }
                    Metadef.ExpressionMetaData.ExpressionNode elseAction = null;
                    if (t.Kind == ExpressionLexer.TokenKind.Else)
                    {
                        t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                        elseAction = ParseBinary(reader, ref t, ref c, fieldRefs, status, callDepth);
                    }
                    treeNode = new Metadef.ExpressionMetaData.CaseNode()
                    {
                        Kind = Metadef.ExpressionMetaData.NodeKind.Case,
                        CaseValue = caseValue,
                        WhenItems = items,
                        ElseAction = elseAction
                    };
                    break;
                // Any other token is unexpected unless it is a reserved word matching a field of
                // the current table. The metadata is looked up only when status.context is set, so
                // without a context every reserved word reaching this point is an error.
                default:
                    if (ExpressionLexer.IsReservedWord(t.Image))
                    {
                        Metadef.ReadOnly.ITableMetaData tableMeta = status.context == null ? null : status.GetTableMetaData();
                        if (tableMeta != null && tableMeta.Fields.ContainsKey(t.Image))
                        {
                            // If this word is a field name, then treat it as an identifier instead. Eg. Yes can be both a sql keyword and a field name.
                            ExpressionLexer.Token redo = new ExpressionLexer.Token()
                            {
                                Kind = ExpressionLexer.TokenKind.Identifier,
                                Image = t.Image,
                                CurrencyCode = t.CurrencyCode,
                                Flags = t.Flags,
                                IsHex = t.IsHex,
                                Value = t.Value
                            };
                            // The identifier copy is parsed by a recursive ParsePrimary, which
                            // adds a depth level, and the token it leaves behind is copied back
                            // into t.
                            treeNode = ParsePrimary(reader, ref redo, ref c, fieldRefs, status, callDepth);
                            t = redo;
                            break;
                        }
                    }
                    // For error recovery the bad token is skipped and a null-valued literal is
                    // returned, so the caller still gets a node and parsing continues.
                    status.AddParseError(reader, S._S("Unexpected input <i>{0}</i>.", t.Image));
                    t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                    treeNode = new Metadef.ExpressionMetaData.LiteralNode()
                    {
                        Kind = Metadef.ExpressionMetaData.NodeKind.Literal,
                        Value = null
                    };
                    break;
            }

            return treeNode;
        }
        #endregion

        #region Identifier(s)
        /// <summary>
        /// Parse a function call 'Name(arguments...)' or a field name that can be a set of chained selectors/context qualifiers/call.
        /// </summary>
        /// <param name="reader">Expression source text.</param>
        /// <param name="t">Current token.</param>
        /// <param name="fieldRefs">List of field names.</param>
        /// <returns>Parsed expression tree.</returns>
        private static Metadef.ExpressionMetaData.ExpressionNode ParseSelectorsAndMethodCalls(TextReader reader, ref ExpressionLexer.Token t, ref int c, List<string> fieldRefs, ExpressionStatus.Status status, int callDepth, bool considerAsStoredExpression = false)
        {
            // Builds a chain from left to right. contextNode is the node built so far, sb collects
            // the dotted and hashed field path, and referenceNames collects one text per bracketed
            // relationship group, followed by the field path. Each selector, call or qualifier
            // wraps or extends contextNode. At the end the chain is wrapped in a FieldNode when it
            // ends in a field selection.
            List<string> referenceNames = new List<string>();
            StringBuilder sb = new StringBuilder();
            Metadef.ExpressionMetaData.ExpressionNode contextNode = null;
            bool containsMore = true;
            // The loop runs until a token that cannot extend the chain, such as an operator, comma
            // or closing parenthesis, which stays in t for the caller.
            while (containsMore)
            {
                switch (t.Kind)
                {
                    // Brackets add one or more RelationshipNodes around the current contextNode,
                    // and their texts go into referenceNames.
                    case ExpressionLexer.TokenKind.LBracket:
                        contextNode = ParseRelationshipSpecifier(reader, contextNode, ref t, ref c, referenceNames, fieldRefs, status, callDepth);
                        break;
                    // name:qualifier attaches a qualifier, with optional arguments, to the
                    // selection just parsed. It is an error when no identifier follows the colon,
                    // or when contextNode is not a SelectionNode, as after a function call. In
                    // both cases nothing is attached and the loop continues with the current
                    // token.
                    case ExpressionLexer.TokenKind.Colon:
                        Metadef.ExpressionMetaData.SelectionNode selectionNode = contextNode as Metadef.ExpressionMetaData.SelectionNode;
                        List<Metadef.ExpressionMetaData.QualifierNode> qualifiers = null;
                        t = ExpressionLexer.Next(reader, ref c, status);
                        Metadef.ExpressionMetaData.QualifierNode qualifierNode;
                        if (t.Kind != ExpressionLexer.TokenKind.Identifier)
                        {
                            status.AddParseError(reader, S._S("An identifier (qualifier name) is expected."));
                        }
                        else if (selectionNode == null)
                        {
                            status.AddParseError(reader, S._S("This qualifier <i>{0}</i> must follow a field reference.", t.Image));
                        }
                        else
                        {
                            qualifierNode = new Metadef.ExpressionMetaData.QualifierNode() { Kind = Metadef.ExpressionMetaData.NodeKind.Qualifier, QualifierName = t.Value as string };
                            if (qualifiers == null)
                            {
                                qualifiers = new List<Metadef.ExpressionMetaData.QualifierNode>();
                            }
                            qualifiers.Add(qualifierNode);
                            t = ExpressionLexer.Next(reader, ref c, status);

                            // Method call?
                            if (t.Kind == ExpressionLexer.TokenKind.LParen)
                            {
                                // Qualifier arguments are comma-separated binary expressions. Any
                                // other separator abandons the whole chain with null.
                                List<Metadef.ExpressionMetaData.ExpressionNode> args = new List<Metadef.ExpressionMetaData.ExpressionNode>();
                                t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                                while (t.Kind != ExpressionLexer.TokenKind.RParen)
                                {
                                    args.Add(ParseBinary(reader, ref t, ref c, fieldRefs, status, callDepth));
                                    if (t.Kind == ExpressionLexer.TokenKind.Comma)
                                        t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                                    else if (t.Kind != ExpressionLexer.TokenKind.RParen)
                                    {
                                        status.AddParseError(reader, S._S("A comma <i>,</i> or closing parenthesis <i>)</i> is expected instead of <i>{0}</i>", t.Image));
                                        return null;
                                    }
                                }
                                qualifierNode.Arguments = args;
                                if (t.Kind == ExpressionLexer.TokenKind.RParen)
                                    t = ExpressionLexer.Next(reader, ref c, status);
                            }
                            selectionNode.Qualifiers = qualifiers;
                        }
                        break;
                    case ExpressionLexer.TokenKind.Identifier:
                    // A period starts an object selector, as in a.b, and must be followed by an
                    // identifier. Otherwise the error ends the chain with what was built so far.
                    case ExpressionLexer.TokenKind.Period:
                        bool isObjectSelector = false;
                        bool isPeriodAccess = false;
                        if (t.Kind == ExpressionLexer.TokenKind.Period)
                        {
                            isPeriodAccess = true;
                            isObjectSelector = true;
                            t = ExpressionLexer.Next(reader, ref c, status);
                            if (t.Kind != ExpressionLexer.TokenKind.Identifier)
                            {
                                status.AddParseError(S._S("An identifier must follow the period in a field reference."));
                                containsMore = false;
                                break;
                            }
                        }

                        string selectorName = t.Image;
                        // The token after the name decides the form: an opening parenthesis makes
                        // it a call, and anything else makes it a field selector.
                        t = ExpressionLexer.Next(reader, ref c, status);
                        // Function call?
                        if (t.Kind == ExpressionLexer.TokenKind.LParen)
                        {
                            t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                            string funcName = selectorName;
                            List<Metadef.ExpressionMetaData.ExpressionNode> args = new List<Metadef.ExpressionMetaData.ExpressionNode>();
                            // insert the already parsed container (e.g object with a period) expr node as the first argument
                            if (contextNode != null)
                            {
                                // For a method call such as a.f(x), the chain before the name is
                                // first wrapped in a FieldNode when it is a field selection. It
                                // then becomes the first argument, so f receives a and then x.
                                contextNode = ConditionallyInsertFieldNode(contextNode, sb.ToString(), fieldRefs, referenceNames, status);
                                args.Add(contextNode);
                            }

                            // isArgNull tracks whether the current argument slot is still empty,
                            // so missing arguments become null entries. For example, f() gives no
                            // arguments, f(a,) gives a and null, and f(,b) gives null and b. f(_,
                            // b) also gives null and b, because _ fills the slot explicitly. A
                            // token that is neither a comma nor _ starts the next argument
                            // directly.
                            bool isArgNull = true;
                            while (t.Kind != ExpressionLexer.TokenKind.RParen && t.Kind != ExpressionLexer.TokenKind.End)
                            {
                                if (t.Kind == ExpressionLexer.TokenKind.Comma)
                                {
                                    if (isArgNull)
                                    {
                                        args.Add(null);
                                    }
                                    t = ExpressionLexer.Next(reader, ref c, status, allowNewLine: true, considerPeriodDcolonAsOperator: true);
                                    isArgNull = true;
                                }
                                else if (t.Kind == ExpressionLexer.TokenKind.Underscore)
                                {
                                    args.Add(null);
                                    t = ExpressionLexer.Next(reader, ref c, status);
                                    isArgNull = false;
                                }
                                else
                                {
                                    args.Add(ParseBinary(reader, ref t, ref c, fieldRefs, status, callDepth));
                                    isArgNull = false;
                                }
                            }
                            // A slot still empty at the closing parenthesis becomes a trailing
                            // null, but only when some argument exists. A method call with empty
                            // parentheses, such as a.f(), therefore receives a and then null,
                            // because the inserted container makes the count one.
                            if (isArgNull && args.Count > 0)
                            {
                                args.Add(null);
                            }
                            // The loop also stops at End, so running out of input inside the
                            // arguments is reported here and the whole chain is abandoned with
                            // null.
                            if (t.Kind != ExpressionLexer.TokenKind.RParen)
                            {
                                status.AddParseError(reader, S._S("A comma <i>,</i> or closing parenthesis <i>)</i> is expected instead of <i>{0}</i>.", t.Image));
                                return null;
                            }
                            t = ExpressionLexer.Next(reader, ref c, status);

                            // iif is matched case-insensitively and rewritten as an if expression,
                            // so the tree never holds an iif function. The argument count must be
                            // exactly 3, and that count includes null slots and any inserted
                            // container.
                            if (string.Equals(funcName, "iif", StringComparison.OrdinalIgnoreCase))
                            {
                                if (args.Count != 3)
                                {
                                    status.AddParseError(reader, S._S("<b>iif</b> must have exactly 3 arguments."));
                                    return null;
                                }
                                contextNode = new Metadef.ExpressionMetaData.ConditionNode()
                                {
                                    Kind = Metadef.ExpressionMetaData.NodeKind.Condition,
                                    Condition = args[0],
                                    WhenTrue = args[1],
                                    WhenFalse = args[2]
                                };
                                status.AddInfo(contextNode, "An <b>iif</b> function call has been changed to an <b>if</b> expression.");
                            }
                            else if (considerAsStoredExpression)
                            {
                                // For a stored-expression call, the first argument serves as the
                                // relationship when it is a RelationshipNode, as it is for
                                // $[...]Name(). Only that relationship and the name are stored on
                                // the node.
                                var relationship = args.FirstOrDefault() as Metadef.ExpressionMetaData.RelationshipNode;
                                var storedExpressionNode = new Metadef.ExpressionMetaData.StoredExpressionNode()
                                {
                                    ExpressionName = funcName,
                                    Relationship = relationship,
                                };
                                try
                                {
                                    // If SetTableRefFromStatus throws, contextNode keeps its
                                    // previous value. The error text shows the relationship
                                    // printed back with ExpressionPrinter.
                                    storedExpressionNode.SetTableRefFromStatus(status);
                                    contextNode = storedExpressionNode;
                                }
                                catch (InvalidOperationException) // Because this stored expression node cannot be used as the basis for a relationship node.
                                {
                                    string relationshipSpecifierString = ExpressionPrinter.ExpressionNodeToString(relationship, status.otherTableDesignator);
                                    status.AddParseError(
                                        relationship,
                                        S._S("The relationship specifier <code>{0}</code> cannot be used to reference a stored expression.", relationshipSpecifierString));
                                }
                            }
                            else
                            {
                                // Leading _, @, $ and . characters are stripped from ordinary
                                // function names, so _@Sum becomes Sum.
                                funcName = funcName.TrimStart(new char[] { '_', '@', '$', '.' });
                                // IsMethod records whether a container was inserted as the first
                                // argument.
                                contextNode = new Metadef.ExpressionMetaData.FunctionNode()
                                {
                                    Kind = Metadef.ExpressionMetaData.NodeKind.Function,
                                    FunctionName = funcName,
                                    Arguments = args,
                                    IsMethod = (contextNode != null)
                                };
                            }
                        }
                        else
                        {
                            // Field reference or property call.

                            // If period access!
                            if (isPeriodAccess)
                            {
                                // sb mirrors the source path: a period before an object selector,
                                // then the name, then every #part, so a.b#c#d builds the text
                                // a.b#c#d.
                                sb.Append(".");
                            }
                            // Add identifier.
                            sb.Append(selectorName);

                            // Add any additional # symbols and identifier strings.
                            string subselectorName = null;
                            // Each # adds to both sb and SubSelector, so for b#c#d the node's
                            // Selector is b and its SubSelector is c#d. A # not followed by an
                            // identifier still adds # to sb but nothing to SubSelector.
                            while (t.Kind == ExpressionLexer.TokenKind.Hash)
                            {
                                sb.Append('#');
                                t = ExpressionLexer.Next(reader, ref c, status);
                                if (t.Kind == ExpressionLexer.TokenKind.Identifier)
                                {
                                    sb.Append(t.Image);
                                    if (subselectorName == null)
                                    {
                                        subselectorName = t.Image;
                                    }
                                    else
                                    {
                                        subselectorName = subselectorName + "#" + t.Image;
                                    }
                                    t = ExpressionLexer.Next(reader, ref c, status);
                                }
                            }
                            // The new selection nests the previous chain as its Container, so a.b
                            // gives a selection of b with a as its container.
                            Metadef.ExpressionMetaData.SelectionNode selectorNode = new Metadef.ExpressionMetaData.SelectionNode()
                            {
                                Kind = Metadef.ExpressionMetaData.NodeKind.Selection,
                                Container = contextNode,
                                Selector = selectorName,
                                SubSelector = subselectorName,
                                IsObjectSelector = isPeriodAccess
                            };
                            contextNode = selectorNode;
                        }
                        break;
                    default:
                        containsMore = false;
                        break;
                }
            }
            // The finished chain is wrapped once more, and only a chain ending in a field
            // selection becomes a FieldNode.
            return ConditionallyInsertFieldNode(contextNode, sb.ToString(), fieldRefs, referenceNames, status);
        }

        /// <summary>
        /// Only insert a field node in the place of a selection node if this is root level node.
        /// If it has a parent, then it is a selector in a chain of composite access. 
        /// A leaf node will be the actual field name.
        /// </summary>
        /// <param name="node">The root node to examine. The root could also be the field itself.</param>
        /// <param name="fieldPath">The full node path for this selector/qualifier.</param>
        /// <param name="fieldRefs">Also required to resolve the major field node index.</param>
        /// <param name="referenceNames">The list of selectors supplied.</param>
        /// <param name="status">Expression parser status object.</param>
        /// <returns>A child selector node potentially wrapped in a field node.</returns>
        private static Metadef.ExpressionMetaData.ExpressionNode ConditionallyInsertFieldNode(Metadef.ExpressionMetaData.ExpressionNode node, string fieldPath, List<string> fieldRefs, List<string> referenceNames, ExpressionStatus.Status status)
        {
            // Only a selection reached through a non-empty field path becomes a FieldNode; calls,
            // relationships and other nodes pass through unchanged. The path is appended to
            // referenceNames, so the resolvers see the relationship texts followed by the field
            // path.
            if (!string.IsNullOrEmpty(fieldPath) && node.Kind == Metadef.ExpressionMetaData.NodeKind.Selection)
            {
                referenceNames.Add(fieldPath);

                Metadef.ReadOnly.ITableMetaData otherTableMeta = null;
                string parserField = null;
                // A selection under an absolute reference, as in [^Type#...]field, is not resolved
                // against the current tables. parserField stays null, so the node gets no
                // fieldRefs entry.
                if (!IsAbsoluteReferenceContainer(node))
                {
                    // With detailed validation, MashParserField combines the reference names.
                    // Otherwise ResolveParserField resolves them against the current table and,
                    // when status names one, the other object's metadata, which is fetched again
                    // for each field.
                    if (status.doDetailedValidation)
                    {
                        parserField = ExpressionLegacy.MashParserField(referenceNames, status);
                    }
                    else
                    {
                        // There is another instantiation of status with a second object that needs to be looked up to get its metadata. 
                        if (status.otherTableRef != null)
                        {
                            otherTableMeta = status.Registry.Get<Metadef.ReadOnly.ITableMetaData>(status.otherTableRef, status.context);
                            if (otherTableMeta == null)
                                status.AddWarning(S._S("Object not found <i>{0}</i>.", status.otherTableRef));
                        }
                        parserField = ExpressionLegacy.ResolveParserField(status.GetTableMetaData(), otherTableMeta, referenceNames, status);
                    }
                }

                // When the first reference text is Outer, in any case, and an outer resolver is
                // set, the field's current value is read now and returned as a literal, so the
                // field never enters fieldRefs. For [Outer]field, referenceNames holds the bracket
                // text and then the field path, so referenceNames[1] is the field that is read.
                if (referenceNames[0].Equals("Outer", StringComparison.OrdinalIgnoreCase) && status.outerFieldResolver != null)
                {
                    var literal = new Metadef.ExpressionMetaData.LiteralNode
                    {
                        Kind = Metadef.ExpressionMetaData.NodeKind.Literal,
                        Value = status.outerFieldResolver.GetValue(referenceNames[1], null),
                    };
                    return literal;
                }

                // The index points into fieldRefs: an existing entry is reused, and a new name is
                // appended. int.MaxValue marks a field with no entry, and GetSelectionNode checks
                // the index against the list's count before using it.
                int fieldIndex;
                if (!string.IsNullOrEmpty(parserField))
                {
                    fieldIndex = GetFieldIndex(parserField, fieldRefs);
                }
                else
                {
                    fieldIndex = int.MaxValue;
                }

                return new Metadef.ExpressionMetaData.FieldNode()
                {
                    Kind = Metadef.ExpressionMetaData.NodeKind.Field,
                    FieldIndex = fieldIndex,
                    Details = node
                };
            }
            return node;
        }

        /// <summary>
        /// True only for a selection whose direct container is a relationship of kind
        /// AbsoluteReference. Any other node, or an absolute reference further up the chain, gives
        /// false.
        /// </summary>
        private static bool IsAbsoluteReferenceContainer(Metadef.ReadOnly.IExpressionNode node)
        {
            bool isAbsoluteReference = false;
            var selectionNode = node as Metadef.ReadOnly.ISelectionNode;
            if (selectionNode != null)
            {
                var relationship = selectionNode.Container as Metadef.ReadOnly.IRelationshipNode;
                if (relationship != null)
                {
                    isAbsoluteReference = relationship.RelationshipKind == Metadef.ExpressionMetaData.RelationshipKind.AbsoluteReference;
                }
            }
            return isAbsoluteReference;
        }

        /// <summary>
        /// Builds a selection for an identifier plus any #parts and registers the resolved field in
        /// fieldRefs. It returns the bare SelectionNode rather than a FieldNode, does not keep the
        /// index found, and gives the selection no container, because contextNode stays null.
        /// </summary>
        private static Metadef.ExpressionMetaData.ExpressionNode ParseFieldReference(TextReader reader, ref ExpressionLexer.Token t, ref int c, string identifier, List<string> fieldRefs, ExpressionStatus.Status status, int callDepth)
        {
            List<string> referenceNames = new List<string>();
            Metadef.ExpressionMetaData.ExpressionNode contextNode = null;
            Metadef.ReadOnly.ITableMetaData otherTableMeta = null;
            StringBuilder sb = new StringBuilder(identifier);

            // identifier and sb grow in step, so both end as the full name with its #parts, such
            // as Owner#Email. A # with no identifier after it still appends the #.
            while (t.Kind == ExpressionLexer.TokenKind.Hash)
            {
                sb.Append('#');
                identifier += "#";
                t = ExpressionLexer.Next(reader, ref c, status);
                if (t.Kind == ExpressionLexer.TokenKind.Identifier)
                {
                    sb.Append(t.Image);
                    identifier += t.Image;
                    t = ExpressionLexer.Next(reader, ref c, status);
                }
            }
            var selectionNode = new Metadef.ExpressionMetaData.SelectionNode()
            {
                Kind = Metadef.ExpressionMetaData.NodeKind.Selection,
                Container = contextNode,
                Selector = identifier
            };

            // There is another instantiation of status with a second object that needs to be looked up to get its metadata. 
            if (!status.doDetailedValidation && status.otherTableRef != null)
            {
                otherTableMeta = status.Registry.Get<Metadef.ReadOnly.ITableMetaData>(status.otherTableRef, status.context);
                if (otherTableMeta == null)
                    status.AddWarning(S._S("Object not found <i>{0}</i>.", status.otherTableRef));
            }

            referenceNames.Add(sb.ToString());
            // This follows the same choice as ConditionallyInsertFieldNode: MashParserField under
            // detailed validation, otherwise ResolveParserField against the current and other
            // tables.
            string parserField = status.doDetailedValidation 
                ? ExpressionLegacy.MashParserField(referenceNames, status)
                : ExpressionLegacy.ResolveParserField(status.GetTableMetaData(), otherTableMeta, referenceNames, status);

            if (!string.IsNullOrEmpty(parserField))
            {
                GetFieldIndex(parserField, fieldRefs);
            }

            return selectionNode;
        }

        /// <summary>
        /// Parse relationship specifiers in expressions like [Host:FieldName] or [Top.Service#Request].
        /// Flavors include:
        /// [Host])
        /// [Host#RequestOffering] where Host is optional
        /// [Parent.Request] or other tag-spec               Parent is optional, defauting to the immediate parent tag, Request is optional too.
        /// [Request] (closest snap parent of type)
        /// [This]            always == [Form]
        /// [This#Service#Closure#Incident_Reported_Date]     -- where this = the About member
        /// 
        /// [FeedbackMessages:CreateDate and MessageType=1]       "FeedbackMessages:CreateDate" becomes the selector and the " and MessageType=1" becomes the constraint
        ///                                                        but "FeedbackMessages:Active" would also work by itself as a boolean expression (without the selected "Active" field)
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="contextNode"></param>
        /// <param name="t"></param>
        /// <param name="c"></param>
        /// <param name="referenceNames"></param>
        /// <param name="status"></param>
        /// <param name="callDepth"></param>
        /// <returns></returns>
        private static Metadef.ExpressionMetaData.ExpressionNode ParseRelationshipSpecifier(TextReader reader, Metadef.ExpressionMetaData.ExpressionNode contextNode, ref ExpressionLexer.Token t, ref int c, List<string> referenceNames, List<string> fieldRefs, ExpressionStatus.Status status, int callDepth)
        {
            // Track and handle multiple brackets.
            StringBuilder sb = new StringBuilder();
            // Each consecutive [ ... ] group becomes a RelationshipNode whose Context is the node
            // before it, so in [A][B]x the node for B has the node for A as its Context. The loop
            // ends at the first token that is not [.
            while (t.Kind == ExpressionLexer.TokenKind.LBracket)
            {
                // SelfReference is the default kind, and a group whose first token matches no case
                // keeps it. An empty [] therefore passes the bracket check below as a self
                // reference with empty text.
                Metadef.ExpressionMetaData.RelationshipNode relSpec = new Metadef.ExpressionMetaData.RelationshipNode()
                {
                    Kind = Metadef.ExpressionMetaData.NodeKind.Relationship,
                    RelationshipKind = Metadef.ExpressionMetaData.RelationshipKind.SelfReference, // Default until we read the specifier.
                    Context = contextNode
                };
                t = ExpressionLexer.Next(reader, ref c, status);
                switch (t.Kind)
                {
                    // [This] alone is a self reference. [This#Subtype.Tag] with a hash becomes a
                    // sibling reference, and both the subtype and the tag after the hash are
                    // optional.
                    case ExpressionLexer.TokenKind.This:
                        sb.Append(t.Image);
                        relSpec.TypeName = t.Image;
                        t = ExpressionLexer.Next(reader, ref c, status);
                        if (t.Kind == ExpressionLexer.TokenKind.Hash)
                        {
                            sb.Append(t.Value);
                            t = ExpressionLexer.Next(reader, ref c, status);
                            if (t.Kind == ExpressionLexer.TokenKind.Identifier)
                            {
                                sb.Append(t.Image);
                                relSpec.SubtypeName = t.Image;
                                t = ExpressionLexer.Next(reader, ref c, status);
                            }

                            if (t.Kind == ExpressionLexer.TokenKind.Period)
                            {
                                sb.Append('.');
                                t = ExpressionLexer.Next(reader, ref c, status);
                                if (t.Kind == ExpressionLexer.TokenKind.Identifier)
                                {
                                    sb.Append(t.Image);
                                    relSpec.Tag = t.Image;
                                    t = ExpressionLexer.Next(reader, ref c, status);
                                }
                            }
                            relSpec.RelationshipKind = Metadef.ExpressionMetaData.RelationshipKind.Sibling;
                        }
                        else
                        {
                            relSpec.RelationshipKind = Metadef.ExpressionMetaData.RelationshipKind.SelfReference;
                        }
                        break;

                    // [^Type#Subtype] is an absolute reference. The type name and the hash after
                    // it are required, while the subtype is optional. Only ^ is added to sb, so
                    // the reference text for this group is ^ alone.
                    case ExpressionLexer.TokenKind.BitwiseXor:
                        sb.Append('^');
                        relSpec.RelationshipKind = Metadef.ExpressionMetaData.RelationshipKind.AbsoluteReference;
                        t = ExpressionLexer.Next(reader, ref c, status);
                        if (t.Kind != ExpressionLexer.TokenKind.Identifier)
                        {
                            status.AddParseError(reader, S._S("An object name is expected after <i>[</i> or <i>[^</i> instead of <i>{0}</i>.", t.Image));
                        }
                        else
                        {
                            relSpec.TypeName = t.Image;
                            t = ExpressionLexer.Next(reader, ref c, status);
                            if (t.Kind != ExpressionLexer.TokenKind.Hash)
                            {
                                status.AddParseError(reader, S._S("A hash symbol <i>#</i> must follow the object name in an absolute reference instead of <i>{0}</i>.", t.Image));
                            }
                            else
                            {
                                t = ExpressionLexer.Next(reader, ref c, status);
                                if (t.Kind == ExpressionLexer.TokenKind.Identifier)
                                {
                                    relSpec.SubtypeName = t.Image;
                                    t = ExpressionLexer.Next(reader, ref c, status);
                                }
                            }
                        }
                        break;

                    // The keyword must be followed by a colon and a context name, which is stored
                    // in Field. The colon is read into a local, so t advances only once the name
                    // is found. When the name is missing, t still holds the keyword and the
                    // bracket check below reports it.
                    case ExpressionLexer.TokenKind.NamedContext:
                        {
                            sb.Append(t.Image);
                            var colonToken = ExpressionLexer.Next(reader, ref c, status);
                            if (colonToken.Kind != ExpressionLexer.TokenKind.Colon)
                            {
                                status.AddParseError(reader, S._S("A colon <i>:</i> is expected after <b>{0}</b> instead of <i>{1}</i>.", t.Image, colonToken.Image));
                            }
                            relSpec.RelationshipKind = Metadef.ExpressionMetaData.RelationshipKind.NamedContext;
                            sb.Append(':');
                            var contextNameToken = ExpressionLexer.Next(reader, ref c, status);
                            if (contextNameToken.Kind != ExpressionLexer.TokenKind.Identifier)
                            {
                                status.AddParseError(reader, S._S("A context name is expected after <b>{0}:</b> instead of <i>{1}</i>", t.Image, contextNameToken.Image));
                            }
                            else
                            {
                                string contextName = contextNameToken.Image;
                                sb.Append(contextName);
                                t = ExpressionLexer.Next(reader, ref c, status);
                                relSpec.Field = contextName;
                            }

                            break;
                        }
                    // These keywords take nothing after them inside the brackets; each only sets
                    // its relationship kind.
                    case ExpressionLexer.TokenKind.Related:
                        {
                            sb.Append(t.Image);
                            t = ExpressionLexer.Next(reader, ref c, status);
                            relSpec.RelationshipKind = Metadef.ExpressionMetaData.RelationshipKind.Related;
                        }
                        break;
                    case ExpressionLexer.TokenKind.Outer:
                        {
                            sb.Append(t.Image);
                            t = ExpressionLexer.Next(reader, ref c, status);
                            relSpec.RelationshipKind = Metadef.ExpressionMetaData.RelationshipKind.Outer;
                        }
                        break;
                    case ExpressionLexer.TokenKind.OtherObject:
                    case ExpressionLexer.TokenKind.Other:
                        {
                            sb.Append(t.Image);
                            t = ExpressionLexer.Next(reader, ref c, status);
                            relSpec.RelationshipKind = Metadef.ExpressionMetaData.RelationshipKind.OtherObjectByTag;
                        }
                        break;
                    case ExpressionLexer.TokenKind.ValidationList:
                        {
                            sb.Append(t.Image);
                            t = ExpressionLexer.Next(reader, ref c, status);
                            relSpec.RelationshipKind = Metadef.ExpressionMetaData.RelationshipKind.ValidationList;
                        }
                        break;
                    case ExpressionLexer.TokenKind.MatchedObject:
                        {
                            sb.Append(t.Image);
                            t = ExpressionLexer.Next(reader, ref c, status);
                            relSpec.RelationshipKind = Metadef.ExpressionMetaData.RelationshipKind.MatchedObject;
                        }
                        break;
                    // Join and Link share parsing: a colon and a field name are required, and the
                    // field goes to Field. Only the keyword's token kind chooses between Join and
                    // Link.
                    case ExpressionLexer.TokenKind.Join:
                    case ExpressionLexer.TokenKind.Link:
                        {
                            sb.Append(t.Image);
                            var colonToken = ExpressionLexer.Next(reader, ref c, status);
                            if (colonToken.Kind != ExpressionLexer.TokenKind.Colon)
                            {
                                status.AddParseError(reader, S._S("A colon <i>:</i> is expected after <b>{0}</b> instead of <i>{1}</i>.", t.Image, colonToken.Image));
                            }
                            relSpec.RelationshipKind = (t.Kind == ExpressionLexer.TokenKind.Link) ? Metadef.ExpressionMetaData.RelationshipKind.Link : Metadef.ExpressionMetaData.RelationshipKind.Join;
                            sb.Append(':');
                            var fieldNameToken = ExpressionLexer.Next(reader, ref c, status);
                            if (fieldNameToken.Kind != ExpressionLexer.TokenKind.Identifier)
                            {
                                status.AddParseError(reader, S._S("A field name is expected after <b>{0}:</b> instead of <i>{1}</i>", t.Image, fieldNameToken.Image));
                            }
                            else
                            {
                                string rssGrammarFieldname = fieldNameToken.Image;
                                sb.Append(rssGrammarFieldname);
                                t = ExpressionLexer.Next(reader, ref c, status);
                                relSpec.Field = rssGrammarFieldname;
                            }

                            break;
                        }
                    // Top and Parent take an optional .Tag. A period is always added to sb after
                    // the keyword, so [Parent] records Parent. and [Parent.Request] records
                    // Parent.Request.
                    case ExpressionLexer.TokenKind.Top:
                    case ExpressionLexer.TokenKind.Parent:
                        {
                            relSpec.RelationshipKind = t.Kind == ExpressionLexer.TokenKind.Top ? Metadef.ExpressionMetaData.RelationshipKind.Top : Metadef.ExpressionMetaData.RelationshipKind.Parent;
                            sb.Append(t.Image);
                            sb.Append('.');
                            t = ExpressionLexer.Next(reader, ref c, status);
                            if (t.Kind == ExpressionLexer.TokenKind.Period)
                            {
                                t = ExpressionLexer.Next(reader, ref c, status);
                                if (t.Kind == ExpressionLexer.TokenKind.Identifier)
                                {
                                    sb.Append(t.Image);
                                    relSpec.Tag = t.Image;
                                    t = ExpressionLexer.Next(reader, ref c, status);
                                }
                            }
                        }
                        break;
                    // A group starting with an object name needs one of three follow-ups: ->,
                    // :Subtype->, or #Subtype.Tag. Any other token is an error, and the node keeps
                    // the default SelfReference kind.
                    case ExpressionLexer.TokenKind.Identifier:
                        {
                            string typeName = t.Image;
                            sb.Append(t.Value);
                            relSpec.TypeName = t.Image;
                            t = ExpressionLexer.Next(reader, ref c, status);
                            switch (t.Kind)
                            {
                                // Type-> is a reference to another object by field.
                                case ExpressionLexer.TokenKind.Arrow:
                                    {
                                        sb.Append(t.Value);
                                        sb.Append("->");
                                        relSpec.RelationshipKind = Metadef.ExpressionMetaData.RelationshipKind.OtherObjectByField;
                                        t = ExpressionLexer.Next(reader, ref c, status);
                                        break;
                                    }
                                // Type:Subtype-> is also a reference to another object by field,
                                // with an optional subtype. A missing arrow is reported, and the
                                // token in its place is still skipped, because the next token is
                                // read either way.
                                case ExpressionLexer.TokenKind.Colon:
                                    {
                                        sb.Append(t.Value);
                                        sb.Append(":");
                                        relSpec.RelationshipKind = Metadef.ExpressionMetaData.RelationshipKind.OtherObjectByField;
                                        t = ExpressionLexer.Next(reader, ref c, status);
                                        if (t.Kind == ExpressionLexer.TokenKind.Identifier)
                                        {
                                            sb.Append(t.Value);
                                            relSpec.SubtypeName = t.Image;
                                            t = ExpressionLexer.Next(reader, ref c, status);
                                        }

                                        if (t.Kind != ExpressionLexer.TokenKind.Arrow)
                                        {
                                            status.AddParseError(S._S("An arrow <i>-></i> is expected at the end of a relationship v2 reference instead of <i>{0}</i>.", t.Image));
                                        }
                                        else
                                        {
                                            sb.Append("->");
                                        }

                                        t = ExpressionLexer.Next(reader, ref c, status);

                                        break;
                                    }
                                // Type#Subtype.Tag is a sibling reference, and both parts after
                                // the hash are optional. A period is always added to sb, and the
                                // hash token is passed to the lexer as originalToken when the
                                // token after it is read.
                                case ExpressionLexer.TokenKind.Hash:
                                    {
                                        var hashtoken = t;
                                        sb.Append(t.Value);
                                        t = ExpressionLexer.Next(reader, ref c, status, originalToken: hashtoken);
                                        if (t.Kind == ExpressionLexer.TokenKind.Identifier)
                                        {
                                            sb.Append(t.Value);
                                            relSpec.SubtypeName = t.Image;
                                            t = ExpressionLexer.Next(reader, ref c, status);
                                        }
                                        sb.Append('.');
                                        if (t.Kind == ExpressionLexer.TokenKind.Period)
                                        {
                                            t = ExpressionLexer.Next(reader, ref c, status);
                                            if (t.Kind == ExpressionLexer.TokenKind.Identifier)
                                            {
                                                sb.Append(t.Value);
                                                relSpec.Tag = t.Image;
                                                t = ExpressionLexer.Next(reader, ref c, status);
                                            }
                                        }

                                        relSpec.RelationshipKind = Metadef.ExpressionMetaData.RelationshipKind.Sibling;
                                        break;
                                    }
                                default:
                                    status.AddParseError(S._S("A hash sign <i>#</i> is expected instead of <i>{0}</i> after the object name <i>{1}</i> in a relationship specifier.", t.Image, typeName));
                                    break;
                            }
                            break;
                        }
                }

                // After the specifier, where or object may add a constraint expression. Each
                // constraint is parsed with its own field list, so its fields do not go into the
                // outer fieldRefs. PopulateSelectionNodeForFields then resets every FieldIndex
                // inside the constraint to int.MaxValue.
                switch (t.Kind)
                {
                    case ExpressionLexer.TokenKind.Where:
                        t = ExpressionLexer.Next(reader, ref c, status);
                        // The image of the first token after where is saved before parsing begins.
                        // When the constraint is a single name, this is that name.
                        string constraintExpression = t.Image;
                        relSpec.ConstraintType = Metadef.ExpressionMetaData.ConstraintType.ObjectFilter;
                        List<string> relConstraintFieldRefs = new List<string>();
                        relSpec.Constraint = ParseBinary(reader, ref t, ref c, relConstraintFieldRefs, status, callDepth);
                        // When an absolute reference without a subtype collected no field
                        // references, the saved token is checked as a field of the referenced
                        // object itself. If found, it becomes the constraint's only field
                        // reference.
                        if (!relConstraintFieldRefs.Any() && relSpec.RelationshipKind == Metadef.ExpressionMetaData.RelationshipKind.AbsoluteReference && relSpec.SubtypeName == null)
                        {
                            List<string> absRefConstrtFRefs = CheckAbsoulteFieldRefTable(status, relSpec, constraintExpression, relConstraintFieldRefs);
                            if (absRefConstrtFRefs.Count > 0)
                            {
                                relConstraintFieldRefs = absRefConstrtFRefs;
                            }
                        }

                        PopulateSelectionNodeForFields(relSpec.Constraint, relConstraintFieldRefs);

                        break;
                    // object introduces a traversal filter, parsed the same way as where but
                    // without the absolute-reference fallback.
                    case ExpressionLexer.TokenKind.Object:
                        t = ExpressionLexer.Next(reader, ref c, status);
                        relSpec.ConstraintType = Metadef.ExpressionMetaData.ConstraintType.TraversalFilter;
                        List<string> objConstraintFieldRefs = new List<string>();
                        relSpec.Constraint = ParseBinary(reader, ref t, ref c, objConstraintFieldRefs, status, callDepth);
                        PopulateSelectionNodeForFields(relSpec.Constraint, objConstraintFieldRefs);
                        break;
                }

                // Without a closing bracket the current group is dropped. contextNode keeps the
                // previous group or the incoming node, nothing is added to referenceNames for this
                // group, and the loop stops.
                if (t.Kind != ExpressionLexer.TokenKind.RBracket)
                {
                    status.AddParseError(S._S("A right bracket <i>]</i> is expected at the end of a relationship specifier instead of <i>{0}</i>.", t.Image));
                    break;
                }

                contextNode = relSpec;
                // The group's text goes into referenceNames, and sb is cleared so the next group
                // starts empty.
                referenceNames.Add(sb.ToString());
                sb.Clear();

                t = ExpressionLexer.Next(reader, ref c, status);
            }
            return contextNode;
        }

        /// <summary>
        /// Looks up absoluteFieldRef on the object named by the relationship's TypeName.
        /// status.tableRef is set to TypeName followed by # for the lookup and restored afterwards.
        /// When the field exists, it is appended to whereConstraintFieldRefs and matching errors
        /// for the host table are removed. The list returned is the one passed in, whether or not
        /// anything was added.
        /// </summary>
        private static List<string> CheckAbsoulteFieldRefTable(ExpressionStatus.Status status, Metadef.ExpressionMetaData.RelationshipNode relationshipNode, string absoluteFieldRef, List<string> whereConstraintFieldRefs)
        {
            if (relationshipNode.TypeName != null)
            {
                string absRefTblRef = relationshipNode.TypeName;
                string originalTblRef = status.tableRef;
                status.tableRef = absRefTblRef+"#";
                if (GetObjectField(status.GetTableMetaData(), null, absoluteFieldRef, status.context) != null)
                {
                    whereConstraintFieldRefs.Add(absoluteFieldRef);
                    // Errors are pruned only when some exist, and ClearErrorMessages gets the host
                    // table ref saved before the swap.
                    if (status.ErrorMessages.Count > 0)
                    {
                        ClearErrorMessages(status, originalTblRef, absoluteFieldRef);
                    }
                }
                status.tableRef = originalTblRef;
            }            
            return whereConstraintFieldRefs;
        }

        /// <summary>
        /// Removes missing-field entries and error messages that name this field together with the
        /// host table. hostTableRef must contain #, because the text before the first # is taken as
        /// the host name; without one, IndexOf gives -1 and Substring throws
        /// ArgumentOutOfRangeException. With Task# and Owner, entries containing Task#.Owner are
        /// removed, as is every error-severity message containing both Owner and Task; warnings
        /// stay.
        /// </summary>
        private static void ClearErrorMessages(ExpressionStatus.Status status, string hostTableRef, string absoluteFieldRef)
        {
            var errMsges = status.ErrorMessages;
            var hostTable = hostTableRef.Substring(0, hostTableRef.IndexOf("#"));
            status.missingFields.RemoveAll(x => x.Contains(hostTableRef + "." + absoluteFieldRef));
            foreach (ErrorMessage em in errMsges.Reverse())
            {
                if (em.Severity == ErrorMessage.MessageSeverity.Error && em.Message.Contains(absoluteFieldRef) && em.Message.Contains(hostTable))
                    errMsges.Remove(em);
            }
        }

        /// <summary>
        /// Returns the position of fieldName in fieldRefs, appending it when absent, so each
        /// distinct name appears once. The comparison is ordinal and case-sensitive: with A and B
        /// listed, B gives 1, C is appended and gives 2, and b would also be appended.
        /// </summary>
        private static int GetFieldIndex(string fieldName, List<string> fieldRefs)
        {
            var index = fieldRefs.FindIndex(x => x == fieldName);
            if (index < 0)
            {
                index = fieldRefs.Count;
                fieldRefs.Add(fieldName);
            }
            return index;
        }

        /// <summary>
        /// Finds field metadata in three steps: the table's own Fields, then the composite table
        /// holding the field when the table is a VIEW and a session context is given, and then the
        /// first resolver that knows the name. viewMetaData reports the composite table when one
        /// was found, and tableMeta otherwise. With a null tableMeta, viewMetaData is null and only
        /// the resolvers are asked.
        /// </summary>
        public static Metadef.ReadOnly.IFieldMetaData GetObjectField(Metadef.ReadOnly.ITableMetaData tableMeta, List<IFieldResolver> fieldResolvers, string fieldName, out Metadef.ReadOnly.ITableMetaData viewMetaData, ISessionContext sessionContext = null)
        {
            Metadef.ReadOnly.IFieldMetaData fieldMeta = null;
            if (tableMeta != null && !tableMeta.Fields.TryGetValue(fieldName, out fieldMeta))
            {
                if (tableMeta.ObjectType == Metadef.ObjectType.VIEW && sessionContext != null)
                {
                    var mTableMeta = tableMeta.GetCompositeTableMetaByFieldName(fieldName, sessionContext);
                    if (mTableMeta != null)
                    {
                        mTableMeta.Fields.TryGetValue(fieldName, out fieldMeta);
                        viewMetaData = mTableMeta;
                    }
                    else
                    {
                        viewMetaData = tableMeta;
                    }
                }
                else
                {
                    viewMetaData = tableMeta;    
                }
            }
            else
            {
                viewMetaData = tableMeta;
            }

            // Resolvers are asked only when the table lookups found nothing. They are queried in
            // list order, and the first non-null answer ends the search.
            if (fieldMeta == null && fieldResolvers != null && fieldResolvers.Any())
            {
                // if no data, we will just return the first one who has that field.
                fieldMeta =
                    (from p in fieldResolvers select p.GetFieldMetaData(fieldName)).FirstOrDefault(
                        p => p != null);
            }

            return fieldMeta;
        }

        /// <summary>
        /// Convenience overload for callers that do not need to know which table held the field.
        /// </summary>
        public static Metadef.ReadOnly.IFieldMetaData GetObjectField(Metadef.ReadOnly.ITableMetaData tableMeta, List<IFieldResolver> fieldResolvers, string fieldName, ISessionContext sessionContext = null)
        {
            Metadef.ReadOnly.ITableMetaData mTableMeta;
            return GetObjectField(tableMeta, fieldResolvers, fieldName, out mTableMeta, sessionContext);
        }

        /// <summary>
        /// fieldRefs is the constraint's own field list, and it is used only to tell whether a
        /// field came from another object.
        /// </summary>
        private static void PopulateSelectionNodeForFields(Metadef.ExpressionMetaData.ExpressionNode expressionNode, IList<string> fieldRefs)
        {
            ExpressionUtils.Traverse(expressionNode, node =>
            {
                // Searches the expression tree for any FieldNodes with a SelectionNode child whose container is a RelationshipNode,
                // and makes that SelectionNode the FieldNode's Details.
                // The FieldNode's FieldIndex is set to MaxInt so we know it is not used when we process the node down stream.
                if (node.Kind == Metadef.ExpressionMetaData.NodeKind.Field)
                {
                    Metadef.ExpressionMetaData.FieldNode fieldNode = (Metadef.ExpressionMetaData.FieldNode)node;
                    // GetSelectionNode reads the field's index before the index is reset below, so
                    // the lookup into fieldRefs still uses the index assigned while the constraint
                    // was parsed.
                    Metadef.ReadOnly.ISelectionNode selectionNode = GetSelectionNode(fieldNode, fieldRefs);
                    if (fieldNode.Details != selectionNode && selectionNode != null && selectionNode.Container is Metadef.ReadOnly.IRelationshipNode)
                    {
                        fieldNode.Details = (Metadef.ExpressionMetaData.ExpressionNode)selectionNode;
                    }
                    fieldNode.FieldIndex = int.MaxValue; // Not used.
                }
            });
        }

        /// <summary>
        /// Given a FieldNode from the tree, returns the selection node child of that node.
        /// This is the node that identifies the specific data needed by the field node.
        /// If the selection node has no container, this method returns a copy of it
        /// with a new RelationshipNode as its container.
        /// </summary>
        /// <param name="fieldNode">A tree node that represents a single data field being read, written or referenced.</param>
        /// <param name="fieldRefs">A collecion that tracks the fields used.</param>
        /// <returns>The selection node embedded in the provided FieldNode, or a copy of it.</returns>
        public static Metadef.ReadOnly.ISelectionNode GetSelectionNode(Metadef.ReadOnly.IFieldNode fieldNode, IList<string> fieldRefs)
        {
            Metadef.ReadOnly.IRelationshipNode relationship = null;
            Metadef.ReadOnly.ISelectionNode selectionNode = fieldNode.Details as Metadef.ReadOnly.ISelectionNode;
            if (selectionNode == null)
                return null;
            relationship = selectionNode.Container as Metadef.ReadOnly.IRelationshipNode;
            if (relationship == null)
            {
                // A container that is neither null nor a relationship, such as a function result,
                // is returned as is, without a copy.
                if (selectionNode.Container != null)
                    return selectionNode;

                Metadef.ExpressionMetaData.RelationshipKind rsskind = Metadef.ExpressionMetaData.RelationshipKind.Unbound;
                // The bounds check matters because FieldIndex may be int.MaxValue, and such a
                // field gets Unbound. Only an in-range entry that FieldRefOrigin reports as
                // another object's field becomes OtherObjectByTag.
                if (fieldNode.FieldIndex < fieldRefs.Count && FieldRefOrigin.IsOtherObjectField(fieldRefs[fieldNode.FieldIndex]))
                {
                    rsskind = Metadef.ExpressionMetaData.RelationshipKind.OtherObjectByTag;
                }
                relationship = new Metadef.ExpressionMetaData.RelationshipNode()
                {
                    RelationshipKind = rsskind,
                };
                // The new relationship is set on the clone, not on the selection that fieldNode
                // holds.
                Metadef.ExpressionMetaData.SelectionNode newselectionNode = (Metadef.ExpressionMetaData.SelectionNode)((ICloneable)selectionNode).Clone();
                newselectionNode.Container = (Metadef.ExpressionMetaData.RelationshipNode)relationship;
                selectionNode = newselectionNode;
            }
            return selectionNode;
        }

        /// <summary>
        /// Picks the first type that can hold the text: long, narrowed to int when it fits, then
        /// decimal, then double. With invariant culture and NumberStyles.Any, 1,000 gives int 1000
        /// and 3000000000 gives a long. 1.5 gives decimal 1.5, and 1e300, too large for decimal,
        /// gives double.
        /// </summary>
        private static bool TryParseNumber(string image, out object number)
        {
            // Parse for a signed numeric type if possible to populate literals with a type better matching the expression host metadata.
            long tmpLong;
            if (long.TryParse(image, NumberStyles.Any, CultureInfo.InvariantCulture, out tmpLong))
            {
                if (tmpLong >= Int32.MinValue && tmpLong <= Int32.MaxValue)
                    number = (int)tmpLong;
                else
                    number = tmpLong;
                return true;
            }
            decimal tmpDecimal;
            if (decimal.TryParse(image, NumberStyles.Any, CultureInfo.InvariantCulture, out tmpDecimal))
            {
                number = tmpDecimal;
                return true;
            }
            double tmpDouble;
            if (double.TryParse(image, NumberStyles.Any, CultureInfo.InvariantCulture, out tmpDouble))
            {
                number = tmpDouble;
                return true;
            }
            number = null;
            return false;
        }

        /// <summary>
        /// Determines if the parameter is a request-offering param. This is denotes by {0}. if yes, we will treat it as type string. Type is not a problem as long as the database value can cast to a string when formatted
        /// </summary>
        /// <param name="param"> this is the parameter to check for</param>
        /// <returns></returns>
        private static bool IsRequestOfferingParam(string param)
        {
            // Whitespace around the text is ignored, so a padded {0} also counts. Anything else,
            // such as {1} or {0} inside longer text, goes through conversion.
            return param.Trim() == "{0}";
        }

        /// <summary>
        /// Converts TextExpression to CLR Type given the field type
        /// </summary>
        /// <param name="expression"> TextExpression to convert to clr type</param>
        /// <param name="fieldType">field type which eventually determines the CLR type to convert to</param>
        /// <param name="status">Test Status</param>
        /// <param name="value"></param>
        /// <returns>CLR value given the fieldType</returns>
        private static object ParseLiteralValue(string expression, string fieldType, ExpressionStatus.Status status, object value)
        {
            // Matches fieldType exactly and case-sensitively, without the lower-casing that
            // ToMetadataExpressionType applies. Boolean or string, for example, match no case, and
            // the passed value comes back unchanged. For most types a failed conversion records an
            // error and keeps the passed value; number and the date types behave differently, as
            // noted below.
            switch (fieldType)
            {
                case "boolean":
                    try
                    {
                        // Convert.ToBoolean accepts true and false in any case. Only when it
                        // throws FormatException are yes and no tried, also case-insensitively.
                        value = Convert.ToBoolean(expression);
                    }
                    catch (FormatException)
                    {
                        // Accept 'Yes' or 'No' case insensitively as a boolean value.
                        if (string.Equals(expression, "yes", StringComparison.OrdinalIgnoreCase))
                        {
                            value = true;
                        }
                        else if (string.Equals(expression, "no", StringComparison.OrdinalIgnoreCase))
                        {
                            value = false;
                        }
                        else
                        {
                            status.AddParseError(S._S("Value must be <b>true</b> or <b>false</b>. <i>{0}</i> cannot be converted to <b>true</b> or <b>false</b>.", expression));
                        }
                    }
                    break;

                case "float":
                    {
                        double dvalue;
                        // float, decimal and int parse with invariant culture and
                        // NumberStyles.Any, so a comma is a thousands separator and a period is
                        // the decimal point.
                        if (double.TryParse(expression, NumberStyles.Any, CultureInfo.InvariantCulture, out dvalue))
                        {
                            value = dvalue;
                        }
                        else
                        {
                            status.AddParseError(S._S("Value must be a float. <i>{0}</i> cannot be converted to a float.", expression));
                        }
                        break;
                    }
                case "number":
                    {
                        // number goes through TryParseNumber, so the value can come back as int,
                        // long, decimal or double depending on the text. On failure TryParseNumber
                        // sets value to null, so the literal holds null rather than the text.
                        if (!TryParseNumber(expression, out value))
                        {
                            status.AddParseError(S._S("Value must be a number. <i>{0}</i> cannot be converted to a number.", expression));
                        }
                        break;
                    }
                case "int":
                    {
                        long tmpvalue;
                        // int keeps values outside the Int32 range as long instead of failing, so
                        // 3000000000 is accepted as a long.
                        if (long.TryParse(expression, NumberStyles.Any, CultureInfo.InvariantCulture, out tmpvalue))
                        {
                            if (tmpvalue >= Int32.MinValue && tmpvalue <= Int32.MaxValue)
                                value = (int)tmpvalue;
                            else
                                value = tmpvalue;
                        }
                        else
                        {
                            status.AddParseError(S._S("Value must be an integer. <i>{0}</i> cannot be converted to an integer.", expression));
                        }
                        break;
                    }
                case "decimal":
                    {
                        decimal tmpdvalue;
                        if (decimal.TryParse(expression, NumberStyles.Any, CultureInfo.InvariantCulture, out tmpdvalue))
                        {
                            value = tmpdvalue;
                        }
                        else
                        {
                            status.AddParseError(S._S("Value must be a decimal. <i>{0}</i> cannot be converted to a decimal.", expression));
                        }
                        break;
                    }
                // Text is tried first with Currency.TryParse. When that succeeds, the parsed code
                // must be valid, and an invalid code is reported while the parsed value is still
                // used. A plain number takes the default currency's code, so 12.50 becomes 12.50
                // in that currency.
                case "currency":
                    Metadef.Currency currency = default(Metadef.Currency);
                    bool isCurrency = Metadef.Currency.TryParse(expression, ref currency);
                    if (!isCurrency)
                    {
                        try
                        {
                            // decimal.Parse signals bad text by throwing. Only FormatException is
                            // caught here, so an OverflowException from a number too large for
                            // decimal propagates out of this method.
                            decimal tmpDecimal = decimal.Parse(expression, NumberStyles.Any, CultureInfo.InvariantCulture);
                            CurrencyInfo ci = CurrencyController.GetDefaultCurrencyInfo(status.context, status.outerConnection);
                            value = new Metadef.Currency(tmpDecimal, ci.CurrencyCode);
                        }
                        catch (FormatException)
                        {
                            status.AddParseError(S._S("Value must be a currency or decimal value. <i>{0}</i> cannot be converted to a decimal or currency value.", expression));
                        }
                    }
                    else
                    {
                        if (!CurrencyController.IsValidCurrencyCode(currency.Code, status.context, status.outerConnection))
                        {
                            status.AddParseError(S._S("Currency value must have a valid currency code. <i>{0}</i> is invalid.", expression));
                        }
                        value = currency;
                    }

                    break;

                case "datetime":
                case "time":
                case "date":
                    DateTime dateTimeValue;
                    // The current culture is tried before the invariant one, so an ambiguous date
                    // such as 03/04 is read the current culture's way. On failure dateTimeValue is
                    // left at default(DateTime), and that value is still converted and stored
                    // after the error is recorded.
                    if (!DateTime.TryParse(expression, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal, out dateTimeValue) &&
                        !DateTime.TryParse(expression, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out dateTimeValue))
                    {
                        status.AddParseError(S._S("Value must be a datetime. <i>{0}</i> cannot be converted to a datetime.", expression));
                    }

                    value = DateTimeConversions.ToUtc(dateTimeValue, status.context);
                    break;

                case "text":
                    // Turns the two-character sequences backslash n and backslash r into real
                    // newline and carriage-return characters, working on the value passed in.
                    value = value.ToString().Replace(@"\n", "\n").Replace(@"\r", "\r");
                    break;

                case "guid":
                    Guid guidValue;
                    // Guid.TryParse accepts the usual textual GUID formats. On failure the raw
                    // text stays as the value.
                    if (!Guid.TryParse(expression, out guidValue))
                    {
                        status.AddParseError(S._S("Value must be a GUID. <i>{0}</i> cannot be converted to a GUID.  There are several valid GUID formats; the most common is xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx where each x is a hexicdecimal digit.", expression));
                    }
                    else
                    {
                        value = guidValue;
                    }
                    break;
            }

            return value;
        }
        #endregion
    }
}
