/*
 * Parses the condition text carried in skipped-patch warnings into a tree of Condition objects and
 * renders it as readable summary lines. GetConditions splits the text at each && or || and keeps
 * parenthesized groups together until their round brackets balance. It then parses each group
 * again into GroupConditions. GetConditionMessage renders each node, rewriting HasApplied and
 * IsExist calls as sentences. ConditionsStringHandler picks the warnings that carry a condition,
 * runs the parse and packs the results into ConditionSummary objects, keeping the raw text
 * whenever parsing fails.
 */
using System;
using System.Collections.Generic;

namespace SaaS.WebUI.MetadataServices.PredicateOrMatchedTenantId
{
    public class Condition
    {
        private const char OpenRoundParenthesis = '(';
        private const char CloseRoundParenthesis = ')';
        private const char DoubleQuoteEdge = '"';

        public const string OperatorAnd = "&&";
        public const string OperatorOr = "||";
        public const string StringAnd = "AND";
        public const string StringOr = "OR";
        private const string HasApplied = "HasApplied";
        private const string IsExist = "IsExist";

        /// <summary>
        /// AND or OR for the operator that followed this condition, or empty for the last condition
        /// in a string.
        /// </summary>
        public string NextOperator { get; private set; }
        /// <summary>
        /// The trimmed condition text, with the outer parentheses removed for a group.
        /// </summary>
        public string Operand { get; private set; }

        /// <summary>
        /// Tests the raw text rather than Operand, so a group still has its leading "(" here. A
        /// parenthesized single condition such as "(A)" is not a group, because it holds no
        /// operator.
        /// </summary>
        public bool IsGroupCondition { 
            get
            {
                if (ActualOperand == null) { ActualOperand = string.Empty; }
                return (ActualOperand.StartsWith("(") && (ActualOperand.Contains(Condition.OperatorAnd) || ActualOperand.Contains(Condition.OperatorOr)));
            }
        }

        /// <summary>
        /// Filled only by GetConditions, with the conditions parsed from a group's Operand.
        /// </summary>
        public List<Condition> GroupConditions { get; private set; }

        private string ActualOperand = string.Empty;
        private string ActualNextOperator = string.Empty;

        /// <summary>
        /// Private, so conditions are only created by this class, in GetConditions.
        /// </summary>
        private Condition(string cndOperand, string cndOperator)
        {
            ActualOperand = cndOperand;
            ActualNextOperator = cndOperator;

            GroupConditions = new List<Condition>();

            Operand = GetOperandString(cndOperand);
            NextOperator = GetOperatorString(cndOperator);
        }

        /// <summary>
        /// When the trimmed text starts with "(", strips that character and everything from the
        /// last ")" onward, so " (A &amp;&amp; B) " gives "A &amp;&amp; B". Text that starts with
        /// "(" but holds no ")" makes Remove(-1) throw ArgumentOutOfRangeException.
        /// </summary>
        private static string GetOperandString(string actualOperand)
        {
            string retValue = actualOperand.Trim();

            // Remove parenthesis if the condition is of group type.
            if (!string.IsNullOrEmpty(retValue) && retValue.StartsWith("("))
            {
                retValue = retValue.Remove(0, 1);
                int lastParenthesesIdx = retValue.LastIndexOf(")");
                retValue = retValue.Remove(lastParenthesesIdx);

                return retValue;
            }

            return retValue;
        }

        /// <summary>
        /// Maps "&amp;&amp;" to AND and "||" to OR; any other text comes back trimmed, so an empty
        /// operator stays empty.
        /// </summary>
        private static string GetOperatorString(string actualOperator)
        {
            string retValue = actualOperator.Trim();
            
            if (!string.IsNullOrEmpty(retValue))
            {
                if (retValue.Equals(Condition.OperatorAnd) || retValue.Equals(Condition.OperatorOr))
                {
                    retValue = (retValue == Condition.OperatorAnd) ? Condition.StringAnd : Condition.StringOr;
                }
            }

            return retValue;
        }

