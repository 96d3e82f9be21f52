/*
 * Helpers for a hand-written tokenizer that reads from a TextReader. Each public method follows
 * one convention: c holds the current character, already read, or -1 at end of input. The method
 * consumes its token, leaves c on the first character after it, and uses Peek for one character of
 * lookahead. Problems such as an unterminated string or comment are reported to an optional
 * ParserStatus and are dropped when it is null, and the text read so far is still returned.
 */
using System;
using System.IO;
using System.Text;

namespace SaaS.Shared
{
    public static class TokenReader
    {
        public static void SkipSpace(TextReader reader, ref int c)
        {
            while (c != -1 && char.IsWhiteSpace((char)c))
            {
                c = reader.Read();
            }
        }

        /// <summary>
        /// Loops so that any mix of whitespace and comments is skipped. A lone '/' that is not
        /// followed by '/' or '*' is left in c as a token.
        /// </summary>
        public static void SkipSpaceAndComments(TextReader reader, ref int c, ParserStatus status)
        {
            while (true)
            {
                SkipSpace(reader, ref c);
                if (c != '/')
                {
                    return;
                }

                var next = reader.Peek();
                if (next == '/')
                {
                    // A line comment runs up to the newline; the newline stays in c and is skipped
                    // as whitespace on the next pass.
                    while (c != -1 && c != '\n')
                    {
                        c = reader.Read();
                    }
                }
                else if (next == '*')
                {
                    reader.Read();
                    c = reader.Read();
                    // The close is recognised with c on the '*' and the '/' still unread.
                    while (c != -1 && !(c == '*' && reader.Peek() == '/'))
                    {
                        c = reader.Read();
                    }

                    if (c == -1)
                    {
                        status?.AddParseError("Unterminated comment.");
                        return;
                    }

                    // Consumes the '/' and loads the first character after the comment.
                    reader.Read();
                    c = reader.Read();
                }
                else
                {
                    return;
                }
            }
        }

        public static string ReadWord(TextReader reader, ref int c, string extraChars)
        {
            var sb = new StringBuilder();
            // extraChars widens the letter-or-digit set; for example, "_$" lets a_b$ be read as
            // one word. A null list means letters and digits only, and an empty result means c was
            // not a word character.
            while (c != -1 && (char.IsLetterOrDigit((char)c) || (extraChars != null && extraChars.IndexOf((char)c) >= 0)))
            {
                sb.Append((char)c);
                c = reader.Read();
            }

            return sb.ToString();
        }

        public static string ReadQuotedString(TextReader reader, ref int c, ParserStatus status)
        {
            // c must hold the opening quote. Curly left quotes close with their matching right
            // quote, and any other character closes with itself.
            var closing = ClosingQuote(c);
            var sb = new StringBuilder();
            c = reader.Read();
            while (c != -1 && c != closing)
            {
                // A backslash passes the next character through Unescape, so an escaped quote
                // stays in the string and backslash-n becomes a newline. A backslash at end of
                // input stops the loop.
                if (c == '\\')
                {
                    c = reader.Read();
                    if (c == -1)
                    {
                        break;
                    }

                    sb.Append(Unescape((char)c));
                }
                else
                {
                    sb.Append((char)c);
                }

                c = reader.Read();
            }

            // At end of input the error is reported and c stays -1; otherwise the closing quote is
            // consumed.
            if (c == -1)
            {
                status?.AddParseError(string.Format("Unterminated string literal \"{0}\".", sb));
                return sb.ToString();
            }

            c = reader.Read();
            return sb.ToString();
        }

        public static string ReadVerbatimString(TextReader reader, ref int c, ParserStatus status, bool allowUnterminated)
        {
            // c is expected on the '@', and the character after it must be a straight quote or a
            // curly left quote.
            c = reader.Read();
            if (c != '"' && c != '\'' && c != '\u201C' && c != '\u2018')
            {
                status?.AddParseError("A verbatim string must start with @\".");
                return string.Empty;
            }

            var closing = ClosingQuote(c);
            var sb = new StringBuilder();
            c = reader.Read();
            while (c != -1)
            {
                if (c == closing)
                {
                    // A doubled closing quote stands for one quote character, so @"a""b" reads as
                    // a"b.
                    if (reader.Peek() == closing)
                    {
                        reader.Read();
                        sb.Append((char)closing);
                        c = reader.Read();
                        continue;
                    }

                    c = reader.Read();
                    return sb.ToString();
                }

                sb.Append((char)c);
                c = reader.Read();
            }

            // allowUnterminated lets a caller accept text that runs to the end of input without an
            // error.
            if (!allowUnterminated)
            {
                status?.AddParseError(string.Format("Unterminated verbatim string \"{0}\".", sb));
            }

            return sb.ToString();
        }

