/*
 * Turns parsed expression metadata back into expression text. ExpressionToString chooses one of
 * three paths. It can return the stored source unchanged, with error markers from a formatted
 * print spliced in when the status holds errors. It can print a bare literal value. Otherwise it
 * hands the tree to PrinterHelper. PrintExpressionNode recurses over node kinds, writes into a
 * StringBuilder and returns a column count; parents add these counts up to decide where to break
 * lines at the configured width. DisplayValue, ToIdentifier and the string-literal helpers at the
 * end supply the text for literal values and names that the printer emits.
 */
using Mindbox.Data.Linq;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DataLayer.Expressions;
using SaaS.Shared.String;

namespace DataLayer.Expressions
{
    /// <summary>
    /// Reformat expressions into readable text.
    /// </summary>
    public static class ExpressionPrinter
    {
        /// <summary>
        /// Default line width in columns. Printers compare the current indent plus a node's counted
        /// width against it to decide whether to wrap.
        /// </summary>
        const int DefaultWidth = 80;

        /// <summary>
        /// Format expression preserving as much of the original text formatting as possible.
        /// </summary>
        /// <remarks>deprecated -- use ISessionContext method to get timezone</remarks>
        [Obsolete]
        public static string ExpressionToString(this IExpressionMetaData expression, string otherObjectDesignator = null, int width = DefaultWidth) =>
            expression.ExpressionToString(null, otherObjectDesignator, width);

        /// <summary>
        /// Matches one error annotation: a single Unicode "other number" character, such as a
        /// superscript digit, between superscript parentheses, e.g. "⁽¹⁾". Both splicing methods
        /// scan with this shared, compiled pattern.
        /// </summary>
        private static readonly Regex s_findSuperscriptAnnotations = new Regex("⁽\\p{No}⁾", RegexOptions.Compiled);
        /// <summary>
        /// Copies error annotations from a formatted print back into the user's original source.
        /// Both texts are canonicalized and split on commas, and the i-th source piece is paired
        /// with the i-th formatted piece. Annotations are inserted into each canonical piece, and
        /// every annotation found in the rejoined result is then inserted into the untouched source
        /// at the same index. Canonicalization keeps the length, and matches come in ascending
        /// order, so each earlier insertion shifts the source exactly as it shifted the canonical
        /// text.
        /// </summary>
        private static string GetSourceExpressionWithErrorReferences(string source, string expressionWithErrors)
        {
            // Canonicalizing blanks out comments so that commas inside them do not create extra
            // pieces. It also turns single quotes into double quotes, so quoting differences
            // between source and printed text do not break the text matching done later.
            var sourceArray = CanonicalizeExpression(source).Split(',');
            var expressionWithErrorsArray = CanonicalizeExpression(expressionWithErrors).Split(',');
            // Rejoining with "," restores each separator at its original place, so match indexes
            // in canon line up with positions in the original source.
            var canon = string.Join(",", sourceArray.Select((s, i) => GetFormattedSourceWithErrorReferences(s, expressionWithErrorsArray[i])));

            foreach (Match match in s_findSuperscriptAnnotations.Matches(canon))
            {
                // Inserting in ascending index order keeps later indexes valid. Each index in
                // canon already counts the annotations before it, and those have already been
                // inserted into source.
                source = source.Insert(match.Index, match.Value);
            }

            return source;
        }

        /// <summary>
        /// Walks the annotations of one formatted piece in order. Each one is inserted into the
        /// source piece right after the source text that precedes it in the formatted piece.
        /// </summary>
        private static string GetFormattedSourceWithErrorReferences(string formattedSource, string formattedExpressionWithErrors)
        {
            MatchCollection superscriptMatches = s_findSuperscriptAnnotations.Matches(formattedExpressionWithErrors);

            var startPositionIndex = 0;
            foreach (Match match in superscriptMatches)
            {
                // The search starts at startPositionIndex, so an annotation can never be placed
                // before one inserted earlier in this piece.
                int errorIndexInSource = GetErrorIndexInSource(match.Index, formattedSource, formattedExpressionWithErrors, startPositionIndex);
                formattedSource = formattedSource.Insert(errorIndexInSource, match.Value);
                // Moving the start past the inserted marker keeps the annotations in the same
                // order as in the formatted text.
                startPositionIndex = errorIndexInSource + match.Value.Length;
            }

            return formattedSource;
        }

        /// <summary>
        /// Finds where in formattedSource the annotation at matchIndex belongs. It reads the
        /// formatted text backwards from just before the annotation until the previous '⁾' or the
        /// start, giving the text printed since the last annotation, and searches for that text in
        /// the source from searchPositionIndex. If it is not found, leading characters are dropped
        /// one at a time until a suffix matches; an empty suffix matches at searchPositionIndex
        /// itself. Example: formatted "a + b⁽¹⁾", source "a+b": "a + b", " + b", "+ b" and " b"
        /// fail, "b" is found at 2, and 3 is returned.
        /// </summary>
        private static int GetErrorIndexInSource(int matchIndex, string formattedSource, string formattedExpressionWithErrors, int searchPositionIndex)
        {
            var backIndex = matchIndex - 1;

            var errorPart = "";
            // Characters are gathered in reverse because the walk goes backwards. Stopping at '⁾'
            // keeps text that belongs before an earlier annotation out of the search string.
            while (backIndex > -1 && (formattedExpressionWithErrors[backIndex] != '⁾' || Char.IsWhiteSpace(formattedExpressionWithErrors[backIndex])))
            {
                errorPart += formattedExpressionWithErrors[backIndex];
                backIndex--;
            }

            // Need to reverse errorPart to get it back in forward order
            var forwardErrorPart = new string(errorPart.ToCharArray().Reverse().ToArray());

            var resultPosition = formattedSource.IndexOf(forwardErrorPart, searchPositionIndex);
            // Trimming from the front keeps the characters nearest the annotation, which are the
            // ones that must precede it. At the latest, the loop ends with an empty string.
            while (resultPosition < 0 && forwardErrorPart.Length > 0)
            {
                forwardErrorPart = forwardErrorPart.Substring(1);
                resultPosition = formattedSource.IndexOf(forwardErrorPart, searchPositionIndex);
            }

            // The index just past the matched text is the insertion point for the annotation.
            return resultPosition + forwardErrorPart.Length;
        }

