/*
 * Adapter members that accept alternative signatures (nullable flags, paired name parameters,
 * extra arguments) and forward each call to another overload of the same member. It also keeps a
 * list of field-reference origin entries, which callers fill through two add methods and read
 * through a read-only view.
 */
using System.Collections.Generic;
using System.Globalization;

namespace DataLayer
{
    public partial class ObjectTransaction
    {
        /// <summary>
        /// Entries are appended in call order; nothing here removes entries or merges duplicates.
        /// </summary>
        private readonly List<FieldRefOriginEntry> _fieldRefOrigins = new List<FieldRefOriginEntry>();

        /// <summary>
        /// Only AddFieldRefOrigin sets FirstInChain, and only AddRelatedFieldRefOrigin sets
        /// IsRelated and LogSeverityError, so each entry carries the flags of one of the two kinds.
        /// </summary>
        internal struct FieldRefOriginEntry
        {
            public string FieldRef;
            public ObjectOp Source;
            public ObjectOp Target;
            public FieldRefOrigin.Kind Kind;
            public bool IsRelated;
            public bool FirstInChain;
            public bool LogSeverityError;
        }

        /// <summary>
        /// Returns the backing list itself, typed as read-only, so readers see later additions.
        /// </summary>
        internal IReadOnlyList<FieldRefOriginEntry> FieldRefOrigins { get { return _fieldRefOrigins; } }

        /// <summary>
        /// Adding the same reference twice produces two entries.
        /// </summary>
        internal void AddFieldRefOrigin(string fieldRef, ObjectOp source, ObjectOp target, FieldRefOrigin.Kind kind, bool firstInChain = false)
        {
            _fieldRefOrigins.Add(new FieldRefOriginEntry { FieldRef = fieldRef, Source = source, Target = target, Kind = kind, FirstInChain = firstInChain });
        }

        internal void AddRelatedFieldRefOrigin(string fieldRef, ObjectOp source, ObjectOp target, FieldRefOrigin.Kind kind, bool logSeverityError = false)
        {
            _fieldRefOrigins.Add(new FieldRefOriginEntry { FieldRef = fieldRef, Source = source, Target = target, Kind = kind, IsRelated = true, LogSeverityError = logSeverityError });
        }

        /// <summary>
        /// A null flag counts as false: evaluated null with success true traces as (false, true).
        /// </summary>
        private void TraceReadOnlyRule(string ruleName, ObjectOp op, string fieldName, bool? evaluated, bool? success)
        {
            TraceReadOnlyRule(ruleName, op, fieldName, evaluated == true, success == true);
        }

        private void TraceRequiredRule(string ruleName, ObjectOp op, string fieldName, bool? evaluated, bool? success)
        {
            TraceRequiredRule(ruleName, op, fieldName, evaluated == true, success == true);
        }

        /// <summary>
        /// When both are given, tableRef wins over tblRef and evalName wins over designerName.
        /// </summary>
        public object EvalExpression(string actionObjectId, MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData expression, string evalName = null, string designerName = null,
            string tblRef = null, string tableRef = null, IFieldResolver otherResolver = null, ExpressionEvals expressionEvals = null)
        {
            return EvalExpression(actionObjectId, expression, otherResolver, actionObjectType: tableRef ?? tblRef, expressionEvals: expressionEvals, ruleName: evalName ?? designerName);
        }

        /// <summary>
        /// The op is stored under its own Id.
        /// </summary>
        public void AddObjectOp(ObjectOp objectOp)
        {
            Ops.Add(objectOp.Id, objectOp);
        }

        public void EnsureReferredValueForField(string objectId, string fieldReference, ExpressionEvals expressionEvals, bool forInsert)
        {
            EnsureReferredValueForField(objectId, fieldReference);
        }

        /// <summary>
        /// Audit changes are prepared from the table's metadata, record ids and relation before any
        /// is executed, and then run one by one in the order returned.
        /// </summary>
        private void AddDeleteAuditChanges(KeyValuePair<string, AuditChangeDelete> tableEntry)
        {
            var res = tableEntry.Value;
            foreach (var audit in PrepareAuditChangesBeforeDelete(res.TableMeta, res.RecIds, res.RelationWithReference))
                audit.Execute();
        }

        public partial class ObjectOp
        {
            internal static class ObjectState
            {
                internal const OpState ValidationState = OpState.Validation;
            }

            internal void FetchDbValues(bool? fetchPurely)
            {
                // Null is treated as false, so the fetch runs in its non-pure mode.
                FetchDbValues(fetchPurely == true);
            }

            internal bool TrySetFieldValue(string fieldName, object value, CultureInfo valueCulture, DependentFields doDependentFields)
            {
                return TrySetFieldValue(fieldName, value, (object)null, doDependentFields);
            }
        }
    }
}
