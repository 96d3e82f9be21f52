/*
 * Holds the runtime base for quick actions. GetRuntimeInstance finds a concrete subclass by
 * reflection from the metadata's action type and attaches that metadata. Prepare stores the form
 * parameters, resolves the concrete object type and registers an object operation on the
 * transaction. The internal Execute wraps the overridable Execute, and subclasses supply the other
 * hooks (prompts, expression parsing, finalize, post-action, after-commit). The static
 * ParseExpressionText parses text with ExpressionParser2, and a thread-static flag set by
 * ParseExpressionsForEvaluation narrows which errors make it throw. Protected helpers walk child
 * records along relationship paths, rewrite related field references to "(other)" references, and
 * find related operations already in the transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DataLayer;
using DataLayer.Exceptions;
using DataLayer.Expressions;
using DataLayer.MetaData.Extensions;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using FieldValue = MetaDataDefinition.Revisions.R1.FieldValue;
using ExpressionMetaData = MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using IExpressionNode = MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionNode;
using IFieldNode = MetaDataDefinition.Revisions.R1.ReadOnly.IFieldNode;
using ITableMetaData = MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData;
using IValidatedFieldMetaData = MetaDataDefinition.Revisions.R1.ReadOnly.IValidatedFieldMetaData;
using IValidationListDefinition = MetaDataDefinition.Revisions.R1.ReadOnly.IValidationListDefinition;
using IRelationshipMetaData = MetaDataDefinition.Revisions.R1.ReadOnly.IRelationshipMetaData;
using Logging;
using MetaDataDefinition.Attributes;

namespace SaaS.ComponentConfigDefinition
{
    /// <summary>
    /// The action metadata, the form parameters and the object-op key are excluded from
    /// serialization, so a deserialized instance has them null until they are assigned again.
    /// </summary>
    [Serializable]
    public abstract class SystemActionDef
    {
        [NonSerialized]
        [IgnoreForCompare]
        public QuickActionMetaData ActionDef;
        [NonSerialized]
        protected FormActionParams ActionParams;


        protected string ParentTransactionForLog;

        [NonSerialized]
        public string ObjectOpKey;
        /// <summary>
        /// The base returns Regular. Only a subclass that returns AfterCommit here gets past the
        /// guard in AfterCommitExecute.
        /// </summary>
        public virtual QuickActionExecutionStep ExecutionStep
        {
            get { return QuickActionExecutionStep.Regular; }
        }
        protected AfterCommitParams AfterCommitParams { get; set; }

        public bool IsComponentAction;
        public string CompositeActionRecId;

        /// <summary>
        /// ThreadStatic gives each thread its own flag, so an evaluation parse on one thread does
        /// not relax error checks for parses on other threads.
        /// </summary>
        [ThreadStatic]
        private static bool _isParsingExpressionsForEvaluation;

        public void SetActionParams(FormActionParams actionParams)
        {
            ActionParams = actionParams;
        }

        /// <summary>
        /// Stores the parameters even when recId is empty, but then returns before resolving a type
        /// or adding an object operation. It throws ActionException when the transaction has no
        /// operation for the action's table or its group members.
        /// </summary>
        public virtual void Prepare(ObjectTransaction transaction, string recId, FormActionParams actionParams)
        {
            ActionParams = actionParams;
            if (string.IsNullOrEmpty(recId))
            {
                return;
            }

            string concreteObjectType = GetConcreteObjectType(transaction, recId);
            if (concreteObjectType == null)
            {
                throw new ActionException(S._E("Transaction does not contain an operation for the object type {0} or its group members", ActionDef.TableRef));
            }

            List<string> updatedFields = new List<string>();

            if (actionParams != null)
            {
                // Prompt values are handed to the hook before the form field names are collected.
                // The base hook does nothing.
                HandlePrompt(actionParams.promptFields);
                updatedFields.AddRange(actionParams.formNames);
            }

            //If action params passed a related ref for the target object, use that, otherwise set the concrete type we've resolved above.
            if (actionParams != null && !string.IsNullOrEmpty(actionParams.actualObjectType)
                && recId == actionParams.objectId)
            {
                ActionDef.TableRef = actionParams.actualObjectType;
            }
            else 
            {
                ActionDef.TableRef = concreteObjectType;
            }

            // The operation is registered under the resolved concrete type, even when
            // ActionDef.TableRef was just set to the type passed in the parameters.
            transaction.AddObjectOp(concreteObjectType, recId, updatedFields.ToArray());
        }

        /// <summary>
        /// Tries three assembly-qualified names in turn. For ActionType "Foo" these are
        /// ServiceManager.Action.Actions.FooActionDef in ServiceManager.Action, then
        /// SaaS.WebUI.Action.FooActionDef in SaaS.WebUI, then the same name in
        /// ServiceManager.ActionShared. It throws ActionException for null metadata or when none of
        /// the three resolves.
        /// </summary>
        public static SystemActionDef GetRuntimeInstance(QuickActionMetaData actionDef)
        {
            if (actionDef == null)
            {
                throw new ActionException(S._E("Cannot create quick action runtime instance for NULL action meta data."));
            }

            Type actionType = Type.GetType(string.Format("ServiceManager.Action.Actions.{0}ActionDef, ServiceManager.Action", actionDef.ActionType));
            if (actionType == null)
            {
                actionType = Type.GetType(string.Format("SaaS.WebUI.Action.{0}ActionDef, SaaS.WebUI", actionDef.ActionType));
            }

            if (actionType == null)
            {
                actionType = Type.GetType(string.Format("SaaS.WebUI.Action.{0}ActionDef, ServiceManager.ActionShared", actionDef.ActionType));
                if (actionType == null)
                {
                    throw new ActionException(S._E("Cannot create quick action runtime instance for unknown action type {0}.", actionDef.ActionType));
                }
            }

            // The resolved type needs a public parameterless constructor. A new instance is
            // created on every call and given the metadata.
            var result = actionType.GetConstructor(Type.EmptyTypes).Invoke(null) as SystemActionDef;
            result.ActionDef = actionDef;
            return result;
        }

        /// <summary>
        /// Forwards to the full overload with no outer table reference.
        /// </summary>
        public static ExpressionMetaData ParseExpressionText(string expressionText, string type, string tableRef, string otherTableRef, bool doDetailedValidation, ISessionContext context, bool allowVariables = false, string otherTableDesignator = null, ExpressionFunction.EvalContext evalContext = ExpressionFunction.EvalContext.QuickAction)
        {
            return ParseExpressionText(expressionText, type, tableRef, otherTableRef, null, doDetailedValidation, context, allowVariables, otherTableDesignator, evalContext);
        }

        public static ExpressionMetaData ParseExpressionText(string expressionText, string type, string tableRef, string otherTableRef, string outerTableRef, bool doDetailedValidation, ISessionContext context, bool allowVariables = false, string otherTableDesignator = null, ExpressionFunction.EvalContext evalContext = ExpressionFunction.EvalContext.QuickAction)
        {
            // Blank or whitespace text gives null instead of an expression, so callers must allow
            // for null results.
            if (string.IsNullOrWhiteSpace(expressionText))
            {
                return null;
            }

            var status = new ExpressionStatus.Status(context, tableRef)
            {
                otherTableRef = otherTableRef,
                otherTableDesignator = !string.IsNullOrEmpty(otherTableRef) ? "OtherObject" : otherTableDesignator,
                allowVariables = allowVariables,
                doDetailedValidation = doDetailedValidation,
                functionEvalContext = evalContext,
                outerTableRef = outerTableRef
            };

            ExpressionMetaData exprMeta = ExpressionParser2.ParseExpression(expressionText, type, status);
            if (ShouldRaiseExpressionErrors(status))
            {
                throw new ActionException(S._E(status.ComposeMessage()));
            }
            // Even when the status has only warnings, a null or empty field reference in the
            // result throws. The table reference in the message has trailing '#' characters
            // trimmed.
            if (status.HasWarnings() && exprMeta.FieldRefs.Any(string.IsNullOrEmpty))
            {
                throw new ActionException(S._E("Null or empty field reference in {0} parsed expression from: {1}.", tableRef.TrimEnd('#'), expressionText));
            }

            return exprMeta;
        }

        /// <summary>
        /// Outside ParseExpressionsForEvaluation, any error raises. During it, only parse errors
        /// raise, so other validation errors are tolerated while expressions are prepared for
        /// evaluation.
        /// </summary>
        private static bool ShouldRaiseExpressionErrors(ExpressionStatus.Status status)
        {
            if(!_isParsingExpressionsForEvaluation)
            {
                return status.HasErrors();
            }

            return status.HasParseErrors();
        }

        public void SetParentTransactionForLog(string parentTransactionLog)
        {
            ParentTransactionForLog = parentTransactionLog;
        }

        /// <summary>
        /// The base does nothing. Subclasses override this overload, and callers reach it through
        /// the internal overload below.
        /// </summary>
        protected virtual void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null)
        {

        }

        /// <summary>
        /// Runs the action and turns a RegexMatchTimeoutException into an ActionException naming
        /// the action type, the action name, the pattern and the input. The original exception is
        /// kept as the inner exception.
        /// </summary>
        internal virtual void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, DataLayer.IExecuteAction executeAction, string compositeActionRecId = null)
        {
            try
            {
                Execute(transaction, gridCtx, recId, response, postActions, relatedObject, compositeActionRecId);
            }
            catch (RegexMatchTimeoutException eR)
            {
                throw new ActionException(S._E("Regular expression timeout error in {0} '{1}' with pattern '{2}' for input: {3}.",
                    ActionDef.ActionType, ActionDef.Name, eR.Pattern, eR.Input), eR);

            }
        }

        public virtual void Finalize(ObjectTransaction transaction, bool gridCtx, string recId, SaveResponseErrors errors, List<object[]> postActions)
        {
        }

        public virtual void PostAction(SaveResponseErrors errors, List<object[]> postActions, ISessionContext sessioncontext,
            bool isObjectTransactionContext)
        {
            
        }

        /// <summary>
        /// The base only guards. It throws NotSupportedException for any action whose ExecutionStep
        /// is not AfterCommit and otherwise does nothing.
        /// </summary>
        public virtual void AfterCommitExecute(ObjectTransaction transaction)
        {
            if(ExecutionStep != QuickActionExecutionStep.AfterCommit)
            {
                throw new NotSupportedException("AfterCommitExecute should not be called for actions, other that AfterCommit");
            }
        }

        protected virtual void HandlePrompt(List<PromptField> promptFields)
        {
            
        }

        public virtual void ValidateQuickAction(ISessionContext context)
        {

        }

        public virtual void AfterSaveQuickActionDefinition(ISessionContext context)
        {
        }

        public virtual List<PromptField> BuildEmptyPromptFields()
        {
            return new List<PromptField>();
        }

        public virtual bool NeedsPrompt()
        {
            return false;
        }

        public virtual void ParseExpressions(string tableRef, string otherTableRef, bool doDetailedValidation, ISessionContext sessionContext)
        {

        }

        /// <summary>
        /// Sets the thread-static flag around a detailed-validation ParseExpressions call. The
        /// finally block clears the flag even when parsing throws, so later parses on this thread
        /// go back to the strict error check.
        /// </summary>
        protected void ParseExpressionsForEvaluation(string tableRef, string otherTableRef, ISessionContext sessionContext)
        {
            _isParsingExpressionsForEvaluation = true;
            try
            {
                ParseExpressions(tableRef, otherTableRef, true, sessionContext);
            }
            finally
            {
                _isParsingExpressionsForEvaluation = false;
            }
        }
        /// <summary>
        /// Passes the table's reference to the string overload and reloads metadata only when that
        /// overload changed it. For example, the base string overload sets tableRef to null, so for
        /// a table "X" tableMeta ends up null.
        /// </summary>
        public virtual void CollectionOfExpressionList(out List<ExpressionMetaData> expressionMetaList, ref ITableMetaData tableMeta, ISessionContext sessionContext)
        {
            string tableRef = tableMeta.TableRef;
            CollectionOfExpressionList(out expressionMetaList, ref tableRef, sessionContext);
            if (tableRef != tableMeta.TableRef)
            {
                tableMeta = tableRef == null ? null : Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            }
        }

        /// <summary>
        /// The base reports no expressions and clears tableRef, which tells the metadata overload
        /// there is no table.
        /// </summary>
        public virtual void CollectionOfExpressionList(out List<ExpressionMetaData> expressionMetaList,
            ref string tableRef, ISessionContext sessionContext)
        {
            expressionMetaList = null;
            tableRef = null;
        }

        public static readonly String[] DefaultLocalizedProperties = { "Name", "Description", "GroupName", "ExecConfirmMsg" };
        /// <summary>
        /// Returns a new list built from the shared static array, so callers can add entries
        /// without changing DefaultLocalizedProperties.
        /// </summary>
        public virtual List<string> GetLocalizedProperties(ISessionContext sessionContext)
        {
            return new List<string>(DefaultLocalizedProperties);
        }

        /// <summary>
        /// Does nothing for a missing or null prompt. When both the object type and the field name
        /// are set, it fills in missing details from table metadata. Precision is taken from the
        /// field's scale only for non-stored prompts whose field exists, and the validation list
        /// name is looked up only when ValidList is empty and the field is validated. The prompt is
        /// then added to both the response and the transaction.
        /// </summary>
        protected void HandlePromptException(ObjectTransaction transaction, string objectId, SaveAndActionResponse response, PromptException ex)
        {
            if(ex.PromptData == null || ex.PromptData.IsNullPrompt())
            {
                return;
            }
            
            if (!String.IsNullOrEmpty(ex.PromptData.PromptObjectType) && !String.IsNullOrEmpty(ex.PromptData.FieldName))
            {
                string fieldName = ex.PromptData.FieldName;
                var objMeta = Meta.Readonly.Get<ITableMetaData>(ex.PromptData.PromptObjectType, transaction.SessionContext);

                if (!ex.PromptData.IsStoredPrompt && objMeta.Fields.ContainsKey(fieldName))
                {
                    ex.PromptData.Precision = objMeta.Fields[fieldName].Scale;
                }
                if (String.IsNullOrEmpty(ex.PromptData.ValidList))
                {
                    IValidatedFieldMetaData vF;
                    if(objMeta.ValidatedFields.TryGetValue(fieldName, out vF))
                    {
                        ex.PromptData.ValidList =
                            Meta.Readonly.Get<IValidationListDefinition>(vF.ValidatorRef, transaction.SessionContext).Name;
                    }
                }
            }

            response.AddPromptRequiredData(ex.PromptData);
            transaction.AddPromptData(ex.PromptData, objectId);
        }

        /// <summary>
        /// Falls back to the action's own table reference when no tableRef is given.
        /// </summary>
        protected string GetConcreteObjectType(ObjectTransaction transaction, string recId, string tableRef = null)
        {
            return transaction.GetConcreteObjectType(recId, tableRef ?? ActionDef.TableRef);
        }

        protected T CloneObject<T>(T src) where T : ICloneable
        {
            return (T)src.Clone();
        }

        /// <summary>
        /// Immutable pair of a related table reference and the resolver for that related record's
        /// field values.
        /// </summary>
        public class RelatedObjectContext
        {
            public string TableRef { get; private set; }
            public IFieldResolver Data { get; private set; }

            public RelatedObjectContext(string tableRef, IFieldResolver fieldResolver)
            {
                TableRef = tableRef;
                Data = fieldResolver;
            }
        }

        /// <summary>
        /// Links a found record to the record it was reached from, so a chain of PrecedingObjectRef
        /// leads back to the starting record.
        /// </summary>
        public class ActionObjectRef
        {
            public ActionObjectRef PrecedingObjectRef;
            public string RecId;
            public string TableRef;
        }

        /// <summary>
        /// Runs one query per input ref. Each query joins tableRef to the table named in
        /// relationship[0] through relationship[1] under the alias "ch" plus level, and filters on
        /// the input record's primary key. Every child row becomes an ActionObjectRef pointing back
        /// at its parent ref.
        /// </summary>
        protected List<ActionObjectRef> GetChildRecords(ObjectTransaction transaction, ActionObjectRef[] refs, string tableRef, int level,
            string[] relationship)
        {
            var _list = new List<ActionObjectRef>();
            foreach (var objectRef in refs)
            {
                // Each query uses the transaction's connection, so it reads through the same
                // connection as the transaction.
                var objQuery = new ObjectQuery(transaction.SessionContext, false) { Connection = transaction.GetConnection() };
                var ot = objQuery.AddTable(tableRef);
                var child = objQuery.AddRelatedTable("ch" + level, relationship[0], ot, relationship[1]);
                objQuery.AddWhere((r) => (r.of[ot, ot.Table.PrimaryKeyFieldRef] == objectRef.RecId));
                _list.AddRange(objQuery.Select((r) => new ActionObjectRef
                {
                    PrecedingObjectRef = objectRef,
                    RecId = r.of[child, child.Table.PrimaryKeyFieldRef],
                    TableRef = GetConcreteObjectType(transaction, r.of[child, child.Table.PrimaryKeyFieldRef], child.Table.TableRef)
                }));
            }
            return _list;
        }

        /// <summary>
        /// Splits the path on '|' and walks the segments in reverse, each segment being
        /// "Table.Relationship". For example, "B.r2|C.r1" with action table A sets topRef to "A.r1"
        /// and steps to C, then sets parentRef to "C.r2" and steps to B. Only the records at the
        /// last level are returned. topRef and parentRef keep the caller's values when the path has
        /// too few segments to reach them.
        /// </summary>
        protected List<ActionObjectRef> GetChildRecords(ObjectTransaction transaction, string recId, string relationshipPath,
            ref string topRef, ref string parentRef)
        {
            var _list = new List<ActionObjectRef>();
            IEnumerable<string> relPath = relationshipPath.Split('|').Reverse();
            var aor = new ActionObjectRef {RecId = recId, TableRef = ActionDef.TableRef};
            _list.Add(aor);
            string tableRef = ActionDef.TableRef;
            int level = 0;
            foreach (var relationship in relPath)
            {
                string[] relation = relationship.Split('.');
                if (level == 0)
                {
                    topRef = tableRef + "." + relation[1];
                }
                else if (level == 1)
                {
                    parentRef = tableRef + "." + relation[1];
                }
                _list = GetChildRecords(transaction, _list.ToArray(), tableRef, level, relation);
                tableRef = relation[0];
                level++;
            }
            return _list;
        }

        /// <summary>
        /// Returns the input unchanged when it has no expression or the related context is null.
        /// Otherwise each bracketed reference, other than [top.] and [parent.], is checked. One
        /// that parses as a related reference on the op's table, matches the context's table
        /// exactly or as a prefix, and has a matching relationship on the op's table is rewritten
        /// to "(other)" followed by its next field reference.
        /// </summary>
        protected FieldValue PreProcessRelatedFieldReferences(ObjectTransaction transaction, ObjectTransaction.ObjectOp op,
            FieldValue fieldValue, RelatedObjectContext relatedObjectContext)
        {
            if (fieldValue.Expression == null ||
                relatedObjectContext.IsNullRelatedObject())
            {
                return fieldValue;
            }
            FieldValue ret = fieldValue;
            for (var i = 0; i < fieldValue.Expression.FieldRefs.Count; ++i)
            {
                var fieldRef = fieldValue.Expression.FieldRefs[i];
                RelatedFieldReference relatedFieldRef;
                if (fieldRef.Length > 0
                    && fieldRef[0] == '['
                    && !fieldRef.StartsWith("[top.]")
                    && !fieldRef.StartsWith("[parent.]")
                    && RelatedFieldReference.Parse(op.Table, fieldRef, out relatedFieldRef, transaction.SessionContext)
                    && (relatedObjectContext.TableRef == relatedFieldRef.TableRef
                        || relatedObjectContext.TableRef.StartsWith(relatedFieldRef.TableRef))
                    && op.Table.Relationships.Where(r => relatedFieldRef.IsMatchingRelationshipKey(r.Key))
                        .Select(r => r.Value).FirstOrDefault() != null)
                {
                    // Clones only on the first rewrite and then edits the clone, so when nothing
                    // matches the caller gets back the same instance.
                    if (ReferenceEquals(ret, fieldValue))
                    {
                        ret = (FieldValue)(fieldValue.Clone());
                    }
                    string newFieldRef = "(other)" + relatedFieldRef.NextFieldRef;
                    ret.Expression.FieldRefs[i] = newFieldRef;
                    // Only a transaction-backed resolver gets the referred value ensured in the
                    // transaction for the rewritten field.
                    if (!relatedObjectContext.Data.IsNullFieldResolver() && relatedObjectContext.Data is ObjectTransactionFieldResolver)
                    {
                        transaction.EnsureReferredValueForField(relatedObjectContext.Data.Id, relatedFieldRef.NextFieldRef);
                    }
                    // remove record(parent.)[||01R0N] from [[parent.]||01R0N] for the record on other object
                    ExpressionUtils.Traverse(ret.Expression.Tree, (IExpressionNode node) =>
                    {
                        // Matches only the field node for the reference just rewritten, by
                        // comparing its FieldIndex with i.
                        if (node.Kind == ExpressionMetaData.NodeKind.Field && ((IFieldNode)node).FieldIndex == i)
                        {
                            var fnode = (ExpressionMetaData.FieldNode) node;
                            if (fnode.Details != null && fnode.Details.Kind == ExpressionMetaData.NodeKind.Selection)
                            {
                                var efnode = (ExpressionMetaData.SelectionNode) fnode.Details;
                                if (efnode.Container != null && efnode.Container.Kind == ExpressionMetaData.NodeKind.Relationship &&
                                    ((ExpressionMetaData.RelationshipNode) efnode.Container).RelationshipKind ==
                                    ExpressionMetaData.RelationshipKind.Record)
                                {
                                    efnode.Container = null;
                                }
                            }
                        }
                    });
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads the foreign-key value from the current operation and looks for an operation in the
        /// transaction whose key field equals it and whose table is the related table or its root.
        /// For OtherTable direction the FK field is read and the PK field is matched; for ThisTable
        /// the PK field is read and the FK field is matched. It succeeds only for an implicit
        /// relationship with cardinality One on the far side, and relatedId is null otherwise.
        /// </summary>
        protected static bool TryGetRelatedId(ObjectTransaction.ObjectOp currentObjectOp, ObjectTransaction transaction, IRelationshipMetaData relationship, ITableMetaData relatedTableMeta, out string relatedId)
        {
            string fkField = relationship.Direction == RelationshipDirection.OtherTable ? relationship.ForeignKey.FKField : relationship.ForeignKey.PKField.ToThisRecord();
            string pkKey = relationship.Direction == RelationshipDirection.OtherTable ? relationship.ForeignKey.PKField.ToThisRecord() : relationship.ForeignKey.FKField.ToThisRecord();
            object fkValue = currentObjectOp.GetValue(fkField);

            // The null check inside the predicate means a null foreign-key value never matches any
            // operation.
            ObjectTransaction.ObjectOp relatedOp = transaction.Ops.Values.FirstOrDefault(x =>
                fkValue != null
                && x.HasCurrentValue(pkKey) && Equals(x.GetValue(pkKey), fkValue)
                && (x.Table.TableRef == relatedTableMeta.TableRef ||
                    x.Table.TableRef == relatedTableMeta.GetRootTableRef()));

            bool ret = relatedOp != null
                       && (relationship.Implementation == RelationshipImplementation.Implicit)
                       && (
                           (relationship.Direction == RelationshipDirection.OtherTable && relationship.ThereCardinality == RelationshipCardinality.One)
                           || (relationship.Direction == RelationshipDirection.ThisTable && relationship.HereCardinality == RelationshipCardinality.One)
                           );

            relatedId = ret ? relatedOp.Id : null;

            return ret;
        }

        protected void ExtractExpressions(List<string> values, List<ExpressionMetaData> list, ISessionContext sessionContext)
        {
            foreach (var v in values)
            {
                ExtractExpressions(v, list, sessionContext);
            }
        }

        /// <summary>
        /// Each embedded expression is parsed as a string expression against the action's table,
        /// without detailed validation. If an extracted expression is blank, a null entry is
        /// appended.
        /// </summary>
        protected void ExtractExpressions(string value, List<ExpressionMetaData> list, ISessionContext sessionContext, string otherTableRef = null)
        {
            foreach (string exprInText in ExpressionUtils.ExtractExpressions(value))
            {
                list.Add(ParseExpressionText(exprInText, "string", ActionDef.TableRef,
                    otherTableRef, false, sessionContext));
            }
        }

        /// <summary>
        /// Delegates to the transaction's ordered update, which receives the errors collection.
        /// </summary>
        protected void SetFieldValue(ObjectTransaction transaction, string objectId, string fieldName, object value, SaveResponseErrors errors)
        {
            transaction.SetUpdateFieldOrdered(objectId, fieldName, value, errors);
        }

        /// <summary>
        /// Builds the same type name as the second candidate in GetRuntimeInstance, written without
        /// a space after the comma.
        /// </summary>
        public static string ActionTypeNameFromActionType(string actionType)
        {
            return string.Format("SaaS.WebUI.Action.{0}ActionDef,SaaS.WebUI", actionType);
        }
    }
}