        /// <summary>
        /// Compares the first indexes of &amp;&amp; and ||. "a &amp;&amp; b || c" has indexes 2 and
        /// 7, giving "&amp;&amp;"; "a || b" has -1 and 2, giving "||". Text with neither operator
        /// gives an empty string, which GetConditions treats as the last condition.
        /// </summary>
        private static string FindFirstOperator(string conditionsString)
        {
            string retValue = string.Empty;

            if (!string.IsNullOrEmpty(conditionsString))
            {
                int andOprIdx = conditionsString.IndexOf(Condition.OperatorAnd);
                int orOprIdx = conditionsString.IndexOf(Condition.OperatorOr);

                if (andOprIdx < orOprIdx)
                {
                    retValue = (andOprIdx == -1) ? Condition.OperatorOr : Condition.OperatorAnd;
                }
                else if (andOprIdx > 0)
                {
                    retValue = (orOprIdx == -1) ? Condition.OperatorAnd : Condition.OperatorOr;
                }
            }

            return retValue;
        }

        /// <summary>
        /// Bracket characters that are dropped from quoted text before parsing.
        /// </summary>
        private static List<char> ListParenthesisTypes = new List<char> { '(', ')', '{', '}', '[', ']' };

        /// <summary>
        /// Removes every bracket character between double quotes, so quoted values cannot upset the
        /// round-bracket count or the group splitting. For example, IsExist(x, "a(b)") becomes
        /// IsExist(x, "ab"). Quote characters are kept, and brackets outside quotes are untouched.
        /// An unmatched quote makes the rest of the string count as quoted.
        /// </summary>
        private static string RemoveUnwantedParenthesis(string conditionsString)
        {
            if(!string.IsNullOrEmpty(conditionsString))
            {
                bool isInsideQuotes = false;
                List<char> formattedChrArr = new List<char>();

                foreach (char eachChar in conditionsString.ToCharArray())
                {
                    if (eachChar == Condition.DoubleQuoteEdge) { isInsideQuotes = !isInsideQuotes; }

                    if (isInsideQuotes && Condition.ListParenthesisTypes.Contains(eachChar))
                    {
                        continue;
                    }
                    else
                    {
                        formattedChrArr.Add(eachChar);
                    }
                }
                conditionsString = string.Join("", formattedChrArr);
            }

            return conditionsString;
        }

        /// <summary>
        /// For a leaf, returns Operand or a sentence built from its comma-separated arguments. For
        /// a group, joins each child's message with its operator and wraps the result in braces, as
        /// in "{ A AND B }". The last child has no operator, so only trailing space is left, and it
        /// is trimmed.
        /// </summary>
        public string GetConditionMessage()
        {
            string retValue = string.Empty;
            string part1 = string.Empty;
            string part2 = string.Empty;

            if(this.GroupConditions.Count == 0)
            {
                retValue = this.Operand;

                // HasApplied is tested first, so text that mentions both names is rendered as
                // HasApplied.
                if (this.Operand.Contains(Condition.HasApplied))
                {
                    // Takes the third comma piece, without ")", as the version and the second,
                    // unquoted, as the package. !HasApplied(x, "Pkg", 2.1) gives "2.1 version of
                    // Pkg package has not been applied". Fewer than three pieces throws
                    // IndexOutOfRangeException.
                    string[] parts = this.Operand.Split(',');
                    part1 = $"{parts[2]?.Replace(")", "")?.Trim()}";
                    part2 = $"{parts[1]?.Replace("\"", "")?.Trim()}";
                    string notTag = (this.Operand.Trim().StartsWith("!")) ? "not " : "";

