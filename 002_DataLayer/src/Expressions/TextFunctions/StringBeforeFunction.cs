/*
 * Implements StringBefore, which finds the first occurrence of followingText in inputText and
 * returns part of the text before it. A case-insensitive option chooses the part: all of it, its
 * last line, the last word, or the last run of digits. The check only warns when a constant option
 * is not one of the four names. Missing inputs, text that is not found or is found at the very
 * start, and an unknown option give null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace DataLayer.Expressions.TextFunctions
{
    internal class StringBeforeFunction : IExpressionFunction
    {
        private const string FromStart = "FROMSTART";
        private const string FromStartOfLine = "FROMSTARTOFLINE";
        private const string PreviousWord = "PREVIOUSWORD";
        private const string PreviousNumber = "PREVIOUSNUMBER";

        public string Name => "StringBefore";

        public bool IsEnabled => true;

        /// <summary>
        /// Upper-cased option names are matched against this list, which also fills the warning
        /// text.
        /// </summary>
        private static readonly List<string> _validOptions = new List<string>
        {
            FromStart,
            FromStartOfLine,
            PreviousWord,
            PreviousNumber,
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
                        new ExpressionFunctionImpl.SignatureType { Type = TypeDescriptor.Text, Name = "followingText"},
                    },
                    CheckFunc = (node, argList, requiredType, status) =>
                    {
                        return ValidateArgumentsAndAddWarnings(argList, status);
                    },
                    Eval = (args, ec) =>
                    {
                        var inputText = ExpressionFunctionImpl.GetTextArg(args, 0, "StringBefore");
                        var option = ExpressionFunctionImpl.GetTextArg(args, 1, "StringBefore");
                        var followingText = ExpressionFunctionImpl.GetTextArg(args, 2, "StringBefore");

                        return EvaluateStringBefore(inputText, option, followingText);
                    }
                };

                return impl;
            }
        }

        private bool ValidateArgumentsAndAddWarnings(IList<TypedValue> args, ExpressionStatus.Status status)
        {
            // The option is checked only when args[1] reports IsCTE; an option computed at run
            // time that is not one of the names falls through to the null result below.
            if (args[1].IsCTE)
            {
                string episodeIdOption = args[1].Value as string;
                if (string.IsNullOrWhiteSpace(episodeIdOption) || !_validOptions.Contains(episodeIdOption.ToUpper()))
                {
                    status.AddWarning(S._S("The {0} argument of {1} must be one of {2}.",
                                            Implementation.ArgumentTypes[1].Name, Name, string.Join(", ", _validOptions)));
                }
            }

            return true;
        }

        private static string EvaluateStringBefore(string inputText, string option, string followingText)
        {
            if (string.IsNullOrEmpty(inputText) || string.IsNullOrEmpty(option) || string.IsNullOrEmpty(followingText))
            {
                return null;
            }

            var startIndex = inputText.IndexOf(followingText);
            // A match at index 0 returns null, since nothing comes before the following text.
            if (startIndex <= 0)
            {
                return null;
            }

            // Example: in "Total 42 EUR due" with followingText "due", matchedText is "Total 42
            // EUR ".
            var matchedText = inputText.Substring(0, startIndex);

            switch (option.ToUpper())
            {
                case FromStart:
                    // Gives "Total 42 EUR" in the example.
                    return matchedText.Trim();
                case FromStartOfLine:
                    // Keeps only the text after the last line feed, trimmed, so earlier lines are
                    // dropped.
                    return matchedText.Split('\n').Last().Trim();
                case PreviousWord:
                    // Trailing whitespace is removed first so that the final run of
                    // non-whitespace, "EUR" in the example, is returned; if no text is left the
                    // result is empty.
                    return Regex.Match(matchedText.TrimEnd(), @"[^\s]*$").Value;
                case PreviousNumber:
                    // Captures the last run of digits that is followed only by non-digits up to
                    // the end, "42" in the example; with no digit the result is empty.
                    return Regex.Match(matchedText, @"(\d+)[^\d]*$").Groups[1].Value;
            }

            // Reached only for an option outside the four names, which a non-constant argument can
            // supply.
            return null;
        }
    }
}