        private static string ConcealComments(string source)
        {
            var re = new Regex(@"(/\*([^*]|[\r\n]|(\*+([^*/]|[\r\n])))*\*+/)|(//.*)");
            return re.Replace(source, delegate (Match m) { return new string('_', m.Value.Length); });
        }

        /// <summary>
        /// Both steps replace characters one for one, so an index in the canonical form is the same
        /// index in the original.
        /// </summary>
        private static string CanonicalizeExpression(string expression) =>
            ConcealComments(expression).Replace("'", "\"");

        /// <summary>
        /// Prints the whole tree as "$(...)" starting at column 2, resolving field indexes through
        /// expression.FieldRefs. Fields marked "(other)" are printed under the given designator, or
        /// "OtherObject" when it is null or empty. When the status asks for dumps, the dumper
        /// output follows after a blank line; otherwise null is concatenated, which adds nothing.
        /// </summary>
        private static string AutoFormatExpression(int width, ExpressionStatus.Status status, IExpressionMetaData expression, string otherObjectDesignator)
        {
            return new PrinterHelper(width, status).PrintCompleteExpression(expression.Tree, expression.FieldRefs, string.IsNullOrEmpty(otherObjectDesignator) ? "OtherObject" : otherObjectDesignator) +
                ((status != null && status.doDumpExpressions) ? ("\n\n" + ExpressionDumper.Dump(expression)) : null);
        }

        /// <summary>
        /// Format expression preserving as much of the original text formatting as possible.
        /// </summary>
        public static string ExpressionToString(this IExpressionMetaData expression,
            DataLayer.ISessionContext context,
            string otherObjectDesignator = null,
            int width = DefaultWidth,
            ExpressionStatus.Status status = null)
        {
            // A null expression prints as an empty string instead of throwing.
            if (expression == null)
            {
                return string.Empty;
            }
            // When a status is given, transformations are off and stored source exists, the user's
            // own text is returned instead of a reformatted one.
            if (null != status && !status.doTransformations && (expression.Source != null))
            {
                if (status.ErrorMessages.Any())
                {
                    // With error messages present, the tree is still printed, only to learn where
                    // the annotations go; those annotations are then spliced into the original
                    // source.
                    var expressionWithErrors = AutoFormatExpression(width, status, expression, otherObjectDesignator);
                    return GetSourceExpressionWithErrorReferences(expression.Source, expressionWithErrors);
                }
                // No errors: the stored source is returned exactly as stored.
                return expression.Source;
            }

            IExpressionNode node = expression.Tree;
            // A bare literal with a value that is not a full expression prints as its plain value,
            // without quotes or a "$(...)" wrapper.
            if ((node as ILiteralNode) is ILiteralNode literalNode && literalNode.Value != null && !expression.IsFullExpression)
            {
                object v = ((LiteralNode)node).Value;
                // DateTime values are moved to local time for the session context before
                // formatting; other values pass unchanged.
                if (v is DateTime)
                    v = ((DateTime)v).ToLocal(context);
                // Formatting uses the current culture's date/time format provider. Carriage
                // returns and line feeds are shown as \r and \n, so the result stays on one line.
                return string.Format(CultureInfo.CurrentCulture.DateTimeFormat, "{0}", v)
                    .Replace("\r", "\\r").Replace("\n", "\\n");
            }

            // Everything else, including literals whose value is null and full expressions, goes
            // through the width-aware printer.
            return AutoFormatExpression(width, status, expression, otherObjectDesignator);
        }

        /// <summary>
        /// Format expression node preserving as much of the original text formatting as possible.
        /// </summary>
        public static string ExpressionNodeToString(this IExpressionNode node,
            string otherObjectDesignator = null, int width = int.MaxValue)
        {
            // Prints one node without the "$(...)" wrapper and with no field reference list, so
            // Name nodes print only through their selection details. The default width of
            // int.MaxValue effectively disables wrapping unless a smaller width is passed. The
            // starting column is 2, as for a full expression.
            var sb = new StringBuilder();
            new PrinterHelper(width, null).PrintExpressionNode(sb, node, null, otherObjectDesignator, 2);
            return sb.ToString();
        }