                    retValue = $"{part1} version of {part2} package has {notTag}been applied";
                }
                else if (this.Operand.Contains(Condition.IsExist))
                {
                    // Takes the second comma piece without quotes or ")", so IsExist(x, "Tbl")
                    // gives "Tbl exists".
                    part2 = $"{ this.Operand.Split(',')[1]?.Replace("\"", "")?.Replace(")", "")?.Trim()}";
                    string notTag = (this.Operand.Trim().StartsWith("!")) ? "not " : "";

                    retValue = $"{part2} {notTag}exists";
                }
            }
            else
            {
                foreach (Condition eachCondition in this.GroupConditions)
                {
                    retValue += $" {eachCondition.GetConditionMessage()} {eachCondition.NextOperator}";
                }
                retValue = "{ " + retValue.Trim() + " }";
            }

            return retValue;
        }

        /// <summary>
        /// Decodes &amp;quot; before dropping quoted brackets, so HTML-encoded quotes are
        /// recognized as quotes. Only these two entities are decoded. Null or empty input returns
        /// an empty string.
        /// </summary>
        public static string FormatConditionsString(string conditionsString)
        {
            string retValue = string.Empty;

            if (!string.IsNullOrEmpty(conditionsString))
            {
                conditionsString = conditionsString.Replace("&quot;", "\"");
                conditionsString = conditionsString.Replace("&amp;", "&");
                retValue = Condition.RemoveUnwantedParenthesis(conditionsString);
            }

            return retValue;
        }

        /// <summary>
        /// Checks only round brackets: the counts must match, and a scan must never meet ")" with
        /// no open "(" left. "(a &amp;&amp; b" fails on the counts, 1 against 0, and ")a(" fails on
        /// the scan although its counts match. Empty text returns false.
        /// </summary>
        public static bool IsBalancedGroupCondition(string conditionsString)
        {
            bool retValue = false;

            string formattedStr = Condition.FormatConditionsString(conditionsString);
            if (!string.IsNullOrEmpty(formattedStr))
            {
                retValue = false;
                Stack<char> myStack = new Stack<char>();

                int openParCount = formattedStr.Split(Condition.OpenRoundParenthesis).Length - 1;
                int closeParCount = formattedStr.Split(Condition.CloseRoundParenthesis).Length - 1;

                if (openParCount == closeParCount)
                {
                    foreach (var ch in formattedStr)
                    {
                        // Condition.OpenRoundParenthesis = '('; Condition.CloseRoundParenthesis = ')';
                        if (ch == Condition.OpenRoundParenthesis || ch == Condition.CloseRoundParenthesis)
                        {
                            if (ch == Condition.OpenRoundParenthesis)
                                myStack.Push(ch);
                            else if (ch == Condition.CloseRoundParenthesis)
                            {
                                if (myStack.Count == 0)
                                {
                                    retValue = false;
                                    return retValue;
                                }
                                else myStack.Pop();
                            }
                        }
                    }
                    retValue = (myStack.Count == 0);
                }
            }

            return retValue;
        }

        /// <summary>
        /// Walks the text one operator at a time, and text before the operator becomes a condition
        /// carrying that operator. Text starting with "(" begins a group, whose pieces and
        /// operators are collected until the brackets balance and then stored as one condition. For
        /// "(A &amp;&amp; B) || C", the loop collects "(A", adds "B)" to balance the group, stores
        /// it with "||", then stores "C" with no operator. A second pass parses each group's
        /// Operand into GroupConditions, recursing for nested groups.
        /// </summary>
        public static List<Condition> GetConditions(string conditionsString)
        {
            string formattedStr = Condition.FormatConditionsString(conditionsString);
            List<Condition> conditions = new List<Condition>();
            
            if (!string.IsNullOrEmpty(formattedStr))
            {
                bool isGroupCondition = false;
                int operatorsIndex;
                string eachOperator, tempString;

                string cndString = string.Empty;
                string grpString = string.Empty;

                tempString = ((string)formattedStr.Trim().Clone());
                while (!string.IsNullOrEmpty(tempString))
                {
                    eachOperator = Condition.FindFirstOperator(tempString);
                    operatorsIndex = (string.IsNullOrEmpty(eachOperator)) ? -1 : tempString.IndexOf(eachOperator);

                    cndString = (operatorsIndex == -1) ? tempString.Trim() : tempString.Substring(0, operatorsIndex).Trim();
                    // Once a group has started, the flag stays set until the collected text
                    // balances.
                    isGroupCondition = (!isGroupCondition) ? cndString.StartsWith("(") : isGroupCondition;

                    // delete first condition and operator from the remaining conditions string
                    if (operatorsIndex >= 0)
                    {
                        // Both operators are two characters long, hence the skip of 2 past the
                        // operator index.
                        tempString = tempString.Substring(operatorsIndex + 2).Trim();
                    }

                    if (!isGroupCondition)
                    {
                        conditions.Add(new Condition(cndString, eachOperator));
                    }
                    else
                    {
                        grpString += $" {cndString} ";
                        bool opnCloPareNO = Condition.IsBalancedGroupCondition(grpString);
                        if (opnCloPareNO)
                        {
                            conditions.Add(new Condition(grpString.Trim(), eachOperator));
                            isGroupCondition = (false);
                            grpString = string.Empty;
                        }
                        else
                        {
                            // The operator stays inside the group text so the group can be parsed
                            // again in the second pass.
                            grpString += $" {eachOperator} ";
                        }
                    }

                    // With no operator left, tempString was not shortened, so the loop has to end
                    // here.
                    if (operatorsIndex == -1) { break; }
                }

                foreach (Condition eachCondition in conditions)
                {
                    // Only groups that contain an operator are split further; "(A)" stays a leaf
                    // with Operand "A".
                    if (eachCondition.IsGroupCondition && eachCondition.GroupConditions.Count == 0)
                    {
                        List<Condition> grpConditions = Condition.GetConditions(eachCondition.Operand);
                        eachCondition.GroupConditions.AddRange(grpConditions);
                    }
                }
            }

            return conditions;
        }
    }

    /// <summary>
    /// Builds ConditionSummary objects from warnings reporting a patch skipped for a Predicate or
    /// MatchedTenantId condition.
    /// </summary>
    public class ConditionsStringHandler
    {
        private const string patchText = "Patch ";
        private const string nonMatchPredicateStringToCheck = " is skipped because it does not match Predicate condition:";
        private const string nonMatchedTenantIdStringToCheck = " is skipped because it does not match MatchedTenantId condition:";


        /// <summary>
        /// A case-insensitive test for both "select" and "from" anywhere in the text; such
        /// conditions get no summary.
        /// </summary>
        private static bool ContainsSelectSQLStatement(string cndString)
        {
            bool retValue = false;

            if(!string.IsNullOrEmpty(cndString))
            {
                string cndStringInLower = cndString.ToLower();
                retValue = (cndStringInLower.Contains("select") && cndStringInLower.Contains("from"));
            }

            return retValue;
        }

        /// <summary>
        /// If any top-level condition is followed by OR, all messages are joined with their
        /// operators into one line. Otherwise each message becomes its own line and the AND
        /// operators are dropped. So A AND B gives ["A", "B"], while A OR B gives ["A OR B"].
        /// </summary>
        private static List<string> GetConditionsSummary(List<Condition> conditions)
        {
            List<string> summary = new List<string>();

            if (conditions != null && conditions.Count > 0)
            {
                string cndMessage = string.Empty;
                string sumLineMessage = string.Empty;

                bool containsOrConditon = (conditions?.Find(c => c.NextOperator.Equals(Condition.StringOr)) != null);

                string orStr = string.Empty;
                foreach (Condition eachCondition in conditions)
                {
                    cndMessage = $" {eachCondition.GetConditionMessage()} ";
                    if (containsOrConditon)
                    {
                        cndMessage += $" {eachCondition.NextOperator} ".Trim();
                        orStr += cndMessage;
                    }
                    else
                    {
                        summary.Add(cndMessage.Trim());
                    }
                }

                if (containsOrConditon)
                {
                    summary.Add(orStr.Trim());
                }
            }

            return summary;
        }

        /// <summary>
        /// Falls back to a one-item list holding the raw text when the round brackets are
        /// unbalanced. It does the same when parsing or rendering throws, as for a HasApplied call
        /// with too few arguments.
        /// </summary>
        private static List<string> GetConditionsStringSummary(string conditionsString)
        {
            List<string> retValue = new List<string>();

            try
            {
                if (Condition.IsBalancedGroupCondition(conditionsString))
                {
                    retValue = ConditionsStringHandler.GetConditionsSummary(Condition.GetConditions(conditionsString));
                }
                else
                {
                    retValue.Add(conditionsString);
                }
            }
            catch (Exception)
            {
                retValue.Add(conditionsString);
            }

            return retValue;
        }

        /// <summary>
        /// True only for warnings that start with "Patch " and contain one of the two skip phrases.
        /// </summary>
        public static bool IsNonMatchedConditionWarning(string warning)
        {
            bool retValue = false;

            if (!string.IsNullOrEmpty(warning) && warning.StartsWith(ConditionsStringHandler.patchText))
            {
                retValue = (warning.Contains(ConditionsStringHandler.nonMatchPredicateStringToCheck) || warning.Contains(ConditionsStringHandler.nonMatchedTenantIdStringToCheck));
            }

            return retValue;
        }

        /// <summary>
        /// Keeps every warning that contains either skip phrase, without the "Patch " prefix test
        /// of IsNonMatchedConditionWarning. A null array throws NullReferenceException, and an
        /// empty one returns an empty list.
        /// </summary>
        public static List<ConditionSummary> GetNonMatchedConditionsStringsSummary(string[] warnings)
        {
            List<ConditionSummary> retValue = new List<ConditionSummary>();

            if (warnings.Length > 0)
            {
                List<string> summary;
                string warnSunNum, cndString;

                List<string> warningsList = new List<string>(warnings);

                foreach (string warning in warningsList)
                {
                    summary = null;
                    if (warning.Contains(ConditionsStringHandler.nonMatchPredicateStringToCheck) || warning.Contains(ConditionsStringHandler.nonMatchedTenantIdStringToCheck))
                    {
                        // Splits at the first colon only, so colons inside the condition stay in
                        // the second part. Both matched phrases end with a colon, so there are
                        // always two parts.
                        string[] msgParts = warning.Split(new[] { ':' }, 2);

                        warnSunNum = $"{msgParts[0]?.Trim()}.";
                        cndString = Condition.FormatConditionsString(msgParts[1]?.Trim());

                        if (!ConditionsStringHandler.ContainsSelectSQLStatement(cndString))
                        {
                            // Left null for SQL-like conditions, which gives the summary object an
                            // empty list.
                            summary = ConditionsStringHandler.GetConditionsStringSummary(cndString);
                        }

                        retValue.Add(new ConditionSummary(warning, warnSunNum, cndString, summary));
                    }
                }
            }

            return retValue;
        }
    }
    /// <summary>
    /// Holds one matched warning: its full text, the text before the first colon with a period
    /// added, the formatted condition and its summary lines.
    /// </summary>
    public class ConditionSummary
    {
        public List<string> summary { get { return _summary; } }
        private readonly List<string> _summary = new List<string>();

        public string actualWarning = string.Empty;
        public string conditionsString = string.Empty;
        public string warning = string.Empty;

        public ConditionSummary(string actualWarn, string warn, string cndsString, List<string> listSummary)
        {
            actualWarning = actualWarn;
            warning = warn;
            conditionsString = cndsString;

            // Copies the given lines into a new list, so later changes to listSummary do not show
            // here. A null or empty list leaves summary empty, never null.
            _summary = new List<string>();
            if (listSummary != null && listSummary.Count > 0)
            {
                this.summary.AddRange(listSummary);
            }
        }
    }
}
