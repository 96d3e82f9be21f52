/*
 * Splits expression text from a TextReader into tokens, one per call to Next, which the caller
 * drives by passing the current character in c by reference. Next skips spaces, and comments when
 * the status asks for it, then dispatches on that character: quoted and verbatim strings, regex
 * literals, identifiers and reserved words, numbers, and operators. Decorative bullets and
 * superscript digits are skipped. Operator runs go to ReadOperatorToken and numbers to
 * ReadNumberToken, and every path leaves c on the first character after the token. Errors are
 * added to the shared status rather than thrown.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using MetaDataDefinition;
using System.Linq;
using SaaS.Shared;

namespace DataLayer.Expressions
{
	public class ExpressionLexer
	{

		/// <summary>
		/// Pairs a reserved word's spelling with the token kind it produces and, for true and
		/// false, the literal value it carries.
		/// </summary>
		private struct ReservedWordValue
		{
			private TokenKind _kind;
			private object _value;
			private string _image;

			public TokenKind Kind
			{
				get { return _kind; }
			}

			public object Value
			{
				get { return _value; }
			}

			public string Image
			{
				get { return _image; }
			}

			public ReservedWordValue(string image, TokenKind kind, object value = null)
			{
				_image = image;
				_kind = kind;
				_value = value;
			}
		}
		/// <summary>
		/// Each Image must be unique, because ToDictionary throws on a duplicate key when the type
		/// initializes.
		/// </summary>
		private static readonly List<ReservedWordValue> _reservedWordList = new List<ReservedWordValue>() {
			new ReservedWordValue("_", TokenKind.Underscore),
			new ReservedWordValue("after", TokenKind.After),
			new ReservedWordValue("and", TokenKind.And),
			new ReservedWordValue("before", TokenKind.Before),
            new ReservedWordValue("case", TokenKind.Case),
			new ReservedWordValue("constrains", TokenKind.Constrains),
			new ReservedWordValue("during", TokenKind.During),
			new ReservedWordValue("else", TokenKind.Else),
			new ReservedWordValue("false", TokenKind.Literal, false),
			new ReservedWordValue("if", TokenKind.If),
			new ReservedWordValue("in", TokenKind.In),
			new ReservedWordValue("MatchedObject", TokenKind.MatchedObject),
			new ReservedWordValue("context", TokenKind.NamedContext),
			new ReservedWordValue("not", TokenKind.Not),
			new ReservedWordValue("null", TokenKind.Literal),
			new ReservedWordValue("object", TokenKind.Object),
			new ReservedWordValue("or", TokenKind.Or),
			new ReservedWordValue("other", TokenKind.Other),
			new ReservedWordValue("OtherObject", TokenKind.OtherObject),
			new ReservedWordValue("outer", TokenKind.Outer),
			new ReservedWordValue("join", TokenKind.Join),
			new ReservedWordValue("link", TokenKind.Link),
			new ReservedWordValue("parent", TokenKind.Parent),
			new ReservedWordValue("related", TokenKind.Related),
			new ReservedWordValue("then", TokenKind.Then),
			new ReservedWordValue("this", TokenKind.This),
			new ReservedWordValue("top", TokenKind.Top),
			new ReservedWordValue("true", TokenKind.Literal, true),
			new ReservedWordValue("ValidationList", TokenKind.ValidationList),
			new ReservedWordValue("when", TokenKind.When),
			new ReservedWordValue("where", TokenKind.Where)
		};
		/// <summary>
		/// The comparer passed here makes lookups ignore case, so "TRUE" and "Where" match like
		/// "true" and "where".
		/// </summary>
		private static readonly ReadOnlyDictionary<string, ReservedWordValue> _reservedWords
		  = new ReadOnlyDictionary<string, ReservedWordValue>(_reservedWordList.ToDictionary(v => v.Image, v => v), StringComparer.OrdinalIgnoreCase);

		public static bool IsReservedWord(string word)
		{
			return _reservedWords.ContainsKey(word);
		}

		public enum TokenKind
		{
			Literal,
			VerbatimLiteral,
			Identifier,
			End,
			RegularExpression,

			Plus,
			Minus,
			Mult,
			Div,
			Equal,
			NotEqual,
			Less,
			LessOrEqual,
			Greater,
			GreaterOrEqual,
			In,
			Not,
			Complement,
			And,
			BitwiseAnd,
			Or,
			BitwiseOr,
			BitwiseXor,
			LeftShift,
			RightShift,
			LParen,
			RParen,
			Comma,
			LBracket,
			RBracket,
			LBrace,
			RBrace,
			Period,
			Hash,
			AtSign,
			Colon,
			Arrow,
			Constrains,
			Mod,
			If,
			Then,
			Else,
			Case,
			When,
			This,
			Where,
			Object,
			Question,
			DoubleQuestion,
			DollarSign,
			During,
			Before,
			After,
			OtherObject,
			MatchedObject,
			ValidationList,
			Other,
			Self,
			Join,
			Link,
			Top,
			Parent,
			Underscore,
			Outer,
			Related,
			NamedContext,
			UnknownOperator
		}

		/// <summary>
		/// Value holds the parsed literal, string or word, and Image holds the text used in
		/// messages; CurrencyCode, Flags and IsHex are set only by the number and regex paths.
		/// </summary>
		public class Token
		{
			public TokenKind Kind;
			public object Value;
			public string CurrencyCode;
			public string Flags;
			public string Image;
			public bool IsHex;

			public Token(){
			}
		}

		/// <summary>
		/// Characters that may extend an operator after its first character; '+', '-', '!' and '~'
		/// are absent, so "=-" splits into "=" and "-".
		/// </summary>
		private static string _operContinuationChars = "#$%&*/:;<=>?@^|";

		/// <summary>
		/// Both "=" and "==" map to Equal, and both "&lt;&gt;" and "!=" map to NotEqual; a run not
		/// listed here becomes UnknownOperator.
		/// </summary>
		private static readonly ReadOnlyDictionary<string, TokenKind> _operators
		  = new ReadOnlyDictionary<string, TokenKind> {
				{"$", TokenKind.DollarSign},
				{"+", TokenKind.Plus},
				{"-", TokenKind.Minus},
				{"->", TokenKind.Arrow},
				{"#", TokenKind.Hash},
				{"@", TokenKind.AtSign},
				{".", TokenKind.Period},
				{":", TokenKind.Colon},
				{"*", TokenKind.Mult},
				{"/", TokenKind.Div},
				{"%", TokenKind.Mod},
				{"&", TokenKind.BitwiseAnd},
				{"&&", TokenKind.And},
				{"|", TokenKind.BitwiseOr},
				{"||", TokenKind.Or},
				{"=", TokenKind.Equal},
				{"==", TokenKind.Equal},
				{"<", TokenKind.Less},
				{"<=", TokenKind.LessOrEqual},
				{"<>", TokenKind.NotEqual},
				{"<<", TokenKind.LeftShift},
				{"^", TokenKind.BitwiseXor},
				{"~", TokenKind.Complement},
				{"!", TokenKind.Not},
				{"!=", TokenKind.NotEqual},
				{">", TokenKind.Greater},
				{">=", TokenKind.GreaterOrEqual},
				{">>", TokenKind.RightShift},
				{"?", TokenKind.Question},
				{"??", TokenKind.DoubleQuestion},
			};

		/// <summary>
		/// Before the call, c must already hold the current character, for example from a first
		/// reader.Read(). regexOk lets '/' start a regex, and signOk lets a '+' or '-' before a
		/// digit or '.' start a signed number. originalToken lets a word begin with a digit after a
		/// Hash, and allowNewLine permits line breaks in quoted strings.
		/// considerPeriodDcolonAsOperator makes ':' join the operator run.
		/// </summary>
		public static Token Next(TextReader reader, ref int c,
		  ExpressionStatus.Status status, bool regexOk = false, bool signOk = false, Token originalToken = null,
		  bool allowNewLine = false, bool considerPeriodDcolonAsOperator = false)
		{
			if (status.IgnoreComments)
				TokenReader.SkipSpaceAndComments(reader, ref c, status);
			else
				TokenReader.SkipSpace(reader, ref c);

			// A value of -1 means the reader is exhausted; the End token is also used as the
			// result of several error paths.
			if (c == -1)
				return new Token { Kind = ExpressionLexer.TokenKind.End, Image = "end of expression" };

			switch (c) {
			  case '"': case '“':
			  case '\'': case '‘':
				var str = TokenReader.ReadQuotedString(reader, ref c, status);
				// A quoted string that spans lines is reported but still returned, so tokenizing
				// can go on.
				if (!allowNewLine && str.IndexOf('\n') >= 0)
					status.AddParseError(reader, S._S("A line break is not allowed in the text <code>{0}</code> here.", str));
				return new Token {Kind = TokenKind.Literal, Value = str, Image = str};
			  case '@':
				var verbatim = TokenReader.ReadVerbatimString(reader, ref c, status, false);
				return new Token {Kind = TokenKind.VerbatimLiteral, Value = verbatim, Image = verbatim};
			  case '!':
				// "!$" gives a Not token with the dollar sign consumed; any other '!' goes through
				// the operator run, so "!=" becomes NotEqual.
				if (reader.Peek() == '$') {
					c = reader.Read();
					return new Token {Kind = TokenKind.Not, Image = "!", Value="!", IsHex=false};
				}
				else
				  return ReadOperatorToken(reader, ref c);
			  // This guarded case is tried before the ':' in the list below, so a colon stands
			  // alone unless the flag is set. With the flag, "::" is read as a single run.
			  case ':' when !considerPeriodDcolonAsOperator:
				c = reader.Read();
				return new Token { Kind = TokenKind.Colon, Value = ":", Image = ":" };
			  case '#': case '$': case '%': case '&':
			  case '*': case ':': case ';':
			  case '<': case '=': case '>': case '?':
			  case '^': case '|': case '~':
				return ReadOperatorToken(reader, ref c);
			  case '/':
				if (regexOk) {
					string flags = null;
					var regex = TokenReader.ReadRegexLiteral(reader, ref c, status, ref flags);
					// On a regex error the End token has no Image, unlike the other End tokens.
					if (!status.Ok())
						return new Token { Kind = TokenKind.End };
					return new Token { Kind = TokenKind.RegularExpression, Value = regex, Flags = flags,
						Image = string.Format("/{0}/{1}", regex, flags) };
				}
				return ReadOperatorToken(reader, ref c);
			  case '`':
				c = reader.Read();
				var quoted = TokenReader.ReadWord(reader, ref c, "_$-");
				// A missing closing backquote is reported, but the word read so far is still
				// returned as an identifier.
				if (c != '`')
					status.AddParseError(reader, S._S("Quoted identifier <code>{0}</code> must end with a backquote rather than <code>{1}</code>.",
						quoted, (char)c));
				else
					c = reader.Read();
				return new Token { Kind = TokenKind.Identifier, Value = quoted, Image = quoted };
			  case '+':
				// With signOk, "+5" or "+.5" becomes one literal; c stays on the sign, so the
				// number text keeps it.
				if (signOk) {
					var nextChar = reader.Peek();
					if (char.IsDigit((char)nextChar) || nextChar == '.')
					  return ReadNumberToken(reader, ref c, status);
				}
				c = reader.Read();
				return new Token { Kind = TokenKind.Plus, Image = "+" };
			  case '-':
				var ch = reader.Peek();
				// "->" is always Arrow, whatever signOk says, so "->5" is never read as a negative
				// number.
				if(ch == '>') {
					reader.Read();
					c = reader.Read();
					return new Token {Kind = TokenKind.Arrow, Image = "->"};
				}
				if (signOk) {
					if (char.IsDigit((char)ch) || ch == '.')
					  return ReadNumberToken(reader, ref c, status);
				}
				c = reader.Read();
				return new Token { Kind = TokenKind.Minus, Image = "-" };
			  case '(':
				c = reader.Read();
				return new Token { Kind = TokenKind.LParen, Image = "(" };
			  case ')':
				c = reader.Read();
				return new Token { Kind = TokenKind.RParen, Image = ")" };
			  case '[':
				c = reader.Read();
				return new Token { Kind = TokenKind.LBracket, Image = "[" };
			  case ']':
				c = reader.Read();
				return new Token { Kind = TokenKind.RBracket, Image = "]" };
			  case ',':
				c = reader.Read();
				return new Token { Kind = TokenKind.Comma, Image = "," };
			  case '.':
				// A period followed by a digit starts a number such as ".5"; otherwise it is
				// member access.
				if (char.IsDigit((char)reader.Peek()))
					return ReadNumberToken(reader, ref c, status);
				else {
					c = reader.Read();
					return new Token { Kind = TokenKind.Period, Image = "." };
				}
			  case '•':
			  case '◦':
			  case '‣':
			  case '⁃':
			  case '◆':
			  case '◇':
				// Text between two copies of the same bullet character is dropped, including both
				// bullets. The loop also stops at end of input. The call then goes on to the next
				// real token.
				var delimiter = c;
				do
					c = reader.Read();
				while (c != delimiter && c != -1);

				c = reader.Read();
				return Next(reader, ref c, status, regexOk, signOk, originalToken, allowNewLine, considerPeriodDcolonAsOperator);
			  // Superscript digits and parentheses are skipped one at a time, and lexing goes on
			  // with the next character.
			  case '²': case '³': case '¹':
			  case '⁰': case '⁴': case '⁵': case '⁶':
			  case '⁷': case '⁸': case '⁹':
			  case '⁽': case '⁾':
				c = reader.Read();
				return Next(reader, ref c, status, regexOk, signOk, originalToken, allowNewLine, considerPeriodDcolonAsOperator);
				default:
					// A digit opens a word only directly after a Hash token, so "#1abc" gives one
					// identifier; elsewhere digits go to the number path.
					if (char.IsLetter((char)c) || (c == '_') || (char.IsDigit((char)c) && originalToken!=null && originalToken.Kind == TokenKind.Hash))
					{
					
						var word = TokenReader.ReadWord(reader, ref c, "_");
						ReservedWordValue val;
						// A reserved word keeps the user's spelling in Image, while Kind and Value
						// come from the table.
						if (_reservedWords.TryGetValue(word, out val))
							return new Token { Kind = val.Kind, Value = val.Value, Image = word };
						else
							return new Token {Kind = TokenKind.Identifier, Value = word, Image = word};
					}
					else if (char.IsDigit((char)c))
						return ReadNumberToken(reader, ref c, status);
					else {
						// Any other character ends the expression with a parse error instead of
						// producing a token.
						status.AddParseError(reader, S._S("Unexpected character <code>{0}</code> after end of expression",
							(char)c));
						return new Token { Kind = TokenKind.End, Image = "end of expression" };
					}
			}
		}

		/// <summary>
		/// Greedy: takes the first character, then keeps going while the next one is a continuation
		/// character. "&lt;=" gives LessOrEqual, while "&lt;=&gt;" is read whole and becomes
		/// UnknownOperator.
		/// </summary>
		private static Token ReadOperatorToken(TextReader reader, ref int c)
		{
			string op = null;
			do {
				op += ((char)c).ToString();
				c = reader.Read();
			} while (_operContinuationChars.Contains((char)c));

			TokenKind kind;
			if (!_operators.TryGetValue(op, out kind))
				kind = TokenKind.UnknownOperator;
			return new Token { Kind = kind, Value = op, Image = op };
		}

		/// <summary>
		/// Turns the digit run into a literal. Letters after a non-hex number form a currency code
		/// and give a decimal value. Other numbers with a point or exponent become decimal or
		/// double, and plain integers become int or long.
		/// </summary>
		private static Token ReadNumberToken(TextReader reader, ref int c, ExpressionStatus.Status status)
		{
			bool isFloat = false, isHex = false;
			string num = TokenReader.ReadLongNumber(reader, ref c, ref isFloat, ref isHex);
			object value = 0;
			// An empty currency means there was no suffix; it is changed to null when the token is
			// built.
			string currency = "";

			if (!isHex) {
				while (char.IsLetter((char)c)) {
					currency = currency + (char)c;
					c = reader.Read();
				}
			}

			if (currency != "") {
				// A code of the wrong length is reported, but the value is still parsed and the
				// token returned.
				if (currency.Length != 3)
					status.AddParseError(reader,
					  S._S("Unknown currency code <code>{0}</code>.  Currency codes must be three letters long.", currency));
				try {
					value = decimal.Parse(num, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
				}
				catch (OverflowException) {
					status.AddParseError(reader,
					  S._S("The decimal constant <code>{0}</code> is too large or too small.", num));
				}
				catch (FormatException) {
					status.AddParseError(reader, S._S("Invalid decimal constant <code>{0}</code>", num));
				}
				// Upper-casing happens before the Image is built, so "12.5usd" gives the Image
				// "12.5USD" and the currency "USD".
				currency = currency.ToUpperInvariant();
			}

			else if (isFloat) {
				try {
					decimal decimalValue;
					// Decimal is tried first to keep exact digits; "1e300" is out of decimal's
					// range, so TryParse fails and it is parsed as a double.
					if (decimal.TryParse(num, NumberStyles.Any, CultureInfo.InvariantCulture, out decimalValue))
						value = decimalValue;
					else
						value = double.Parse(num, NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
				}
				catch (OverflowException) {
					status.AddParseError(reader,
					  S._S("The floating point constant <code>{0}</code> is too large or too small for a double.", num));
				}
				catch (FormatException) {
					status.AddParseError(reader,
					  S._S("Invalid floating point constant <code>{0}</code>.", num));
				}
			}
			else {
				long val = 0;
				try {
					// The sign, then one leading '0', then one '#' are stripped before parsing.
					// For example, "-0#1F" leaves "1F", which is 31 and negated to -31.
					if (isHex) {
						int startIndex = 0;
						bool negate = false;
						if (num[0] == '-') {
							negate = true;
							startIndex = 1;
						}
						else if (num[0] == '+')
							startIndex = 1;
						if (num[startIndex] == '0')
							startIndex++;
						if (num[startIndex] == '#')
							startIndex++;
						val = long.Parse(num.Substring(startIndex), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
						if (negate) {
							if (val == long.MinValue) {
								// a magnitude of 2^63 negated is the smallest 64-bit integer
								val = long.MinValue;
							}
							else
								val = -val;
						}
					}
					else
						val = long.Parse(num, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
				}
				catch (OverflowException) {
					status.AddParseError(reader,
					  S._S(isHex ? "The hexidecimal integer constant <code>{0}</code> is too large for a 64-bit integer." : "The integer constant <code>{0}</code> is too large for a 64-bit integer.", num));
				}
				catch (FormatException) {
					status.AddParseError(reader,
					  S._S(isHex ? "Invalid hexidecimal integer constant <code>{0}</code>." : "Invalid integer constant <code>{0}</code>.", num));
				}
				// Integers that fit in 32 bits are stored as int, so "5" gives an int while
				// "3000000000" stays a long. After a parse error val is 0, so the value is the int
				// 0.
				if (int.MinValue <= val && val <= int.MaxValue)
					value = (int)val;
				else
					value = val;
			}
			return new Token { Kind = TokenKind.Literal, Value = value,
				CurrencyCode = currency == "" ? null : currency,
				Image = num + currency, IsHex = isHex };
		}

	}

}