        /// <summary>
        /// These node kinds print as a single unit. The Function case uses this to decide whether a
        /// method receiver can stand before '.' without parentheses.
        /// </summary>
        static bool IsPrimaryExpression(this IExpressionNode node)
        {
            switch (node.Kind)
            {
                case NodeKind.Literal:
                case NodeKind.Name:
                case NodeKind.RegularExpression:
                case NodeKind.PlaceHolder:
                case NodeKind.Selection:
                case NodeKind.Relationship:
                case NodeKind.Qualifier:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Holds the wrap width and the optional status for one print. When present, the status
        /// supplies the annotations appended after each node via GetReferences, and the context
        /// used to show DateTime literals in local time.
        /// </summary>
        private class PrinterHelper
        {
            int _width;
            ExpressionStatus.Status _status;
            /// <summary>
            /// The private parameterless constructor leaves the public one as the only way to
            /// create an instance, so every instance gets a width and a status.
            /// </summary>
            private PrinterHelper() { }
            public PrinterHelper(int width, ExpressionStatus.Status status)
            {
                _width = width;
                _status = status;
            }

            /// <summary>
            /// Top-level entry. It wraps the tree in "$(" and ")" and prints it from column 2, just
            /// after the opening characters.
            /// </summary>
            public string PrintCompleteExpression(IExpressionNode node, IReadOnlyList<string> fieldRefs,
                string otherObjectDesignator)
            {
                var sb = new StringBuilder();
                sb.Append("$(");
                PrintExpressionNode(sb, node, fieldRefs, otherObjectDesignator, 2);
                sb.Append(")");
                return sb.ToString();
            }

            /// <summary>
            /// Appends the text of node to sb and returns the number of columns counted for it,
            /// which the caller adds to its own count. position is the indent column used when a
            /// part must start a new line. precedence is the binding strength of the enclosing
            /// operator (0 at the top). isRight tells whether this node is the right operand of a
            /// binary operator. Compound nodes usually print their parts into separate builders
            /// first; once the total is known, they either join the parts with spaces or put them
            /// on separate lines indented to position.
            /// </summary>
            public int PrintExpressionNode(StringBuilder sb, IExpressionNode node, IReadOnlyList<string> fieldRefs,
                string otherObjectDesignator, int position = 0, int precedence = 0, bool isRight = false)
            {
                int additionalPositions = 0;
                // A missing node prints as NULL, four columns.
                if (node == null)
                {
                    sb.Append("NULL");
                    return 4;
                }
                switch (node.Kind)
                {
                    case NodeKind.Literal:
                        {
                            //
                            // Literal node
                            //
                            var ln = (LiteralNode)node;
                            // Literal text comes from DisplayValue, which quotes strings and
                            // applies the hex or verbatim forms flagged on the node.
                            var s = ln.DisplayValue(_status);
                            sb.Append(s);
                            additionalPositions = s.Length;
                            // Annotations are appended after the node text but are not counted
                            // toward the width.
                            if (null != _status)
                                sb.Append(_status.GetReferences(node));
                        }
                        break;

                    case NodeKind.RegularExpression:
                        {
                            //
                            // Regular expression node
                            //
                            var n = (RegularExpressionNode)node;
                            // Printed as /pattern/flags; e.g. Value "a+" with Flags "i" gives
                            // "/a+/i".
                            var s = string.Format(@"/{0}/{1}", n.Value, n.Flags);
                            sb.Append(s);
                            additionalPositions += s.Length;
                            if (null != _status)
                                sb.Append(_status.GetReferences(node));
                        }
                        break;

                    case NodeKind.Name:
                        {
                            //
                            // Name (field) node
                            //
                            var name = (FieldNode)node;
                            // A name is first resolved by the parser to a selection node built
                            // from the field reference list, then through the node's own Details.
                            // A selection found either way is printed in its place. Otherwise the
                            // raw reference text at FieldIndex is printed when the index is in
                            // range, and nothing at all is printed when it is not.
                            var details = ExpressionParser2.GetSelectionNode(name, new List<string>(fieldRefs ?? Enumerable.Empty<string>()));
                            if (null == details)
                                details = name.Details as ISelectionNode;
                            if (null != details)
                            {
                                // The resolved selection is printed two columns deeper than the
                                // name's own position.
                                additionalPositions += PrintExpressionNode(sb, details, fieldRefs, otherObjectDesignator, position + 2);
                            }
                            else if (null != fieldRefs && name.FieldIndex >= 0 && name.FieldIndex < fieldRefs.Count)
                            {
                                var field = fieldRefs[name.FieldIndex];
                                // References marked "(other)" are printed with the designator in
                                // brackets, e.g. "(other)Name" with designator "OtherObject"
                                // becomes "[OtherObject]Name".
                                if (field.StartsWith("(other)"))
                                {
                                    field = string.Format("[{0}]{1}", otherObjectDesignator, field.Substring("(other)".Length));
                                }
                                sb.Append(field);
                                additionalPositions += field.Length;
                            }
                            if (null != _status)
                            {
                                // When Details was not the node printed, its annotations are still
                                // emitted, followed by those of the name node itself.
                                if (null != name.Details && details != name.Details)
                                    sb.Append(_status.GetReferences(name.Details));
                                sb.Append(_status.GetReferences(node));
                            }
                        }
                        break;

                    case NodeKind.Relationship:
                        {
                            //
                            // Relationship node
                            //
                            var rn = (RelationshipNode)node;

                            // The relationship is built in its own builder, so the line-break
                            // decision below can be made before any of it reaches sb.
                            var b = new StringBuilder();
                            // A relationship with a context prints that context first, followed by
                            // its own bracketed part.
                            if (null != rn.Context)
                            {
                                additionalPositions += PrintExpressionNode(b, rn.Context, fieldRefs, otherObjectDesignator, position + 2);
                            }
                            // The Context kind is printed without square brackets, but the bracket
                            // column is counted either way.
                            if (RelationshipKind.Context != rn.RelationshipKind)
                            {
                                b.Append('[');
                            }
                            ++additionalPositions;

                            // Each kind adds its keyword and that keyword's length. Kinds whose
                            // keyword ends in ':' or '.' append their Field or Tag when present,
                            // e.g. "join:" plus a field name.
                            switch (rn.RelationshipKind)
                            {
                                case RelationshipKind.Matched:
                                    b.Append("MatchedObject");
                                    additionalPositions += 13;
                                    break;
                                case RelationshipKind.Other:
                                    b.Append("OtherObject");
                                    additionalPositions += 11;
                                    break;
                                case RelationshipKind.Outer:
                                    b.Append("Outer");
                                    additionalPositions += 5;
                                    break;
                                case RelationshipKind.Related:
                                    b.Append("Related");
                                    additionalPositions += 7;
                                    break;
                                case RelationshipKind.ContextField:
                                    b.Append("Context:");
                                    additionalPositions += 8;
                                    if (null != rn.Field)
                                    {
                                        b.Append(rn.Field);
                                        additionalPositions += rn.Field.Length;
                                    }
                                    break;
                                case RelationshipKind.This:
                                    b.Append("this");
                                    additionalPositions += 4;
                                    break;
                                case RelationshipKind.ValidationList:
                                    b.Append("ValidationList");
                                    additionalPositions += 14;
                                    break;
                                case RelationshipKind.ObjectJoin:
                                    b.Append("join:");
                                    additionalPositions += 5;
                                    if (null != rn.Field)
                                    {
                                        b.Append(rn.Field);
                                        additionalPositions += rn.Field.Length;
                                    }
                                    break;
                                case RelationshipKind.Link:
                                    b.Append("link:");
                                    additionalPositions += 5;
                                    if (null != rn.Field)
                                    {
                                        b.Append(rn.Field);
                                        additionalPositions += rn.Field.Length;
                                    }
                                    break;
                                case RelationshipKind.Top:
                                    b.Append("top.");
                                    additionalPositions += 4;
                                    if (null != rn.Tag)
                                    {
                                        b.Append(rn.Tag);
                                        additionalPositions += rn.Tag.Length;
                                    }
                                    break;
                                case RelationshipKind.Parent:
                                    b.Append("parent.");
                                    additionalPositions += 7;
                                    if (null != rn.Tag)
                                    {
                                        b.Append(rn.Tag);
                                        additionalPositions += rn.Tag.Length;
                                    }
                                    break;
                                case RelationshipKind.RelationshipTag:
                                    // A type name "this", in any letter case, is kept as written;
                                    // other type names are backtick-quoted by ToIdentifier when
                                    // needed. The '#' and '.' separators and any added backticks
                                    // are not counted.
                                    if (rn.TypeName.Equals("this", StringComparison.OrdinalIgnoreCase))
                                        b.Append(rn.TypeName);
                                    else
                                        b.Append(ToIdentifier(rn.TypeName));
                                    additionalPositions += rn.TypeName.Length;
                                    b.Append("#");
                                    if (null != rn.SubtypeName)
                                    {
                                        b.Append(ToIdentifier(rn.SubtypeName));
                                        additionalPositions += rn.SubtypeName.Length;
                                    }
                                    b.Append(".");
                                    if (null != rn.Tag)
                                    {
                                        b.Append(ToIdentifier(rn.Tag));
                                        additionalPositions += rn.Tag.Length;
                                    }
                                    break;
                                case RelationshipKind.TypedRelationship:
                                    // Typed relationships print as Type:Subtype->, with the
                                    // subtype optional; here the type name is written without
                                    // ToIdentifier.
                                    b.Append(rn.TypeName);
                                    additionalPositions += rn.TypeName.Length;
                                    if (null != rn.SubtypeName)
                                    {
                                        b.Append(':');
                                        b.Append(ToIdentifier(rn.SubtypeName));
                                        additionalPositions += rn.SubtypeName.Length + 1;
                                    }
                                    b.Append("->");
                                    additionalPositions += 2;
                                    break;
                                case RelationshipKind.Inverse:
                                    // Inverse relationships print as ^Type#Subtype, with the
                                    // subtype optional.
                                    b.Append('^');
                                    b.Append(ToIdentifier(rn.TypeName));
                                    additionalPositions += rn.TypeName.Length + 1;
                                    b.Append("#");
                                    if (null != rn.SubtypeName)
                                    {
                                        b.Append(ToIdentifier(rn.SubtypeName));
                                        additionalPositions += rn.SubtypeName.Length;
                                    }
                                    break;
                            }

                            // A constraint follows the kind as " where expr" or " object expr".
                            // Besides the keyword lengths, a further 4 columns are added.
                            if (rn.Constraint != null)
                            {
                                switch (rn.ConstraintType)
                                {
                                    case ConstraintType.Where:
                                        b.Append(" where ");
                                        additionalPositions += 7;
                                        break;
                                    case ConstraintType.Otherwise:
                                        b.Append(" object ");
                                        additionalPositions += 8;
                                        break;
                                }
                                additionalPositions += PrintExpressionNode(b, rn.Constraint,
                                    fieldRefs, otherObjectDesignator, position) + 4;
                            }

                            if (RelationshipKind.Context != rn.RelationshipKind)
                            {
                                b.Append(']');
                            }
                            ++additionalPositions;

                            // When the relationship does not fit, it starts on a new line at
                            // position. This is skipped at the very start of sb and right after a
                            // '$', so a stored-expression prefix stays attached to its
                            // relationship.
                            if (position + additionalPositions > _width)
                            {
                                if (sb.Length == 0 || sb[sb.Length - 1] != '$')
                                {
                                    sb.AppendLine();
                                    sb.Append(' ', position);
                                }
                            }
                            sb.Append(b);
                            if (null != _status)
                                sb.Append(_status.GetReferences(node));
                        }
                        break;

                    case NodeKind.Full:
                        {
                            //
                            // Full expression node
                            //
                            var fn = (SubExpressionNode)node;
                            sb.Append("$(");
                            // A nested full expression prints as "$(...)" with its tree indented
                            // two columns deeper; the 3 covers "$(" and ")".
                            additionalPositions += PrintExpressionNode(sb, fn.Expr.Tree, fieldRefs, otherObjectDesignator, position + 2) + 3;
                            sb.Append(")");
                            if (null != _status)
                                sb.Append(_status.GetReferences(node));
                        }
                        break;

                    case NodeKind.Condition:
                        {
                            //
                            // Ternary (Condition) node
                            //
                            var builder = new StringBuilder();
                            var cn = (ConditionNode)node;

                            // Printed as "if c then a else b". Under an operator context with
                            // precedence above 1, the whole conditional is parenthesized.
                            if (precedence > 1)
                            {
                                sb.Append("(");
                                ++additionalPositions;
                            }

                            builder.Append("if");
                            if (null != _status)
                                builder.Append(_status.GetReferences(node));
                            builder.Append(" ");
                            // Each part goes into its own builder. The child positions add the
                            // keyword widths, so wrapped text inside a part lines up after "if "
                            // or "then ". The added constants count those keywords and their
                            // spaces.
                            additionalPositions += PrintExpressionNode(builder, cn.Condition,
                                fieldRefs, otherObjectDesignator, position + 3) + 4;

                            var sb2 = new StringBuilder();
                            sb2.Append("then");
                            sb2.Append(" ");
                            additionalPositions += PrintExpressionNode(sb2, cn.WhenTrue,
                                fieldRefs, otherObjectDesignator, position + 5) + 6;

                            var sb3 = new StringBuilder();
                            sb3.Append("else");
                            sb3.Append(" ");
                            additionalPositions += PrintExpressionNode(sb3, cn.WhenFalse,
                                fieldRefs, otherObjectDesignator, position + 5) + 5;

                            // When the whole conditional passes the width, the then and else parts
                            // each start a new line at position; otherwise all three are joined
                            // with single spaces.
                            if (position + additionalPositions > _width)
                            {
                                sb.Append(builder);
                                sb.AppendLine();
                                sb.Append(' ', position);
                                sb.Append(sb2);
                                sb.AppendLine();
                                sb.Append(' ', position);
                                sb.Append(sb3);
                            }
                            else
                            {
                                sb.Append(builder);
                                sb.Append(' ');
                                sb.Append(sb2);
                                sb.Append(' ');
                                sb.Append(sb3);
                            }

                            if (precedence > 1)
                            {
                                sb.Append(")");
                                ++additionalPositions;
                            }
                        }
                        break;

                    case NodeKind.CaseItem:
                        {
                            //
                            // Case item node
                            //
                            var builder = new StringBuilder();
                            var cn = (CaseItemNode)node;
                            // Prints "when p1, p2 then action". Each pattern, with its trailing
                            // separator, is kept in its own builder and counted with 5 extra
                            // columns.
                            builder.Append("when ");
                            additionalPositions += 5;

                            if (cn.PatternsOrValues != null)
                            {
                                var strings = new List<StringBuilder>();
                                int count = cn.PatternsOrValues.Count;
                                foreach (var value in cn.PatternsOrValues)
                                {
                                    var s = new StringBuilder();
                                    strings.Add(s);
                                    additionalPositions += PrintExpressionNode(s, value, fieldRefs, otherObjectDesignator, position) + 5;
                                    if (--count > 0)
                                    {
                                        s.Append(", ");
                                        additionalPositions += 2;
                                    }
                                }
                                bool first = true;
                                // When the patterns do not fit, every pattern after the first
                                // starts a new line at position, and "  ¹" is appended just before
                                // each of those line breaks.
                                if (position + additionalPositions > _width)
                                {
                                    foreach (var s in strings)
                                    {
                                        if (first)
                                            first = false;
                                        else
                                        {
                                            builder.Append("  ¹");
                                            builder.AppendLine();
                                            builder.Append(' ', position);
                                        }
                                        builder.Append(s);
                                    }
                                }
                                else
                                {
                                    foreach (var s in strings)
                                        builder.Append(s);
                                }
                            }

                            var builder2 = new StringBuilder();
                            builder2.Append("then");
                            builder2.Append(" ");

                            // If the 'then' action is a case node without
                            // 'else' action, parenthesize the action.
                            bool parenthesize = (cn.WhenAction.Kind == NodeKind.Case) &&
                                (((CaseNode)cn.WhenAction).ElseAction == null);
                            if (parenthesize)
                            {
                                builder2.Append("(");
                                ++additionalPositions;
                            }
                            // The action is printed five columns in, past "then ", and wrapped in
                            // parentheses when it is a case without an else.
                            additionalPositions += PrintExpressionNode(builder2, cn.WhenAction,
                                fieldRefs, otherObjectDesignator, position + 5) + 5;
                            if (parenthesize)
                            {
                                builder2.Append(")");
                                ++additionalPositions;
                            }

                            // When the when-part and action together pass the width, the action
                            // starts on its own line at position.
                            if (position + additionalPositions > _width)
                            {
                                sb.Append(builder);
                                sb.AppendLine();
                                sb.Append(' ', position);
                            }
                            else
                            {
                                sb.Append(builder);
                                sb.Append(' ');
                            }
                            sb.Append(builder2);
                            if (null != _status)
                                sb.Append(_status.GetReferences(node));
                        }
                        break;

                    case NodeKind.Case:
                        {
                            //
                            // Case node
                            //
                            var sb2 = new StringBuilder();
                            var cn = (CaseNode)node;

                            // Prints "case [value]" followed by the when items and an optional
                            // else. As with conditionals, precedence above 1 wraps the whole case
                            // in parentheses.
                            if (precedence > 1)
                            {
                                sb.Append("(");
                                ++additionalPositions;
                            }

                            sb2.Append("case");
                            if (null != _status)
                                sb2.Append(_status.GetReferences(node));
                            if (cn.CaseValue != null)
                            {
                                sb2.Append(" ");
                                additionalPositions += PrintExpressionNode(sb2, cn.CaseValue, fieldRefs, otherObjectDesignator,
                                    position + 3) + 1;
                            }

                            // Each when item, and the else when present, is kept in its own
                            // builder, so each can go on a separate line.
                            var builders = new List<StringBuilder>();
                            foreach (var obj in cn.WhenItems)
                            {
                                var s = new StringBuilder();
                                builders.Add(s);
                                additionalPositions += PrintExpressionNode(s, obj, fieldRefs, otherObjectDesignator, position + 5) + 5;
                                // Each when item ends with a space, which stays at the end of its
                                // line when the case wraps.
                                s.Append(" ");
                            }

                            if (cn.ElseAction != null)
                            {
                                var s = new StringBuilder();
                                builders.Add(s);
                                s.Append("else");
                                s.Append(" ");
                                additionalPositions += PrintExpressionNode(s, cn.ElseAction,
                                    fieldRefs, otherObjectDesignator, position + 5) + 5;
                            }

                            // On overflow, each item starts a new line at position; otherwise the
                            // items follow the header separated by spaces.
                            if (position + additionalPositions > _width)
                            {
                                sb.Append(sb2);
                                foreach (var b in builders)
                                {
                                    sb.AppendLine();
                                    sb.Append(' ', position);
                                    sb.Append(b);
                                }
                            }
                            else
                            {
                                sb.Append(sb2);
                                foreach (var b in builders)
                                {
                                    sb.Append(' ');
                                    sb.Append(b);
                                }
                            }

                            if (precedence > 1)
                            {
                                sb.Append(")");
                                ++additionalPositions;
                            }
                        }
                        break;

                    case NodeKind.Unary:
                        {
                            //
                            // Unary node
                            //
                            var un = (UnaryNode)node;

                            // An operator missing from the operator table stops printing with an
                            // exception that names it.
                            if (!ExpressionExtensions.OpInfo.TryGetOpInfo(un.Op, out var info))
                                throw new Exception(S._S("ExpressionNodeToString: bad op {0}", un.Op));

                            // Parentheses are added only when this operator binds more loosely
                            // than the enclosing one.
                            if (info.Precedence < precedence)
                            {
                                sb.Append("(");
                                ++additionalPositions;
                            }
                            // Only the first character of the operator image is written, while the
                            // full image length is counted.
                            sb.Append(info.Image, 0, 1);
                            if (null != _status)
                                sb.Append(_status.GetReferences(node));
                            additionalPositions += info.Image.Length;
                            // The operand is printed with this operator's precedence. If the
                            // operand's operator binds more loosely, e.g. a + operand under unary
                            // minus, it gets its own parentheses.
                            additionalPositions += PrintExpressionNode(sb, un.Arg, fieldRefs,
                                otherObjectDesignator, precedence: info.Precedence);
                            if (info.Precedence < precedence)
                            {
                                sb.Append(")");
                                ++additionalPositions;
                            }
                        }
                        break;

                    case NodeKind.Binary:
                        {
                            //
                            // Binary node
                            //
                            var bn = (BinaryNode)node;
                            // As for unary operators, an unknown operator ends printing with an
                            // exception.
                            if (!ExpressionExtensions.OpInfo.TryGetOpInfo(bn.Op, out var info))
                                throw new Exception(S._S("ExpressionNodeToString: bad Op: {0}", bn.Op));

                            // Parentheses are needed when this operator binds more loosely than
                            // its parent. At equal precedence, left-associative and nonassociative
                            // operators parenthesize a right operand, and right-associative ones a
                            // left operand. Example: for a left-associative '-', a - (b - c) keeps
                            // its parentheses because the inner node is the right child, while (a
                            // - b) - c prints as a - b - c.
                            bool parens = false;
                            if (info.Precedence < precedence)
                            {
                                parens = true;
                            }
                            else if (info.Precedence == precedence)
                            {
                                switch (info.Associativity)
                                {
                                    case ExpressionExtensions.OpInfo.AssociativityKind.Nonassociative:
                                        parens = isRight;
                                        break;
                                    case ExpressionExtensions.OpInfo.AssociativityKind.Left:
                                        parens = isRight;
                                        break;
                                    case ExpressionExtensions.OpInfo.AssociativityKind.Right:
                                        parens = !isRight;
                                        break;
                                }
                            }

                            // Inside parentheses, wrapped operands are indented two more columns.
                            int argPosition = position;
                            if (parens)
                            {
                                sb.Append("(");
                                ++additionalPositions;
                                argPosition += 2;
                            }
                            var builder = new StringBuilder();
                            // The left operand, the operator and its annotations go into builder.
                            // The right operand, printed with isRight set, goes into builder2, so
                            // a line break can fall between them.
                            additionalPositions += PrintExpressionNode(builder, bn.Left, fieldRefs, otherObjectDesignator, argPosition,
                                precedence: info.Precedence);
                            builder.Append(" ");
                            builder.Append(info.Image);
                            if (null != _status)
                                builder.Append(_status.GetReferences(node));
                            // The 2 counts the spaces around the operator.
                            additionalPositions += info.Image.Length + 2;
                            var builder2 = new StringBuilder();
                            additionalPositions += PrintExpressionNode(builder2, bn.Right, fieldRefs,
                                otherObjectDesignator, argPosition, info.Precedence, true);
                            if (parens)
                            {
                                // The closing parenthesis belongs to builder2; the opening one was
                                // written straight to sb.
                                builder2.Append(")");
                            }
                            // When the expression does not fit, the right operand starts a new
                            // line at position. If this node has the same precedence as its
                            // parent, as in a chain like a + b + c, the count is reset to the
                            // right part's length. The parent then measures only the text now on
                            // the last line.
                            if (position + additionalPositions > _width)
                            {
                                sb.Append(builder);
                                sb.AppendLine();
                                sb.Append(' ', position);
                                sb.Append(builder2);
                                if (info.Precedence == precedence)
                                    additionalPositions = builder2.Length;
                            }
                            else
                            {
                                sb.Append(builder);
                                sb.Append(' ');
                                sb.Append(builder2);
                            }
                        }
                        break;

                    case NodeKind.Selection:
                        {
                            //
                            // Selection node
                            //
                            var sn = (SelectionNode)node;

                            var builder = new StringBuilder();
                            // Prints container.selector#subselector followed by any qualifiers.
                            // The '.' is left out after a relationship container, e.g.
                            // "[OtherObject]Name".
                            if (null != sn.Container)
                            {
                                additionalPositions += PrintExpressionNode(builder, sn.Container, fieldRefs, otherObjectDesignator, position);
                                if (sn.Container.Kind != NodeKind.Relationship)
                                {
                                    builder.Append(".");
                                    ++additionalPositions;
                                }
                            }

                            // Selectors that are reserved words, or that contain characters other
                            // than letters, digits and '_', are wrapped in backticks.
                            builder.Append(ToIdentifier(sn.Selector));
                            additionalPositions += sn.Selector.Length + 1;
                            if (null != _status)
                                builder.Append(_status.GetReferences(node));
                            if (sn.SubSelector != null)
                            {
                                builder.Append('#');
                                builder.Append(ToIdentifier(sn.SubSelector));
                            }

                            if (sn.Qualifiers != null)
                            {
                                foreach (var qn in sn.Qualifiers)
                                    additionalPositions += PrintExpressionNode(builder, qn, fieldRefs,
                                        otherObjectDesignator, position);
                            }

                            sb.Append(builder);
                            // Here the break is added after the selection, so whatever the caller
                            // prints next starts on a new line at position.
                            if (position + additionalPositions > _width)
                            {
                                sb.AppendLine();
                                sb.Append(' ', position);
                            }
                        }
                        break;

                    case NodeKind.Qualifier:
                        {
                            //
                            // Qualifier node
                            //
                            var qn = (QualifierNode)node;
                            // Prints ":name" and, when an argument list exists, the arguments in
                            // parentheses.
                            sb.Append(':').Append(qn.QualifierName);
                            additionalPositions += qn.QualifierName.Length;
                            if (null != _status)
                                sb.Append(_status.GetReferences(node));
                            if (qn.Arguments != null)
                            {
                                sb.Append("(");
                                ++additionalPositions;
                                // argPosition is position plus the counted name length and the
                                // opening parenthesis; wrapped arguments line up there.
                                int argPosition = position + additionalPositions;
                                var builders = new List<StringBuilder>();
                                var builder = new StringBuilder();
                                builders.Add(builder);

                                // Each argument, with its trailing ", ", lives in its own builder.
                                // An empty argument list prints "()".
                                int last = qn.Arguments.Count;
                                for (int i = 0; i < last; i++)
                                {
                                    additionalPositions += PrintExpressionNode(builder, qn.Arguments[i], fieldRefs,
                                        otherObjectDesignator, argPosition + 2);
                                    if (i < last - 1)
                                    {
                                        builder.Append(", ");
                                        additionalPositions += 2;
                                        builder = new StringBuilder();
                                        builders.Add(builder);
                                    }
                                }
                                builder.Append(")");
                                ++additionalPositions;

                                bool first = true;
                                // On overflow, each argument after the first starts a new line at
                                // argPosition.
                                if (position + additionalPositions > _width)
                                {
                                    foreach (var b in builders)
                                    {
                                        if (first)
                                            first = false;
                                        else
                                        {
                                            sb.AppendLine();
                                            sb.Append(' ', argPosition);
                                        }
                                        sb.Append(b);
                                    }
                                }
                                else
                                {
                                    foreach (var b in builders)
                                    {
                                        if (first)
                                            first = false;
                                        else
                                            sb.Append(" ");
                                        sb.Append(b);
                                    }
                                }
                            }
                        }
                        break;

                    case NodeKind.Set:
                        {
                            //
                            // Set node
                            //
                            var sn = (SetNode)node;
                            // A set prints as a parenthesized list of values, using the same
                            // per-element builders and wrapping as qualifier arguments.
                            sb.Append("(");
                            ++additionalPositions;
                            int argPosition = position + additionalPositions;
                            var builders = new List<StringBuilder>();
                            var builder = new StringBuilder();
                            builders.Add(builder);

                            // An empty set prints "()".
                            int last = sn.SetValues.Count;
                            for (int i = 0; i < last; i++)
                            {
                                additionalPositions += PrintExpressionNode(builder, sn.SetValues[i], fieldRefs,
                                    otherObjectDesignator, argPosition + 2);
                                if (i < last - 1)
                                {
                                    builder.Append(", ");
                                    additionalPositions += 2;
                                    builder = new StringBuilder();
                                    builders.Add(builder);
                                }
                            }
                            builder.Append(")");
                            ++additionalPositions;
                            // The set's annotations are written right after the opening
                            // parenthesis, before the elements.
                            if (null != _status)
                                sb.Append(_status.GetReferences(node));

                            bool first = true;
                            if (position + additionalPositions > _width)
                            {
                                foreach (var b in builders)
                                {
                                    if (first)
                                        first = false;
                                    else
                                    {
                                        sb.AppendLine();
                                        sb.Append(' ', argPosition);
                                    }
                                    sb.Append(b);
                                }
                            }
                            else
                            {
                                foreach (var b in builders)
                                {
                                    if (first)
                                        first = false;
                                    else
                                        sb.Append(" ");
                                    sb.Append(b);
                                }
                            }
                        }
                        break;

                    case NodeKind.Function:
                        {
                            //
                            // Function node
                            //
                            var fn = (FunctionNode)node;
                            // Prints name(args) or, in method form, receiver.name(rest), with the
                            // first argument as the receiver. startPosition equals position
                            // because nothing has been counted yet.
                            int firstIndex = 0;
                            var startPosition = position + additionalPositions;
                            if (fn.IsMethod)
                            {
                                // A receiver that is not a primary expression is parenthesized so
                                // the '.' applies to all of it, e.g. (a + b).name().
                                bool isPrimary = fn.Arguments[0].IsPrimaryExpression();
                                if (!isPrimary)
                                {
                                    sb.Append("(");
                                    ++additionalPositions;
                                }

                                additionalPositions += PrintExpressionNode(sb, fn.Arguments[0], fieldRefs, otherObjectDesignator, startPosition);

                                if (!isPrimary)
                                {
                                    sb.Append(")");
                                    ++additionalPositions;
                                }
                                sb.Append('.');
                                ++additionalPositions;
                                // Skips the receiver in the argument loop below.
                                firstIndex = 1;
                            }
                            sb.Append(ToIdentifier(fn.FunctionName));
                            additionalPositions += fn.FunctionName.Length;
                            if (null != _status)
                                sb.Append(_status.GetReferences(node));
                            sb.Append("(");
                            ++additionalPositions;
                            var builders = new List<StringBuilder>();
                            var builder = new StringBuilder();
                            builders.Add(builder);

                            int last = fn.Arguments.Count;
                            for (int i = firstIndex; i < last; i++)
                            {
                                // A null argument is shown as "_" and counted as one column.
                                if (fn.Arguments[i] == null)
                                {
                                    ++additionalPositions;
                                    builder.Append("_");
                                }
                                else
                                {
                                    additionalPositions += PrintExpressionNode(builder, fn.Arguments[i], fieldRefs, otherObjectDesignator,
                                        startPosition + 2);
                                }
                                if (i < last - 1)
                                {
                                    builder.Append(", ");
                                    additionalPositions += 2;
                                    builder = new StringBuilder();
                                    builders.Add(builder);
                                }
                            }
                            builder.Append(")");
                            ++additionalPositions;

                            bool first = true;
                            // On overflow, each argument after the first starts a new line at
                            // startPosition.
                            if (position + additionalPositions > _width)
                            {
                                foreach (var b in builders)
                                {
                                    if (first)
                                        first = false;
                                    else
                                    {
                                        sb.AppendLine();
                                        sb.Append(' ', startPosition);
                                    }
                                    sb.Append(b);
                                }
                            }
                            else
                            {
                                foreach (var b in builders)
                                {
                                    if (first)
                                        first = false;
                                    else
                                        sb.Append(" ");
                                    sb.Append(b);
                                }
                            }
                        }
                        break;

                    case NodeKind.PlaceHolder:
                        {
                            //
                            // PlaceHolder node
                            //
                            var ph = (PlaceHolderNode)node;
                            sb.Append("{");
                            // Placeholders print as {argument}; the 2 counts the braces.
                            additionalPositions += PrintExpressionNode(sb, ph.Argument, fieldRefs, otherObjectDesignator) + 2;
                            sb.Append("}");
                            if (null != _status)
                                sb.Append(_status.GetReferences(node));
                        }
                        break;

                    case NodeKind.StoredExpression:
                        {
                            //
                            // Stored expression node - as the source of the original expression.
                            //
                            var se = (StoredExpressionNode)node;
                            // Prints "$", then any relationship, then the stored expression's name
                            // and "()". If it wraps, the relationship is indented one column past
                            // the '$'.
                            sb.Append("$");
                            // This is an assignment rather than an addition: the count starts at
                            // the one column for '$'.
                            additionalPositions = 1;
                            if (null != se.Relationship)
                            {
                                additionalPositions +=
                                    PrintExpressionNode(sb, se.Relationship, fieldRefs, otherObjectDesignator, position + 1);
                            }
                            sb.Append(se.ExpressionName);
                            sb.Append("()");
                            additionalPositions += se.ExpressionName.Length + 2;
                            if (null != _status)
                                sb.Append(_status.GetReferences(node));
                        }
                        break;

                    default:
                        // Any other node kind ends printing with an exception naming that kind.
                        throw new Exception(S._S("ExpressionNodeToString: unknown NodeKind: {0}", node.Kind));
                }

                return additionalPositions;
            }

        }

        /// <summary>
        /// Formats a literal value as expression source text; null prints as "null". Strings and
        /// enum values become quoted literals, or verbatim ones when isVerbatimText is set.
        /// Integers print in decimal, or with isHex as "0#" and lowercase hex, e.g. 255 gives
        /// "0#ff". Date and Guid values are quoted. DateTime values are quoted in the current
        /// culture's format, in local time for the status's context when a status is given.
        /// Booleans print as true or false, and anything else uses ToString.
        /// </summary>
        public static string DisplayValue(this object v, ExpressionStatus.Status status, bool isHex = false, bool isVerbatimText = false)
        {
            if (v == null)
                return "null";
            Type t = v.GetType();
            if (t == typeof(string) || t.IsEnum)
            {
                if (isVerbatimText) return ToVerbatimStringLiteral(v.ToString());
                return ToStringLiteral(v.ToString());
            }
            if (t == typeof(int) || t == typeof(byte) || t == typeof(short) || t == typeof(long))
            {
                if (isHex)
                {
                    // long is formatted as long; byte, short and int go through Convert.ToInt32.
                    // Negative values print as two's complement, e.g. -1 as int gives
                    // "0#ffffffff".
                    if (t == typeof(long))
                        return "0#" + ((long)v).ToString("x");
                    return "0#" + Convert.ToInt32(v).ToString("x");
                }
                return v.ToString();
            }
            // Floating types and decimal use ToString without a format, so the decimal separator
            // follows the current culture.
            if (t == typeof(float) || t == typeof(double) || t == typeof(decimal))
                return v.ToString();
            if (t == typeof(Currency))
                return v.ToString();
            if (t == typeof(Date) || t == typeof(Guid))
                return ToStringLiteral(v.ToString());
            if (t == typeof(DateTime))
            {
                DateTime dt = (DateTime)v;
                if (status == null)
                    return ToStringLiteral(dt.ToString(CultureInfo.CurrentCulture.DateTimeFormat));
                else
                    return ToStringLiteral(dt.ToLocal(status.context).ToString(CultureInfo.CurrentCulture.DateTimeFormat));
            }
            if (t == typeof(bool))
            {
                return (bool)v ? "true" : "false";
            }
            return v.ToString();
        }

        public static string DisplayValue(this LiteralNode ln, ExpressionStatus.Status status)
        {
            // Literal-node overload that passes the node's hex and verbatim flags through.
            return DisplayValue(ln.Value, status, ln.IsHex, ln.IsVerbatimText);
        }

        /// <summary>
        /// Status-free variant with no hex or verbatim forms and no time-zone conversion. DateTime
        /// values are quoted as they are; floating values, Currency and other types fall through to
        /// ToString.
        /// </summary>
        public static string DisplayValue(this object v)
        {
            if (v == null)
                return "null";
            Type t = v.GetType();
            if (t == typeof(string) || t.IsEnum)
                return ToStringLiteral(v.ToString());
            if (t == typeof(int) || t == typeof(byte) || t == typeof(short) || t == typeof(long))
                return v.ToString();
            if (t == typeof(Date) || t == typeof(Guid))
                return ToStringLiteral(v.ToString());
            if (t == typeof(DateTime))
                return ToStringLiteral(((DateTime)v).ToString(CultureInfo.CurrentCulture.DateTimeFormat));
            if (t == typeof(bool))
            {
                return (bool)v ? "true" : "false";
            }
            return v.ToString();
        }

        static string ToIdentifier(string identifier)
        {
            // Wraps a name in backticks when it is a reserved word or contains any character other
            // than letters, digits and '_', e.g. "first name" becomes "`first name`". Other names
            // pass unchanged.
            if (ExpressionLexer.IsReservedWord(identifier) || identifier.Any(c => !Char.IsLetterOrDigit(c) && c != '_'))
                return "`" + identifier + "`";
            return identifier;
        }

        /// <summary>
        /// Convert string to quoted string literal node Image.
        /// </summary>
        static string ToStringLiteral(string value)
        {
            // Double quote is the default delimiter. In the escaping below, backslashes are
            // replaced first, so the backslashes added for \r, \n and \t are not doubled again.
            char quote = '"';
            // Escape the necessary characters.
            string s = value.Replace("\\", @"\\").Replace("\r", @"\r").Replace("\n", @"\n").Replace("\t", @"\t");
            // If the value contains a double quote, single quotes delimit it and the double quotes
            // stay unescaped. Only when both kinds occur are single quotes escaped. Example: He
            // said "it's" prints as 'He said "it\'s"'.
            if (value.Contains("\""))
            {
                if (value.Contains("'"))
                {
                    // If the string contains both quote characters,
                    // escape the single quote.
                    s = s.Replace("'", "\\'");
                }
                quote = '\'';
            }
            return string.Format("{0}{1}{2}", quote, s, quote);
        }

        /// <summary>
        /// Convert string to verbatim string literal node Image.
        /// </summary>
        static string ToVerbatimStringLiteral(string value)
        {
            string s;
            char quote, end;

            // Picks the first delimiter whose opening mark is not in the value: ", then ', then
            // curly double quotes, then curly single quotes.
            if (!value.Contains("\""))
            {
                quote = '"';
                end = '"';
            }
            else if (!value.Contains("'"))
            {
                quote = '\'';
                end = '\'';
            }
            else if (!value.Contains("“"))
            {
                quote = '“';
                end = '”';
            }
            else if (!value.Contains("‘"))
            {
                quote = '‘';
                end = '’';
            }
            else
            {
                // whew! give up -- just convert to regular string
                return ToStringLiteral(value);
            }
            // The value goes between "@" plus the opening mark and the closing mark with no
            // escaping, so backslashes and line breaks stay literal, e.g. C:\temp prints as
            // @"C:\temp".
            s = string.Concat("@", quote, value, end);
            return s;
        }
    }
}
