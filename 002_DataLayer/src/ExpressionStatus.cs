/*
 * Holds the state that expression parsing and validation carry along: the table references,
 * session context and connection, metadata registry, and option flags that parsing code reads and
 * sets. It also numbers diagnostics. Each message gets a superscript reference such as ⁽³⁾ tied to
 * either a reader position or an expression node. The same numbers can later be woven into the
 * expression text by InsertParseErrorReferences or removed by RemoveParseErrorReferences.
 * MemoryStatus swaps the registry lookup for a fixed table metadata object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer.Revisions.R1;
using SaaS.Shared;
using static SaaS.Shared.TokenReader;

namespace DataLayer
{
    public class ExpressionStatus
    {
        public ExpressionStatus()
        {}

        /// <summary>
        /// Status is passed through parsing, so its public fields act as shared, mutable settings.
        /// Nested parses get a fresh Status built from a parent through the copying constructor,
        /// not the same instance.
        /// </summary>
        public class Status : ParserStatus
        {
            public ISessionContext context;
            internal readonly IConnection outerConnection;
            /// <summary>
            /// Defaults to Meta.Readonly unless replaced; the copying constructor carries the
            /// parent's registry over.
            /// </summary>
            internal IMetaDataRegistry Registry { get; set; } = Meta.Readonly;

            public string tableRef;
            public string thisTableRef;
            public string otherTableRef;
            public string otherTableDesignator;
            public string outerTableRef;
            public string fieldTableRef;
            public bool allowVariables;

            public const string defaultOtherTableDesignator = "OtherObject";
            public ExpressionFunction.EvalContext functionEvalContext;
            public ExpressionFunction.BusinessRuleConfiguration businessRuleConfiguration;
            public ExpressionFunction.QuickActionType quickActionType;
            public string fieldName;
            public int depth;
            public bool transformationsApplied;
            public bool isNestedContext;
            public string storedExpressionId;
            public bool doNotCheckFields;
            public bool doNotCheckOtherFields;
            public bool doDetailedValidation;
            public bool doTransformations;
            public bool doDumpExpressions;
            public bool doSuggestions = true;

            public List<IFieldResolver> fieldResolvers;
            public IFieldResolver outerFieldResolver;
            public Dictionary<string, string> relatedTableRefs;
            /// <summary>
            /// One counter numbers both reader-based and node-based messages, so references stay
            /// unique across both. ClearMessages does not reset it, so numbering continues after a
            /// clear.
            /// </summary>
            private int _nextReference = 1;

            /// <summary>
            /// Maps each node to its single reference number, so repeated messages about the same
            /// node share one number. Keys are compared through the nodes' own Equals and
            /// GetHashCode.
            /// </summary>
            private readonly Dictionary<IExpressionNode, int> _errorReferences = new Dictionary<IExpressionNode, int>(EqualityComparer<object>.Default);
            /// <summary>
            /// Each entry is a pair of reference number and reader position minus one, appended in
            /// the order messages arrive. InsertParseErrorReferences relies on that order.
            /// </summary>
            private readonly List<Tuple<int, int>> _parseErrorReferences = new List<Tuple<int, int>>();
            /// <summary>
            /// Digit d is written as the character at index d, which is how FormatReference and
            /// both stripping routines read this table.
            /// </summary>
            private const string _superscriptDigits = "⁰¹²³⁴⁵⁶⁷⁸⁹";
            public List<string> missingFields = new List<string>();

            public Status()
            {}

            public Status(ISessionContext icontext)
                : this(icontext, null)
            {
            }

            /// <summary>
            /// thisTableRef falls back to itableRef when not given, so a top-level status always
            /// has it set whenever tableRef is.
            /// </summary>
            public Status(ISessionContext icontext, string itableRef, string otherTableRef = null, string iThisTableRef = null, IConnection outerConnection = null)
            {
                tableRef = itableRef;
                thisTableRef = iThisTableRef ?? itableRef;
                context = icontext;
                this.outerConnection = outerConnection;
                this.otherTableRef = otherTableRef;
            }

            /// <summary>
            /// Builds the status for a nested context. It copies session, connection, registry and
            /// option flags, takes the new tableRef and otherTableRef, keeps the parent's
            /// thisTableRef, and marks itself nested. It starts with its own empty messages,
            /// references and missingFields. With a null parent it returns early and keeps only the
            /// field defaults.
            /// </summary>
            public Status(Status status, string itableRef, string otherTableRef)
            {
                if (status == null)
                    return;
                context = status.context;
                outerConnection = status.outerConnection;
                allowVariables = status.allowVariables;
                doNotCheckFields = status.doNotCheckFields;
                doNotCheckOtherFields = status.doNotCheckOtherFields;
                doDetailedValidation = status.doDetailedValidation;
                doTransformations = status.doTransformations;
                doSuggestions = status.doSuggestions;
                tableRef = itableRef;
                functionEvalContext = status.functionEvalContext;
                businessRuleConfiguration = status.businessRuleConfiguration;
                quickActionType = status.quickActionType;
                thisTableRef = status.thisTableRef;
                this.otherTableRef = otherTableRef;
                transformationsApplied = status.transformationsApplied;
                isNestedContext = true;
                Registry = status.Registry;
            }

            /// <summary>
            /// Returns null without any message when tableRef is unset. A set but unknown reference
            /// yields null plus a parse error naming the table.
            /// </summary>
            public virtual ITableMetaData GetTableMetaData()
            {
                if (tableRef != null)
                {
                    var tableMetaData = Registry.Get<ITableMetaData>(tableRef, context, outerConnection);
                    if (tableMetaData == null)
                        AddParseError(S._S("Table not found <i>{0}</i>.", tableRef));

                    return tableMetaData;
                }

                return null;
            }

            internal virtual ITableMetaData GetFieldTableMetaData()
            {
                // The local shadows the field: fieldTableRef wins when set, otherwise the lookup
                // falls back to tableRef.
                string fieldTableRef = this.fieldTableRef ?? tableRef;
                if (fieldTableRef != null)
                {
                    var tableMetaData = Registry.Get<ITableMetaData>(fieldTableRef, context, outerConnection);
                    if (tableMetaData == null)
                        AddParseError(S._S("Table not found <i>{0}</i>.", fieldTableRef));

                    return tableMetaData;
                }

                return null;
            }

            //
            // Messages with formatted references
            //
            //     123 – message reference
            //
            public void AddMessage(TextReader reader, string message, ErrorMessage.MessageSeverity severity)
            {
                // Only a CountingStringReader has a position to tie a reference to; any other
                // reader gets the plain message with no number.
                if (reader is CountingStringReader)
                {
                    // Only the first error of a group has a reference
                    var last = _parseErrorReferences.LastOrDefault();
                    int r;
                    // Consecutive messages at the same reader position share one number. For
                    // example, two errors raised while Position is 8 both store 7; the second
                    // finds the last entry at 7 and reuses its number instead of taking the next
                    // one.
                    if (last != null && last.Item2 == ((CountingStringReader)reader).Position - 1)
                        r = last.Item1;
                    else
                        r = _nextReference++;
                    _parseErrorReferences.Add(new Tuple<int, int>(r, ((CountingStringReader)reader).Position - 1));
                    base.AddMessage(message + FormatReference(r), severity);
                }
                else
                    base.AddMessage(message, severity);
            }

            public void AddError(TextReader reader, string message)
            {
                AddMessage(reader, message, ErrorMessage.MessageSeverity.Error);
            }

            public void AddParseError(TextReader reader, string message)
            {
                AddMessage(reader, message, ErrorMessage.MessageSeverity.ParseError);
            }

            public void AddWarning(TextReader reader, string message)
            {
                AddMessage(reader, message, ErrorMessage.MessageSeverity.Warning);
            }

            public void AddInfo(TextReader reader, string message)
            {
                AddMessage(reader, message, ErrorMessage.MessageSeverity.Info);
            }

            public void AddSimplificationMessage(TextReader reader, string message)
            {
                AddMessage(reader, message, ErrorMessage.MessageSeverity.Simplification);
            }

            /// <summary>
            /// Removes every superscript digit and superscript parenthesis, so text carrying
            /// inserted references returns to its plain form.
            /// </summary>
            public static string RemoveParseErrorReferences(string expression)
            {
                var sb = new StringBuilder();
                foreach (char ch in expression)
                {
                    if (!_superscriptDigits.Contains(ch) && ch != '⁽' && ch != '⁾')
                        sb.Append(ch);
                }
                return sb.ToString();
            }

            /// <summary>
            /// Existing markers are dropped while copying, so repeated calls do not stack
            /// references. Positions index the input string, including any dropped markers. A
            /// stored position p places its reference after the character at index p minus one.
            /// Several entries at the same spot are all emitted there.
            /// </summary>
            public string InsertParseErrorReferences(string expression)
            {
                if (_parseErrorReferences.Count == 0)
                    return expression;
                var sb = new StringBuilder();
                var index = 0;
                var reference = _parseErrorReferences[index];
                for (var i = 0; i < expression.Length; i++)
                {
                    char ch = expression[i];
                    if (!_superscriptDigits.Contains(ch) && ch != '⁽' && ch != '⁾')
                        sb.Append(ch);
                    // Only the current entry is compared. If entries were not in ascending
                    // position order, one the loop has passed would block every later entry from
                    // being inserted.
                    while (reference != null && i == reference.Item2 - 1)
                    {
                        sb.Append(FormatReference(_parseErrorReferences[index].Item1));
                        index++;
                        reference = index < _parseErrorReferences.Count ? _parseErrorReferences[index] : null;
                    }
                }
                return sb.ToString();
            }

            public void AddMessage(IExpressionNode node, string message, ErrorMessage.MessageSeverity severity)
            {
                // A null node means there is nothing to anchor a reference to, so the message goes
                // out unnumbered.
                if (node == null)
                {
                    base.AddMessage(message, severity);
                    return;
                }

                if (!_errorReferences.TryGetValue(node, out var r))
                {
                    r = _nextReference++;
                    _errorReferences[node] = r;
                }

                base.AddMessage(message + FormatReference(r), severity);
            }

            public void AddError(IExpressionNode node, string message)
            {
                AddMessage(node, message, ErrorMessage.MessageSeverity.Error);
            }

            public void AddParseError(IExpressionNode node, string message)
            {
                AddMessage(node, message, ErrorMessage.MessageSeverity.ParseError);
            }

            public void AddWarning(IExpressionNode node, string message)
            {
                AddMessage(node, message, ErrorMessage.MessageSeverity.Warning);
            }

            public void AddInfo(IExpressionNode node, string message)
            {
                AddMessage(node, message, ErrorMessage.MessageSeverity.Info);
            }

            public void AddSimplificationMessage(IExpressionNode node, string message)
            {
                AddMessage(node, message, ErrorMessage.MessageSeverity.Simplification);
            }

            /// <summary>
            /// Returns null both for a null node and for a node that never received a message.
            /// </summary>
            public string GetReferences(IExpressionNode node)
            {
                if (node != null && _errorReferences.TryGetValue(node, out var r))
                    return FormatReference(r);
                return null;
            }

            /// <summary>
            /// Writes each decimal digit of i as its superscript form inside superscript
            /// parentheses: 12 becomes ⁽¹²⁾. A negative i would index outside the digit table on
            /// the minus sign.
            /// </summary>
            public static string FormatReference(int i)
            {
                var sb = new StringBuilder();
                sb.Append('⁽');
                foreach (char ch in i.ToString())
                    sb.Append(_superscriptDigits[ch - '0']);
                sb.Append('⁾');
                return sb.ToString();
            }

            /// <summary>
            /// Clears messages, both reference maps and missingFields together, so no number
            /// outlives its message. The reference counter keeps counting.
            /// </summary>
            public void ClearMessages()
            {
                ErrorMessages.Clear();
                _errorReferences.Clear();
                _parseErrorReferences.Clear();
                missingFields.Clear();
            }
        }

        /// <summary>
        /// Uses the parameterless base constructor, so context, connection and table references
        /// stay null. Only GetTableMetaData is overridden; GetFieldTableMetaData still goes through
        /// the registry.
        /// </summary>
        public class MemoryStatus : Status
        {
            private ITableMetaData _tableMetaData;

            public MemoryStatus(ITableMetaData tableMetaData)
            {
                _tableMetaData = tableMetaData;
            }

            /// <summary>
            /// Returns the stored metadata as is, null included, without reporting a missing table.
            /// </summary>
            public override ITableMetaData GetTableMetaData()
            {
                return _tableMetaData;
            }
        }
    }
}
