/*
 * Turns an expression string into a typed ITypeValue tree using a hand-written tokenizer and a
 * recursive-descent parser. Parse wraps the text in a StringReader and calls ParseInternal. Each
 * precedence level calls the next tighter one: ??, OR, AND, '|', '^', '&', equality, relational
 * and IN, additive, multiplicative, unary, then ParsePrimary. Each level checks operand types
 * before wrapping the operands in operator nodes. All methods share the reader and an int c,
 * passed by reference, which holds the next unread character or -1 at end; every parse method also
 * returns, through t, the first token it did not consume. Errors and warnings go to the
 * ParserStatus, and fields and functions are looked up through the IResolver; a failed branch
 * returns null up the chain, while exceeding MaximumCallDepth throws instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;

using SaaS.Shared;

namespace DataLayer.SimpleParser
{
    /// <summary>
    /// Parses a  expression and turns it into a strong typed ITypeValue object that can be 
    /// used to retrieve type strong values.
    /// </summary>
    [Serializable()]
    public sealed class Parser
    {
        /// <summary>
        /// Each Parse call builds a fresh instance, so one parser reads exactly one expression, and
        /// the three fields are shared by all instance methods for that run.
        /// </summary>
        private Parser(TextReader reader, IResolver resolver, ParserStatus status)
        {
            _Reader = reader;
            _Resolver = resolver;
            _Status = status;
        }

        /// <summary>
        /// Parses a string expression.
        /// </summary>
        /// <param name="expression">A string expression to parse.</param>
        /// <param name="resolver">The resolver to use to resolve fields.</param>
        /// <param name="status">The status object to track errors and warnings.</param>
        /// <returns>A strong typed ITypeValue that can be used to return type strong values.</returns>
        public static ITypeValue Parse(string expression, IResolver resolver, ParserStatus status)
        {
            // A null status leaves nowhere to report errors, so the call returns null silently;
            // the null-conditional call below reports only when a status exists but the expression
            // is null or empty.
            if (String.IsNullOrEmpty(expression) || status == null)
            {
                status?.AddError(S._S("Empty expression."));
                return null;
            }
            // A missing resolver is replaced by a default Resolver, so later field and function
            // lookups always have an object to call.
            if (resolver == null)
                resolver = new Resolver();

            // Only the error list is cleared, so errors from an earlier parse with the same status
            // object do not carry into this one; warnings are kept.
            status.ErrorMessages.Clear();

            Token t;
            StringReader reader = new StringReader(expression);
            // c starts at -1, which makes SkipSpaceAndComments read the first character before the
            // first token is formed.
            int c = -1;
            ITypeValue result = new Parser(reader, resolver, status).ParseInternal(out t, ref c, 0);
            // Parsing stops at the first token no rule can use, so anything other than End left in
            // t is trailing input. For example '1 2' parses the literal 1, leaves the literal 2 in
            // t, and is rejected here.
            if (result != null && t != null && t.Kind != TokenKind.End)
            {
                status.AddError(S._S("Unexpected input: {0}.", t.Image));
                result = null;
            }
            // Some inputs yield null without any error, such as '()', which ParsePrimary accepts
            // as an empty group; this branch makes sure a null result always comes with an error
            // message.
            if (result == null && status.Ok())
            {
                status.AddError(S._S("Empty expression."));
            }
            return result;
        }

        /// <summary>
        /// Reads one token, then skips the whitespace and bullet comments after it, so c holds the
        /// next meaningful character. ParsePrimary and ParseRelation look at c directly to see
        /// whether '(' or '[' follows the current token.
        /// </summary>
        private Token Next(ref int c)
        {
            Token t = Next2(_Reader, ref c, _Status);
            // End means the input is exhausted or tokenizing was stopped by an error, so nothing
            // more is read after it.
            if (t != null && t.Kind != TokenKind.End)
            {
                SkipSpaceAndComments(_Reader, ref c);
            }
            return t;
        }

        /// <summary>
        /// Forms one token starting at c and leaves c on the first character after it. It
        /// dispatches on that first character: quotes, operator symbols, single punctuation marks,
        /// words and digits each have their own branch.
        /// </summary>
        private static Token Next2(TextReader reader, ref int c, ParserStatus status)
        {
            SkipSpaceAndComments(reader, ref c);
            switch (c)
            {
                case -1:
                    return new Token() { Kind = TokenKind.End, Image = "end of expression" };
                // Both straight quotes and the left curly quotes open a string literal; reading up
                // to the closing quote is done by TokenReader.ReadQuotedString.
                case '\"':
                case '\'':
                case '\u2018':
                case '\u201C':
                    {
                        string lit = TokenReader.ReadQuotedString(reader, ref c, status);
                        // If the status holds an error after the string is read, an End token is
                        // returned so every parse level stops at once.
                        if (!status.Ok())
                        {
                            return new Token() { Kind = TokenKind.End };
                        }
                        return new Token() { Kind = TokenKind.Literal, Value = lit, Image = lit };
                    }
                // These characters start a possibly multi-character operator, which
                // ReadOperatorToken reads greedily and looks up in _operators.
                case '!':
                case '#':
                case '%':
                case '&':
                case '*':
                case ':':
                case ';':
                case '<':
                case '=':
                case '>':
                case '?':
                case '@':
                case '^':
                case '|':
                case '~':
                case '$':
                case '/':
                    return ReadOperatorToken(reader, ref c);
                // Plus and minus are read here rather than through ReadOperatorToken, so they
                // never merge with following symbols; '+=' becomes Plus followed by an '='
                // operator token.
                case '+':
                    c = reader.Read();
                    return new Token() { Kind = TokenKind.Plus, Image = "+" };
                case '-':
                    c = reader.Read();
                    // '->' becomes an Arrow token; no parse method accepts Arrow, so it ends the
                    // parse as unexpected input.
                    if (c == '>')
                    {
                        c = reader.Read();
                        return new Token() { Kind = TokenKind.Arrow, Image = "->" };
                    }
                    return new Token() { Kind = TokenKind.Minus, Image = "-" };
                case '.':
                    // A period followed by a digit, as in '.5', starts a number; otherwise it is a
                    // lone Period token, which no parse method accepts.
                    if (char.IsDigit((char)reader.Peek()))
                    {
                        return ReadNumberToken(reader, ref c, status);
                    }
                    c = reader.Read();
                    return new Token() { Kind = TokenKind.Period, Image = "." };
                case '(':
                    c = reader.Read();
                    return new Token() { Kind = TokenKind.LParen, Image = "(" };
                case ')':
                    c = reader.Read();
                    return new Token() { Kind = TokenKind.RParen, Image = ")" };
                case '[':
                    c = reader.Read();
                    return new Token() { Kind = TokenKind.LBracket, Image = "[" };
                case ']':
                    c = reader.Read();
                    return new Token() { Kind = TokenKind.RBracket, Image = "]" };
                case ',':
                    c = reader.Read();
                    return new Token() { Kind = TokenKind.Comma, Image = "," };
                default:
                    // Words start with a letter or underscore, and ReadWord also accepts
                    // underscores inside them. Keywords are matched after upper-casing, so 'and',
                    // 'And' and 'AND' are the same token.
                    if (char.IsLetter((char)c) || c == '_')
                    {
                        string id = TokenReader.ReadWord(reader, ref c, "_");
                        Token t = new Token();
                        t.Image = id;
                        switch (id.ToUpper())
                        {
                            case "AND":
                                t.Kind = TokenKind.And;
                                break;
                            case "CASE":
                                t.Kind = TokenKind.Case;
                                break;
                            case "WHEN":
                                t.Kind = TokenKind.When;
                                break;
                            case "OR":
                                t.Kind = TokenKind.Or;
                                break;
                            case "NOT":
                                t.Kind = TokenKind.Not;
                                break;
                            // NULL, TRUE and FALSE become literals; ParsePrimary later turns the
                            // null Value of NULL into ConstantValue<DBNull>.NullValue.
                            case "NULL":
                                t.Kind = TokenKind.Literal;
                                t.Value = null;
                                break;
                            case "TRUE":
                                t.Kind = TokenKind.Literal;
                                t.Value = true;
                                break;
                            case "FALSE":
                                t.Kind = TokenKind.Literal;
                                t.Value = false;
                                break;
                            case "IN":
                                t.Kind = TokenKind.In;
                                break;
                            // CONSTRAINS, WHERE and OBJECT, like CASE and WHEN above, get keyword
                            // kinds that no parse method accepts. These words therefore never
                            // reach the resolver as variable names, and using one ends the parse
                            // with an unexpected-input error.
                            case "CONSTRAINS":
                                t.Kind = TokenKind.Constrains;
                                break;
                            case "IF":
                                t.Kind = TokenKind.If;
                                break;
                            case "THEN":
                                t.Kind = TokenKind.Then;
                                break;
                            case "ELSE":
                                t.Kind = TokenKind.Else;
                                break;
                            case "WHERE":                            
                                t.Kind = TokenKind.Where;
                                break;
                            case "OBJECT":
                                t.Kind = TokenKind.Object;
                                break;
                            default:
                                TokenReader.SkipSpace(reader, ref c);
                                // Any other word is an identifier, and its text is kept in Value
                                // for the resolver lookup in ParsePrimary.
                                t.Kind = TokenKind.Identifier;
                                t.Value = id;
                                break;
                        }
                        return t;
                    }
                    else if (char.IsDigit((char)c))
                    {
                        // Digits start a number. '-' is handled earlier in the switch, so a
                        // negative constant such as '-5' is parsed as UnaryMinus over the literal
                        // 5.
                        return ReadNumberToken(reader, ref c, status);
                    }
                    break;
            }
            // Characters that no branch accepts, such as '{' or a backtick, end up here; an End
            // token is returned so the parse stops after the error is recorded.
            status.AddError(S._S("Unexpected character '{0}'", (char)c));
            return new Token() { Kind = TokenKind.End, Image = "end of expression" };
        }

        /// <summary>
        /// Skips whitespace and bullet comments. A comment starts with one of the listed bullet
        /// characters and runs to the end of the line, to the same bullet character again, or to
        /// the end of input. For example, with a bullet, 'note', the same bullet and then ' x', the
        /// inner loop stops on the second bullet, one more read takes the space, and the next pass
        /// skips it, leaving c on 'x'.
        /// </summary>
        private static void SkipSpaceAndComments(TextReader reader, ref int c)
        {
            // -1 here is the starting state from Parse, so the first character is read; at end of
            // input Read keeps returning -1, so a second read does no harm.
            if (c < 0)
                c = reader.Read();
            for (; ; )
            {
                TokenReader.SkipSpace(reader, ref c);
                switch (c)
                {
                    case '\u2022':
                    case '\u2023':
                    case '\u2043':
                    case '\u25C6':
                    case '\u25C7':
                    case '\u25E6':
                        int beginci = c;
                        do
                        {
                            c = reader.Read();
                        }
                        while (c != '\n' && c != beginci && c != -1);
                        // Steps past the terminating newline or bullet; the outer loop then
                        // repeats, so several comments in a row are all skipped.
                        c = reader.Read();
                        break;

                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// Characters that may follow the first character of an operator. '!', '~', '+' and '-' are
        /// not in this set, so '!!' reads as two '!' tokens and '&lt;-' reads as '&lt;' followed by
        /// '-'.
        /// </summary>
        static private string _operContinuationChars = "#$%&*/:;<=>?@^|";
        /// <summary>
        /// Reads the longest run of operator characters and looks it up as a whole, so '&lt;=' is
        /// one token. A run not in _operators, such as a single '=' or '=&gt;', becomes
        /// UnknownOperator; no parse level consumes that kind, so it ends as unexpected input, and
        /// equality must be written '=='.
        /// </summary>
        private static Token ReadOperatorToken(TextReader reader, ref int c)
        {
            string id = null;
            do
            {
                id += ((char)c).ToString();
                c = reader.Read();
            } while (_operContinuationChars.Contains((char)c));

            TokenKind kind;
            if (!_operators.TryGetValue(id, out kind))
            {
                kind = TokenKind.UnknownOperator;
            }
            return new Token() { Kind = kind, Value = id, Image = id };
        }

        /// <summary>
        /// Maps operator spellings to token kinds. '&lt;&gt;' and '!=' both mean NotEqual, and
        /// '&amp;&amp;', '||' and '!' share kinds with the AND, OR and NOT keywords, so the two
        /// forms parse identically.
        /// </summary>
        private static Dictionary<string, TokenKind> _operators = new Dictionary<string, TokenKind>
        {
            { "+", TokenKind.Plus },
            { "-", TokenKind.Minus },
            { "*", TokenKind.Mult },
            { "/", TokenKind.Div },
            { "%", TokenKind.Mod },
            { "&", TokenKind.BitwiseAnd },
            { "&&", TokenKind.And },
            { "|", TokenKind.BitwiseOr },
            { "||", TokenKind.Or },
            { "==", TokenKind.Equal },
            { "<", TokenKind.Less },
            { "<=", TokenKind.LessOrEqual },
            { "<>", TokenKind.NotEqual },
            { "<<", TokenKind.LeftShift },
            { "^", TokenKind.BitwiseXor },
            { "~", TokenKind.Complement },
            { "!", TokenKind.Not },
            { "!=", TokenKind.NotEqual },
            { ">", TokenKind.Greater },
            { ">=", TokenKind.GreaterOrEqual },
            { ">>", TokenKind.RightShift },
            { "??", TokenKind.DoubleQuestion }
        };

        /// <summary>
        /// Converts the text from TokenReader.ReadNumber into a literal token. Decimal-point or
        /// exponent forms become double, and integers become int when they fit and long otherwise:
        /// '42' gives int 42 and '3000000000' gives a long. When parsing fails, an error is
        /// recorded and the value stays int 0.
        /// </summary>
        private static Token ReadNumberToken(TextReader reader, ref int c, ParserStatus status)
        {
            bool isDouble = false, isHex = false;
            string image = TokenReader.ReadNumber(reader, ref c, ref isDouble, ref isHex);
            object v = 0;
            if (isDouble)
            {
                const NumberStyles style = NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowLeadingSign;
                try
                {
                    v = Double.Parse(image, style, CultureInfo.InvariantCulture);
                }
                catch (OverflowException)
                {
                    status.AddError(S._S("Floating point constant {0} is too large or too small for a double.", image));
                }
                catch (FormatException)
                {
                    status.AddError(S._S("Invalid floating point constant {0}.", image));
                }
            }
            else
            {
                long iv = 0;
                try
                {
                    if (isHex)
                    {
                        // The first two characters of the image, the hex prefix, are dropped
                        // because AllowHexSpecifier accepts bare hex digits only.
                        iv = long.Parse(image.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        iv = long.Parse(image, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                    }
                }
                catch (OverflowException)
                {
                    status.AddError(S._S(isHex ? "Hexidecimal integer constant {0} is too large for a 64-bit integer" : "Integer constant {0} is too large for a 64-bit integer", image));
                }
                catch (FormatException)
                {
                    status.AddError(S._S(isHex ? "Invalid hexidecimal integer constant {0}" : "Invalid integer constant {0}", image));
                }

                // Values within int range are stored as int and others as long; a failed parse
                // also lands here with iv still 0, which gives int 0.
                if (int.MinValue <= iv && iv <= int.MaxValue)
                {
                    v = (int)iv;
                }
                else
                {
                    v = iv;
                }
            }
            return new Token() { Kind = TokenKind.Literal, Value = v, Image = image };
        }

        private bool TrackError(bool isError, Type valueType, Type expected)
        {
            if(isError)
            {
                _Status.AddError(S._S("Type mismatch: '{1}' is not convertible to '{0}'.", expected.Name, valueType.Name));
            }
            return isError;
        }

        private bool CheckType(Type valueType, Type expected)
        {
            if (valueType != expected)
            {
                _Status.AddError(S._S("Type mismatch: '{1}' is not convertible to '{0}'.", expected.Name, valueType.Name));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each of the Is... helpers below records a type-mismatch error and returns false when its
        /// check fails. Callers chain them with &amp;&amp; after a null test, so only the first
        /// failing operand is reported.
        /// </summary>
        private bool IsBooleanType(Type type)
        {
            if (type != typeof(bool))
            {
                _Status.AddError(S._S("Type mismatch: Boolean value expected. Value type is '{0}'.", type.Name));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Whether a type counts as integer or numeric is decided by ExpressionUtility from the
        /// TypeCode of the value type.
        /// </summary>
        private bool IsIntegerType(Type type)
        {
            if (!ExpressionUtility.IsInteger(Type.GetTypeCode(type)))
            {
                _Status.AddError(S._S("Type mismatch: Integer value expected. Value type is '{0}'.", type.Name));
                return false;
            }
            return true;
        }

        private bool IsNumericType(Type type)
        {
            if (!ExpressionUtility.IsNumeric(Type.GetTypeCode(type)))
            {
                _Status.AddError(S._S("Type mismatch: Numeric value expected. Value type is '{0}'.", type.Name));
                return false;
            }
            return true;
        }

        private bool IsEquatableType(Type left, Type right)
        {
            if (!ExpressionUtility.IsEquatable(left, right))
            {
                _Status.AddError(S._S("Type mismatch: Can not check equality of '{0}' with '{1}'.", left.Name, right.Name));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Used by IF: the THEN and ELSE types must have an assignment type according to
        /// ExpressionUtility.GetAssignType, and a null answer means they have none.
        /// </summary>
        private bool IsAssignableType(Type left, Type right)
        {
            if (null == ExpressionUtility.GetAssignType(left, right))
            {
                _Status.AddError(S._S("Type mismatch: '{1}' cann't be assigned to '{0}'.", left.Name, right.Name));
                return false;
            }
            return true;
        }

        private bool IsComparableType(Type left, Type right)
        {
            if (!ExpressionUtility.IsComparable(left, right))
            {
                _Status.AddError(S._S("Type mismatch: Can not compare '{0}' with '{1}'.", left.Name, right.Name));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Lowest precedence level, the ?? operator, and the entry point for every full
        /// sub-expression: parenthesised groups, list items, function arguments and IF parts. On
        /// return t holds the first token not consumed. Chains are left-associative, so 'a ?? b ??
        /// c' builds (a ?? b) ?? c.
        /// </summary>
        private ITypeValue ParseInternal(out Token t, ref int c, int callDepth)
        {
            // Every level increments its own copy of callDepth, so one parenthesised group costs
            // twelve levels from here through ParsePrimary. A literal inside 40 parentheses
            // reaches 492, while 41 parentheses pass 500 and throw rather than record an error;
            // each prefix operator adds one more level.
            if (++callDepth > MaximumCallDepth)
                throw ExpressionUtility.CreateDepthExceededException();

            ITypeValue logicalOr = ParseLogicalOr(out t, ref c, callDepth);
            while (logicalOr != null && t.Kind == TokenKind.DoubleQuestion)
            {
                ITypeValue right = ParseLogicalOr(out t, ref c, callDepth);
                if (right == null)
                {
                    logicalOr = null;
                    break;
                }
                else if (ExpressionUtility.AreTypesCompatible(logicalOr.Type, right.Type))
                {
                    logicalOr = new NullCoalesce(logicalOr, right);
                }
                else if (ExpressionUtility.IsNumeric(Type.GetTypeCode(logicalOr.Type)) && ExpressionUtility.IsNumeric(Type.GetTypeCode(right.Type)))
                {
                    logicalOr = new NumericNullCoalesce(logicalOr, right);
                }
                else
                {
                    _Status.AddError(S._S("Type mismatch: '{1}' is not convertible to '{0}'.", logicalOr.Type.Name, right.Type.Name));
                    logicalOr = null;
                    break;
                }
            }
            return logicalOr;
        }

        /// <summary>
        /// OR or '||' level. Both operands must be bool, and the casts to ITypeValue&lt;bool&gt;
        /// depend on that check having passed.
        /// </summary>
        private ITypeValue ParseLogicalOr(out Token t, ref int c, int callDepth)
        {
            if (++callDepth > MaximumCallDepth)
                throw ExpressionUtility.CreateDepthExceededException();

            ITypeValue logicalAnd = ParseLogicalAnd(out t, ref c, callDepth);
            while (logicalAnd != null && t.Kind == TokenKind.Or)
            {
                ITypeValue right = ParseLogicalAnd(out t, ref c, callDepth);
                if (right != null && IsBooleanType(logicalAnd.Type) && IsBooleanType(right.Type))
                {
                    logicalAnd = new LogicalOr((ITypeValue<bool>)logicalAnd, (ITypeValue<bool>)right);
                }
                else
                {
                    logicalAnd = null;
                    break;
                }
            }
            return logicalAnd;
        }

        /// <summary>
        /// AND or '&amp;&amp;' level, built like ParseLogicalOr one level tighter, so 'a OR b AND
        /// c' groups as a OR (b AND c).
        /// </summary>
        private ITypeValue ParseLogicalAnd(out Token t, ref int c, int callDepth)
        {
            if (++callDepth > MaximumCallDepth)
                throw ExpressionUtility.CreateDepthExceededException();

            ITypeValue bitwiseOr = ParseBitwiseOr(out t, ref c, callDepth);
            while (bitwiseOr != null && t.Kind == TokenKind.And)
            {
                ITypeValue right = ParseBitwiseOr(out t, ref c, callDepth);
                if (right != null && IsBooleanType(bitwiseOr.Type) && IsBooleanType(right.Type))
                {
                    bitwiseOr = new LogicalAnd((ITypeValue<bool>)bitwiseOr, (ITypeValue<bool>)right);
                }
                else
                {
                    bitwiseOr = null;
                    break;
                }
            }
            return bitwiseOr;
        }

        /// <summary>
        /// Bitwise '|', '^' and '&amp;' levels, from loosest to tightest, each requiring integer
        /// operands on both sides.
        /// </summary>
        private ITypeValue ParseBitwiseOr(out Token t, ref int c, int callDepth)
        {
            if (++callDepth > MaximumCallDepth)
                throw ExpressionUtility.CreateDepthExceededException();

            ITypeValue bitwiseXor = ParseBitwiseXor(out t, ref c, callDepth);
            while (bitwiseXor != null && t.Kind == TokenKind.BitwiseOr)
            {
                ITypeValue right = ParseBitwiseXor(out t, ref c, callDepth);
                if (right != null && IsIntegerType(bitwiseXor.Type) && IsIntegerType(right.Type))
                {
                    bitwiseXor = new BitwiseOr(bitwiseXor, right, TypeCode.Object);
                }
                else
                {
                    bitwiseXor = null;
                    break;
                }
            }
            return bitwiseXor;
        }

        /// <summary>
        /// '^' sits between '|' and '&amp;', so 'a | b ^ c' groups as a | (b ^ c).
        /// </summary>
        private ITypeValue ParseBitwiseXor(out Token t, ref int c, int callDepth)
        {
            if (++callDepth > MaximumCallDepth)
                throw ExpressionUtility.CreateDepthExceededException();

            ITypeValue bitwiseAnd = ParseBitwiseAnd(out t, ref c, callDepth);
            while (bitwiseAnd != null && t.Kind == TokenKind.BitwiseXor)
            {
                ITypeValue right = ParseBitwiseAnd(out t, ref c, callDepth);
                if (right != null && IsIntegerType(bitwiseAnd.Type) && IsIntegerType(right.Type))
                {
                    bitwiseAnd = new BitwiseXor(bitwiseAnd, right, TypeCode.Object);
                }
                else
                {
                    bitwiseAnd = null;
                    break;
                }
            }
            return bitwiseAnd;
        }

        /// <summary>
        /// '&amp;' binds looser than equality, so 'a &amp; b == c' groups as a &amp; (b == c).
        /// </summary>
        private ITypeValue ParseBitwiseAnd(out Token t, ref int c, int callDepth)
        {
            if (++callDepth > MaximumCallDepth)
                throw ExpressionUtility.CreateDepthExceededException();

            ITypeValue equality = ParseEquality(out t, ref c, callDepth);
            while (equality != null && t.Kind == TokenKind.BitwiseAnd)
            {
                ITypeValue right = ParseEquality(out t, ref c, callDepth);
                if (right != null && IsIntegerType(equality.Type) && IsIntegerType(right.Type))
                {
                    equality = new BitwiseAnd(equality, right, TypeCode.Object);
                }
                else
                {
                    equality = null;
                    break;
                }
            }
            return equality;
        }

        /// <summary>
        /// '==' and '!=' or '&lt;&gt;' level. The operator kind is saved before ParseRelation
        /// overwrites t with the token after the right operand.
        /// </summary>
        private ITypeValue ParseEquality(out Token t, ref int c, int callDepth)
        {
            if (++callDepth > MaximumCallDepth)
                throw ExpressionUtility.CreateDepthExceededException();

            ITypeValue relational = ParseRelation(out t, ref c, callDepth);
            while (relational != null && (t.Kind == TokenKind.Equal || t.Kind == TokenKind.NotEqual))
            {
                TokenKind kind = t.Kind;
                ITypeValue right = ParseRelation(out t, ref c, callDepth);
                if (right != null && IsEquatableType(relational.Type, right.Type))
                    relational = kind == TokenKind.Equal ? (ITypeValue)new Equality(relational, right) : new Inequality(relational, right);
                else
                {
                    relational = null;
                    break;
                }
            }
            return relational;
        }

        /// <summary>
        /// Relational, IN and NOT IN level. Each pass maps the lookahead token to an operator type,
        /// and the loop ends at the first token that is not one, leaving that token in t. A second
        /// operator in a row, as in 'a &lt; b &lt; c', still parses left to right but adds a
        /// warning.
        /// </summary>
        private ITypeValue ParseRelation(out Token t, ref int c, int callDepth)
        {
            if (++callDepth > MaximumCallDepth)
                throw ExpressionUtility.CreateDepthExceededException();

            ITypeValue sum = ParseSum(out t, ref c, callDepth);
            Token prevOper = null;
            while (sum != null)
            {
                Type type = null;
                bool isSetOp = false;
                // tok keeps the operator token because the NOT branch advances t to the IN that
                // follows it.
                var tok = t;
                switch (t.Kind)
                {
                    case TokenKind.Less:
                        type = typeof(LessThan); break;
                    case TokenKind.LessOrEqual:
                        type = typeof(LessThanOrEqualTo); break;
                    case TokenKind.Greater:
                        type = typeof(GreaterThan); break;
                    case TokenKind.GreaterOrEqual:
                        type = typeof(GreaterThanOrEqualTo); break;
                    case TokenKind.In:
                        type = typeof(In); isSetOp = true; break;
                    // NOT in this position can only start NOT IN; anything else after it fails the
                    // parse here.
                    case TokenKind.Not:
                        var notTok = t;
                        t = Next(ref c);
                        if (t.Kind == TokenKind.In)
                        {
                            type = typeof(NotIn);
                            isSetOp = true;
                        }
                        else
                        {
                            _Status.AddError(S._S("IN expected after {0}", notTok.Image));
                            return null;
                        }
                        break;
                }

                if (type == null)
                    break;

                if (prevOper != null)
                {
                    _Status.AddWarning(S._S("The relational operators {0} and {1} cannot be used consecutively.   Please add parenthesis to make the execution order clear.", prevOper.Image, t.Image));
                }
                prevOper = tok;

                // c is the character right after IN, with whitespace already skipped by Next, so
                // the set must open with '(' for a list of values or '[' for integer ranges.
                if (isSetOp && c != '(' && c != '[')
                {
                    _Status.AddError(S._S("'(' or '[' expected at beginning of set expression following IN or NOT IN."));
                    return null;
                }

                // '[' sets hold integer ranges and need a numeric left operand. The loop continues
                // with t already past the closing ']'.
                if (isSetOp && c == '[')
                {
                    Range[] ranges = ParseSetOfRange(out t, ref c, callDepth);
                    if (IsNumericType(sum.Type) && ranges != null)
                    {
                        if (tok.Kind != TokenKind.In)
                            sum = new NotInRange(sum, ranges);
                        else sum = new InRange(sum, ranges);
                    }
                    else sum = null;
                    continue;
                }

                ITypeValue right = ParseSum(out t, ref c, callDepth);
                if (right == null)
                {
                    sum = null;
                    break;
                }
                // A single value after IN, as in 'x IN (5)', has no list around it, so it is
                // wrapped in a one-element array; In and NotIn then receive an array unless the
                // right side is DBNull-typed.
                if (isSetOp && right.Type != typeof(ITypeValue[]) && right.Type != typeof(DBNull))
                {
                    right = new ConstantValue<ITypeValue[]>(new ITypeValue[] { right });
                }

                // A DBNull-typed operand on either side folds the whole comparison into the
                // constant false instead of building a node. This holds for '<', IN and NOT IN
                // alike.
                if (sum.Type == typeof(DBNull) || right.Type == typeof(DBNull))
                {
                    sum = new ConstantValue<bool>(false);
                }
                else
                {
                    // Set operators skip the comparability check. The chosen operator type is then
                    // created through reflection, with the two operands as constructor arguments.
                    if (!isSetOp && !IsComparableType(sum.Type, right.Type))
                        return null;

                    sum = (ITypeValue)Activator.CreateInstance(type, new object[] { sum, right });
                }
            }
            return sum;
        }

        /// <summary>
        /// '+' and '-' level. Both operands must be numeric, and the kind is saved before
        /// ParseProduct overwrites t. The loop makes it left-associative, so '10 - 3 - 2' builds
        /// (10 - 3) - 2.
        /// </summary>
        private ITypeValue ParseSum(out Token t, ref int c, int callDepth)
        {
            if (++callDepth > MaximumCallDepth)
                throw ExpressionUtility.CreateDepthExceededException();

            ITypeValue product = ParseProduct(out t, ref c, callDepth);
            while (product != null && (t.Kind == TokenKind.Plus || t.Kind == TokenKind.Minus))
            {
                TokenKind kind = t.Kind;
                ITypeValue right = ParseProduct(out t, ref c, callDepth);
                if (right != null && IsNumericType(product.Type) && IsNumericType(right.Type))
                    product = kind == TokenKind.Plus ? (ITypeValue)new Addition(product, right, TypeCode.Object) : new Subtraction(product, right, TypeCode.Object);
                else
                {
                    product = null;
                    break;
                }
            }
            return product;
        }

        /// <summary>
        /// '*', '/' and '%' level, with the same numeric rule and left-to-right grouping as
        /// ParseSum.
        /// </summary>
        private ITypeValue ParseProduct(out Token t, ref int c, int callDepth)
        {
            if (++callDepth > MaximumCallDepth)
                throw ExpressionUtility.CreateDepthExceededException();

            ITypeValue unary = ParseUnary(out t, ref c, callDepth);
            while (unary != null && (t.Kind == TokenKind.Mult || t.Kind == TokenKind.Mod || t.Kind == TokenKind.Div))
            {
                TokenKind kind = t.Kind;
                ITypeValue right = ParseUnary(out t, ref c, callDepth);
                if (right != null && IsNumericType(unary.Type) && IsNumericType(right.Type))
                {
                    if (kind == TokenKind.Mult)
                        unary = new Multiplication(unary, right, TypeCode.Object);
                    else if (kind == TokenKind.Div)
                        unary = new Division(unary, right, TypeCode.Object);
                    else if (kind == TokenKind.Mod)
                        unary = new Modulus(unary, right, TypeCode.Object);
                }
                else
                {
                    unary = null;
                    break;
                }
            }
            return unary;
        }

        /// <summary>
        /// Reads the next token itself; this is where the first token of every operand is consumed.
        /// Prefix '-', '+', NOT or '!', and '~' apply recursively, so '- -5' gives
        /// UnaryMinus(UnaryMinus(5)); a leading '+' only checks that its operand is numeric.
        /// Because NOT binds here, 'NOT x IN (1)' negates x alone and requires x to be bool.
        /// </summary>
        private ITypeValue ParseUnary(out Token t, ref int c, int callDepth)
        {
            if (++callDepth > MaximumCallDepth)
                throw ExpressionUtility.CreateDepthExceededException();

            ITypeValue primaryValue;
            t = Next(ref c);
            switch (t.Kind)
            {
                case TokenKind.Minus:
                    ITypeValue v = ParseUnary(out t, ref c, callDepth);
                    if (v == null || !IsNumericType(v.Type))
                        primaryValue = null;
                    else
                        primaryValue = new UnaryMinus(v);
                    break;
                case TokenKind.Plus:
                    v = ParseUnary(out t, ref c, callDepth);
                    if (v == null || !IsNumericType(v.Type))
                        primaryValue = null;
                    else primaryValue = v;
                    break;
                case TokenKind.Not:
                    v = ParseUnary(out t, ref c, callDepth);
                    if (v == null || !IsBooleanType(v.Type))
                        primaryValue = null;
                    else
                        primaryValue = new LogicalNot((ITypeValue<bool>)v);
                    break;
                case TokenKind.Complement:
                    v = ParseUnary(out t, ref c, callDepth);
                    if (v == null || !IsIntegerType(v.Type))
                        primaryValue = null;
                    else
                        primaryValue = new BitwiseComplement(v);
                    break;
                default:
                    primaryValue = ParsePrimary(ref t, ref c, callDepth);
                    break;
            }
            return primaryValue;
        }

        /// <summary>
        /// Builds the operand for the token already in t and advances past the tokens it uses,
        /// leaving the next lookahead in t.
        /// </summary>
        private ITypeValue ParsePrimary(ref Token t, ref int c, int callDepth)
        {
            if (++callDepth > MaximumCallDepth)
                throw ExpressionUtility.CreateDepthExceededException();

            ITypeValue sum;
            switch (t.Kind)
            {
                case TokenKind.Literal:
                    // The null value of a NULL literal becomes the shared DBNull constant; other
                    // literal values are wrapped by ExpressionUtility.ToExpressionValue.
                    sum = t.Value == null ? ConstantValue<DBNull>.NullValue : ExpressionUtility.ToExpressionValue(t.Value);
                    t = Next(ref c);
                    break;
                // t is not advanced, so the enclosing group or call sees the ')' and closes
                // normally; '()' thus yields null without an error of its own.
                case TokenKind.RParen:
					/* Allow () as empty paren to simplify UI generation */
                    sum = null;
                    break;
                case TokenKind.LParen:
                    /* nested expression */
                    sum = ParseInternal(out t, ref c, callDepth);
                    if (t.Kind == TokenKind.RParen)
                    {
                        t = Next(ref c);
                    }
                    else if (t.Kind == TokenKind.Comma) /* has to be a list */
                    {
                        // Each comma-separated item is a full sub-expression; '(1, 2, 3)' becomes
                        // a ConstantValue holding an ITypeValue array of three constants, the list
                        // form that IN consumes.
                        List<ITypeValue> list = new List<ITypeValue>();
                        do
                        {
                            list.Add(sum);
                            sum = ParseInternal(out t, ref c, callDepth);
                        } while (t.Kind == TokenKind.Comma);
                        list.Add(sum);
                        sum = new ConstantValue<ITypeValue[]>(list.ToArray());

                        if (t.Kind == TokenKind.RParen)
                        {
                            t = Next(ref c);
                        }
                        else
                        {
                            _Status.AddError(S._S("Missing ')'"));
                        }
                    }
                    else
                    {
                        _Status.AddError(S._S("Missing ')'"));
                    }
                    break;
                case TokenKind.Identifier:
                    // A name followed by '(' is a function call. Whitespace between the name and
                    // '(' is allowed because Next has already skipped past it in c. Otherwise the
                    // name is looked up as a field.
                    string name = t.Value as string;

                    if (c == '(')
                    {
                        // Consumes the '(' token; the loop then parses arguments for as long as
                        // each one is followed by a comma.
                        t = Next(ref c);
                        List<ITypeValue> args = new List<ITypeValue>();
                        ITypeValue value;
                        // An empty argument list works because ParseInternal returns null on ')'
                        // and leaves t at RParen, so 'f()' calls GetFunctionValue with no
                        // arguments.
                        while ((value = ParseInternal(out t, ref c, callDepth)) != null && t.Kind == TokenKind.Comma)
                        {
                            args.Add(value);
                        }
                        if (t.Kind != TokenKind.RParen)
                        {
                            sum = null;
                            _Status.AddError(S._S("Missing ')'"));
                        }
                        else
                        {
                            if (value != null)
                                args.Add(value);
                            // The resolver builds the function value from the name and the parsed
                            // arguments; a null answer becomes a not-found error.
                            sum = _Resolver.GetFunctionValue(name, args.ToArray());
                            t = Next(ref c);
                            if (sum == null)
                            {
                                _Status.AddError(S._S("Function '{0}' not found.", name));
                            }
                        }
                    }
                    else
                    {
                        // Plain identifiers are looked up as fields; a miss records an error, and
                        // t is advanced past the name either way.
                        sum = _Resolver.GetField(name);
                        if (sum == null)
                        {
                            _Status.AddError(S._S("Variable '{0}' not found.", name));
                        }
                        t = Next(ref c);
                    }
                    break;
                // IF cond THEN a ELSE b. The three parts are full sub-expressions, and a missing
                // THEN or ELSE records an error. The node is built only when all parts parsed, the
                // condition is bool, and the THEN and ELSE types have an assignment type.
                case TokenKind.If:
                    sum = null;
                    ITypeValue condition = ParseInternal(out t, ref c, callDepth);
                    if (t.Kind != TokenKind.Then)
                    {
                        _Status.AddError(S._S("THEN expected"));
                    }
                    else
                    {
                        ITypeValue thenVal = ParseInternal(out t, ref c, callDepth);
                        if (t.Kind != TokenKind.Else)
                        {
                            _Status.AddError(S._S("ELSE expected"));
                        }
                        else
                        {
                            ITypeValue elseVal = ParseInternal(out t, ref c, callDepth);
                            if (condition != null && thenVal != null && elseVal != null && IsBooleanType(condition.Type) && IsAssignableType(thenVal.Type, elseVal.Type))
                                sum = new Conditional(condition, thenVal, elseVal, TypeCode.Object);
                        }
                    }
                    break;
                default:
                    // Reached by tokens that cannot start an operand. For example, in '1 +' the
                    // End token lands here and gives 'Unexpected input: end of expression.'
                    _Status.AddError(S._S("Unexpected input: {0}.", t.Image));
                    sum = null;
                    break;
            }
            return sum;
        }

        /// <summary>
        /// Parses an integer range set such as '[1, 3-5, 10-]' after IN or NOT IN. Each item is a
        /// single integer, 'low-high', 'low-' as the last item, or '-high' as the first item only.
        /// A leading '-' always means an open lower bound, never a negative number.
        /// </summary>
        private Range[] ParseSetOfRange(out Token t, ref int c, int callDepth)
        {
            if (++callDepth > MaximumCallDepth)
                throw ExpressionUtility.CreateDepthExceededException();

            // Consumes the '[' that ParseRelation saw in c.
            t = Next(ref c);
            if (t.Kind != TokenKind.LBracket)
            {
                _Status.AddError(S._S("'[' expected at beginning of set expression following IN or NOT IN."));
                return null;
            }

            List<Range> ranges = new List<Range>();
            t = Next(ref c);
            while (t.Kind != TokenKind.RBracket)
            {
                /* read low value */
                object low;
                // The low bound must be an integer literal; doubles, strings and identifiers are
                // rejected.
                if (t.Kind == TokenKind.Literal && t.Value != null && ExpressionUtility.IsInteger(Type.GetTypeCode(t.Value.GetType())))
                {
                    low = t.Value;
                    t = Next(ref c);
                }
                else if (ranges.Count == 0 && t.Kind == TokenKind.Minus)
                {
                    // A leading '-' on the first item means there is no lower bound; t stays on
                    // the Minus so the dash branch below reads the high bound.
                    low = null;
                    /* low value will be null meaning start at the beginning*/ ;
                }
                else
                {
                    _Status.AddError(S._S("A integer or '-' expected in set of range expression."));
                    return null;
                }

                // A lone integer becomes a one-value range, so '7' gives Range(7, 7).
                if (t.Kind == TokenKind.Comma || t.Kind == TokenKind.RBracket)
                {
                    long single = ((IConvertible)low).ToInt64(null);
                    ranges.Add(new Range(single, single));
                }
                else if (t.Kind == TokenKind.Minus)
                {
                    t = Next(ref c);
                    // 'n-' directly before ']' becomes Range(n, true), '-n' as the first item
                    // becomes Range(n, false), and 'a-b' becomes Range(a, b).
                    if (t.Kind == TokenKind.RBracket && low != null)
                    {
                        ranges.Add(new Range(((IConvertible)low).ToInt64(null), true));
                    }
                    else if (t.Kind == TokenKind.Literal && t.Value != null && ExpressionUtility.IsInteger(Type.GetTypeCode(t.Value.GetType())))
                    {
                        if (low != null)
                            ranges.Add(new Range(((IConvertible)low).ToInt64(null), ((IConvertible)t.Value).ToInt64(null)));
                        else ranges.Add(new Range(((IConvertible)t.Value).ToInt64(null), false));
                        t = Next(ref c);
                    }
                    else
                    {
                        _Status.AddError(S._S("A integer expected in set of range expression."));
                        return null;
                    }
                }

                // Items are separated by commas. After the loop t is advanced past ']', so the
                // caller's lookahead is the token after the set.
                if (t.Kind == TokenKind.Comma)
                {
                    t = Next(ref c);
                }
                else if (t.Kind != TokenKind.RBracket)
                {
                    _Status.AddError(S._S("']' or ',' expected in set of range expression."));
                    return null;
                }
            }
            t = Next(ref c);
            return ranges.ToArray();
        }

        /// <summary>
        /// Token categories used by Next2 and the parse methods; the parser tests only t.Kind to
        /// decide which rule applies.
        /// </summary>
        enum TokenKind
        {
            Literal,
            Identifier,
            End,
            RegularExpression,
            Plus, Minus, Mult, Div,
            Equal, NotEqual, Less, LessOrEqual, Greater, GreaterOrEqual,
            In, Not, Complement, And, BitwiseAnd, Or, BitwiseOr, BitwiseXor, LeftShift, RightShift,
            LParen, RParen, Comma, LBracket, RBracket, Period, Hash, AtSign, Colon, Arrow, Constrains,
            Mod, If, Then, Else, Case, When, Where, Object, Question, DoubleQuestion, DollarSign, UnknownOperator
        }

        /// <summary>
        /// Value holds a literal's value, an identifier's text or an operator's spelling. Image is
        /// the source text used in error messages, or a fixed phrase for End.
        /// </summary>
        class Token
        {
            public TokenKind Kind;
            public object Value;
            public string Image;
        }

        /// <summary>
        /// c always holds a character already taken from _Reader, so the reader's position is one
        /// past c.
        /// </summary>
        TextReader _Reader;
        IResolver _Resolver;
        ParserStatus _Status;

        /// <summary>
        /// Limit checked by every parse method against its incremented call depth; nesting uses it
        /// up at twelve levels per parenthesised group.
        /// </summary>
        private const int MaximumCallDepth = 500;
    }
}