        public static string ReadRegexLiteral(TextReader reader, ref int c, ParserStatus status, ref string flags)
        {
            // Called with c on the opening '/'. A backslash and the character after it are both
            // kept as written, so an escaped '/' does not end the pattern.
            var sb = new StringBuilder();
            c = reader.Read();
            while (c != -1 && c != '/')
            {
                if (c == '\\')
                {
                    sb.Append((char)c);
                    c = reader.Read();
                    if (c == -1)
                    {
                        break;
                    }
                }

                sb.Append((char)c);
                c = reader.Read();
            }

            if (c == -1)
            {
                status?.AddParseError(string.Format("Unterminated regular expression /{0}.", sb));
                return sb.ToString();
            }

            c = reader.Read();
            // Letters and digits right after the closing '/' are returned as flags; for example,
            // /ab/gi gives the pattern ab and the flags gi.
            flags = ReadWord(reader, ref c, null);
            return sb.ToString();
        }

        public static string ReadNumber(TextReader reader, ref int c, ref bool isDouble, ref bool isHex)
        {
            // Forwards to ReadLongNumber. The flags are only ever set to true, so callers must
            // start them as false.
            return ReadLongNumber(reader, ref c, ref isDouble, ref isHex);
        }

        public static string ReadLongNumber(TextReader reader, ref int c, ref bool isFloat, ref bool isHex)
        {
            var sb = new StringBuilder();
            if (c == '+' || c == '-')
            {
                sb.Append((char)c);
                c = reader.Read();
            }

            // The 0x prefix is dropped from the result and no fraction or exponent is read, so
            // -0x1F yields -1F with isHex set.
            if (c == '0' && (reader.Peek() == 'x' || reader.Peek() == 'X'))
            {
                isHex = true;
                reader.Read();
                c = reader.Read();
                while (c != -1 && Uri.IsHexDigit((char)c))
                {
                    sb.Append((char)c);
                    c = reader.Read();
                }

                return sb.ToString();
            }

            while (c != -1 && char.IsDigit((char)c))
            {
                sb.Append((char)c);
                c = reader.Read();
            }

            // A dot followed by another dot is left alone, so a range such as 1..5 reads as the
            // number 1. Digits before the dot may be absent, so .5 reads as .5.
            if (c == '.' && reader.Peek() != '.')
            {
                isFloat = true;
                sb.Append('.');
                c = reader.Read();
                while (c != -1 && char.IsDigit((char)c))
                {
                    sb.Append((char)c);
                    c = reader.Read();
                }
            }

            // An exponent marker with an optional sign and digits sets isFloat; for example,
            // 1.5e-3 is returned as written.
            if (c == 'e' || c == 'E')
            {
                isFloat = true;
                sb.Append((char)c);
                c = reader.Read();
                if (c == '+' || c == '-')
                {
                    sb.Append((char)c);
                    c = reader.Read();
                }

                while (c != -1 && char.IsDigit((char)c))
                {
                    sb.Append((char)c);
                    c = reader.Read();
                }
            }

            return sb.ToString();
        }

        private static int ClosingQuote(int opening)
        {
            switch (opening)
            {
                case '\u201C':
                    return '\u201D';
                case '\u2018':
                    return '\u2019';
                default:
                    return opening;
            }
        }

        /// <summary>
        /// Only n, r, t and 0 have special meanings; any other escaped character, such as a quote
        /// or a backslash, stands for itself.
        /// </summary>
        private static char Unescape(char c)
        {
            switch (c)
            {
                case 'n':
                    return '\n';
                case 'r':
                    return '\r';
                case 't':
                    return '\t';
                case '0':
                    return '\0';
                default:
                    return c;
            }
        }
    }
}
