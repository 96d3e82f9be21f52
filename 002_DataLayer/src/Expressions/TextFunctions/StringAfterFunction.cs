/*
 * Implements StringAfter, which finds the first occurrence of precedingText in inputText and
 * returns part of the text that follows it. A case-insensitive option chooses the part: the next
 * word, the first run of digits, the rest of the text, or the rest of the line. The check only
 * warns when a constant option is not one of the four names. Missing inputs, text that is not
 * found, or an unknown option give null, while a word or number that is absent gives an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace DataLayer.Expressions.TextFunctions
{
    internal class StringAfterFunction : IExpressionFunction
    {
        private const string NextWord = "NEXTWORD";
        private const string NextNumber = "NEXTNUMBER";
        private const string ToEnd = "TOEND";
        private const string ToEndOfLine = "TOENDOFLINE";

        public string Name => "StringAfter";

        public bool IsEnabled => true;

        /// <summary>
        /// The check compares upper-cased option names against this list and also prints the list
        /// in its warning.
        /// </summary>
        private static readonly List<string> _validOptions = new List<string>
        {
            NextWord,
            NextNumber,
            ToEnd,
            ToEndOfLine,
        };

        public ExpressionFunctionImpl.FunctionImpl Implementation
        {
            get
            {
                var impl = new ExpressionFunctionImpl.FunctionImpl
                {
                    MinimumArgumentCount = 3,
                    MaximumArgumentCount = 3,
                    Category = "Text Functions",
                    Visibility = ExpressionFunction.DesignerVisibility.RuleEditor | ExpressionFunction.DesignerVisibility.ActionEditor,
                    Scope = ExpressionFunction.ImplementationScope.InternalService | ExpressionFunction.ImplementationScope.Server | ExpressionFunction.ImplementationScope.Browser,
                    ResultType = typeof(string),
                    ResultExpressionType = new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text },
                    ArgumentTypes = new List<ExpressionFunctionImpl.SignatureType>
                    {
                        new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text, Name = "inputText" },
                        new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text, Name = "option" },
                        new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text, Name = "precedingText" },
                    },
                    CheckFunc = (node, argList, requiredType, status) =>
                    {
                        return ValidateArgumentsAndAddWarnings(argList, status);
                    },
                    Eval = (args, ec) =>
                    {
                        var inputText = ExpressionFunctionImpl.GetTextArg(args, 0, "TextAfter");
                        var option = ExpressionFunctionImpl.GetTextArg(args, 1, "TextAfter");
                        var precedingText = ExpressionFunctionImpl.GetTextArg(args, 2, "TextAfter");

                        return EvaluateStringAfter(inputText, option, precedingText);
                    }
                };

                return impl;
            }
        }

        private bool ValidateArgumentsAndAddWarnings(IList<TypedValue> args, ExpressionStatus.Status status)
        {
            if (args[1].IsCTE)
            {
                string episodeIdOption = args[1].Value as string;
                if (string.IsNullOrWhiteSpace(episodeIdOption) || !_validOptions.Contains(episodeIdOption.ToUpper()))
                {
                    // Implementation builds a new FunctionImpl each time it is read; here it only
                    // supplies the argument name "option" for the message.
                    status.AddWarning(S._S("The {0} argument of {1} must be one of {2}.",
                                            Implementation.ArgumentTypes[1].Name, Name, string.Join(", ", _validOptions)));
                }
            }

            return true;
        }

        private static string EvaluateStringAfter(string inputText, string option, string precedingText)
        {
            if (string.IsNullOrEmpty(inputText) || string.IsNullOrEmpty(
                    option) || string.IsNullOrEmpty(precedingText))
            {
                return null;
            }

            // Only the first occurrence is used; later repeats of precedingText are ignored.
            int startIndex = inputText.IndexOf(precedingText);
            if (startIndex < 0)
            {
                return null;
            }

            int matchIndex = startIndex + precedingText.Length;

            // Example: in "Ref: 42 done\nEnd" with precedingText "Ref:", matchedText is " 42
            // done\nEnd".
            string matchedText = inputText.Substring(matchIndex);

            switch (option.ToUpper())
            {
                case NextWord:
                    // Leading whitespace is skipped and the following run of non-whitespace
                    // characters is taken, which gives "42" in the example.
                    return Regex.Match(matchedText.TrimStart(), @"^[^\s]+").Value;
                case NextNumber:
                    // Skips non-digits and captures the first run of digits, "42" in the example;
                    // if there is no digit the match fails and Groups[1].Value is empty.
                    return Regex.Match(matchedText, @"^[^\d]*(\d+)").Groups[1].Value;
                case ToEnd:
                    // Same as trimming matchedText, which gives "42 done\nEnd" in the example.
                    return inputText.Substring(matchIndex).Trim();
                case ToEndOfLine:
                    // Takes the text up to the first line feed, giving "42 done"; Trim also
                    // removes a trailing carriage return from CRLF text.
                    return matchedText.Split('\n').First().Trim();
            }

            // An option outside the four names, possible when it is not constant, gives null.
            return null;
        }
    }
}
