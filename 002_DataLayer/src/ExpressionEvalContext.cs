/*
 * Holds the state one expression evaluation needs and runs that evaluation. The state covers the
 * this, other and outer record resolvers, session and connection, action and prompt details, and
 * the record selection resolver. The static GetValue entry points prepare the expression metadata,
 * build a context, hand the tree to ExpressionEval.GetNodeValue and unwrap a data value result,
 * while the prompt-oriented methods return the raw node value. The prompt lookups check an
 * injected prompt resolver first, then the prompt parameters of the current object transaction.
 * Record setters keep the selection resolver's reference cache in step, so replacing a record
 * after the selector exists needs a cache-capable selector.
 */
using Mod.DataLayer.Utilities;
using Mod.Framework.Utilities;
using Mod.Shared.Definition.Attribute;
using ServiceManager.SignalR.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer
{
    public partial class ExpressionEvalContext : IExpressionEvalContext
    {
        /// <summary>
        /// Backing fields for the record properties, whose setters also update the selection cache.
        /// </summary>
        private IFieldResolver thisRecord;
        private IFieldResolver otherRecord;
        private IFieldResolver outerRecord;
        /// <summary>
        /// Built by the constructors over the initial records; the record setters push later record
        /// changes into it.
        /// </summary>
        private ISelectionResolver selectionEval;

        /// <summary>
        /// Forwards with NullsAreEquals false and no rule name, and leaves the action, field and
        /// prompt details unset.
        /// </summary>
        public ExpressionEvalContext(List<string> fieldRefs, IFieldResolver thisRecord, IFieldResolver otherRecord, IFieldResolver outerRecord, ISessionContext sessionContext, IConnection connection)
            : this(fieldRefs, thisRecord, otherRecord, outerRecord, sessionContext, connection, false, null)
        {
        }

        public ExpressionEvalContext(List<string> fieldRefs, IFieldResolver thisRecord, IFieldResolver otherRecord, IFieldResolver outerRecord, ISessionContext sessionContext, IConnection connection,
            bool nullsAreEquals = false, string ruleName = default)
        {
            // Records are assigned while selectionEval is still null, so UpdateSelectionEvalCache
            // does nothing here; the selector created last receives the records directly instead.
            FieldRefs = fieldRefs;
            ThisRecord = thisRecord;
            OtherRecord = otherRecord;
            OuterRecord = outerRecord;
            SessionContext = sessionContext;
            Connection = connection;
            ActionId = default;
            FunctionEval = new FunctionEvalImpl();
            RecordResolver = EmptyRecordResolver.Instance;
            NullsAreEquals = nullsAreEquals;
            RuleName = ruleName;
            // Created last so that it sees the final record resolvers.
            SelectionEval = new ObjectTransactionRecordSelector(sessionContext, connection, thisRecord, otherRecord, outerRecord);
        }

        /// <summary>
        /// The action and prompt-aware constructor; unlike the other one it never takes a
        /// NullsAreEquals value and always leaves it false.
        /// </summary>
        public ExpressionEvalContext(List<string> fieldRefs, IFieldResolver thisRecord, IFieldResolver otherRecord, IFieldResolver outerRecord, ISessionContext sessionContext, IConnection connection,
                                     Guid? actionId = null, PromptData.FieldInfo fieldInfo = null, string objectType = null, ICachedRecordResolver recordResolver = null, string ruleName = null, string promptObjectType=null, string promptObjectId=null, string compositeActionRecId=null, string parentActionExecutionInstanceId =null)
        {
            FieldRefs = fieldRefs;
            ThisRecord = thisRecord;
            OtherRecord = otherRecord;
            OuterRecord = outerRecord;
            SessionContext = sessionContext;
            Connection = connection;
            ActionId = actionId;
            FieldName = fieldInfo?.FieldName;
            FieldType = fieldInfo?.FieldType;
            // A missing fieldInfo gives a length of 0 and null name and type.
            FieldLength = fieldInfo == null ? 0 : fieldInfo.FieldLength;
            ObjectType = objectType;
						PromptObjectId=promptObjectId;
						PromptObjectType=promptObjectType;
            FunctionEval = new FunctionEvalImpl();
            // Falls back to the shared empty resolver, so RecordResolver is not left null.
            RecordResolver = recordResolver ?? EmptyRecordResolver.Instance;
            NullsAreEquals = false;
            RuleName = ruleName;
            SelectionEval = new ObjectTransactionRecordSelector(sessionContext, connection, thisRecord, otherRecord, outerRecord);
            CompositeActionRecId = compositeActionRecId;
            ParentActionExecutionInstanceId = parentActionExecutionInstanceId;
        }

        /// <summary>
        /// Two-record form; the outer record is passed on as null.
        /// </summary>
        public static object GetValue(MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData e, IFieldResolver thisRecord, IFieldResolver otherRecord, ISessionContext sessionContext, IConnection connection = null, ExpressionEvals expressionEvals = null, string tableRef = null, ISelectionResolver selection = null,
            IPromptResolver prompt = null, bool useTzOffset = false, string ruleName = default)
        {
            return GetValueImpl(e, thisRecord, otherRecord, null, sessionContext, connection, expressionEvals, tableRef, selection, prompt, useTzOffset, ruleName);
        }

        public static object GetValue(MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData e, IFieldResolver thisRecord, IFieldResolver otherRecord, IFieldResolver outerRecord, ISessionContext sessionContext, IConnection connection = null, ExpressionEvals expressionEvals = null, 
            string tableRef = null, ISelectionResolver selection = null, IPromptResolver prompt = null, bool useTzOffset = false, string ruleName = default, string compositeActionId= null, string parentActionExecutionInstanceId=null)
        {
            return GetValueImpl(e, thisRecord, otherRecord, outerRecord, sessionContext, connection, expressionEvals, tableRef, selection, prompt, useTzOffset, ruleName, compositeActionId, parentActionExecutionInstanceId);
        }

        /// <summary>
        /// Uses a fresh connection, no table reference, selection, prompt resolver or evaluator
        /// set, and no time zone offset.
        /// </summary>
        internal static object GetValueInternal(MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData e, IFieldResolver thisRecord, IFieldResolver otherRecord, ISessionContext sessionContext)
        {
            return GetValueImpl(e, thisRecord, otherRecord, null, sessionContext, null, null, null, null, null, false, null);
        }

        /// <summary>
        /// When outerConnection is null a Connection is opened from the session and closed in the
        /// finally block, even on exceptions or the early null return; a caller-supplied connection
        /// is left open for the caller.
        /// </summary>
        private static object GetValueImpl(MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData e, IFieldResolver thisRecord, IFieldResolver otherRecord, IFieldResolver outerRecord, ISessionContext sessionContext, IConnection outerConnection = null, ExpressionEvals expressionEvals = null, string tableRef = null, ISelectionResolver selection = null,
                                           IPromptResolver prompt = null, bool useTzOffset = false, string ruleName = default, string compositeActionId = null, string parentActionExecutionInstanceId=null)
        {
            var connection = outerConnection ?? new Connection(sessionContext);
            try
            {
                var preparedExp = new Expressions.ExpressionPreparer(connection).PrepareExpressionForServer(e, sessionContext);
                // A preparer result of null means nothing can be evaluated, and null is returned
                // without evaluating anything.
                if (preparedExp == null)
                {
                    return null;
                }

                // When no table reference is given and the this record is an object transaction
                // resolver, its table reference becomes the context's ObjectType; otherwise
                // ObjectType stays null.
                if (tableRef == null)
                {
                    if (thisRecord is ObjectTransactionFieldResolver thisObj)
                    {
                        tableRef = thisObj.ObjectReference.TableRef;
                    }
                }

                var evalContext = new ExpressionEvalContext(preparedExp?.FieldRefs?.ToList(), thisRecord: thisRecord, otherRecord: otherRecord, outerRecord: outerRecord, sessionContext: sessionContext, connection: connection, objectType: tableRef)
                { PromptEval = prompt, UseTZOffset = useTzOffset, RuleName = ruleName, CompositeActionRecId= compositeActionId, ParentActionExecutionInstanceId = parentActionExecutionInstanceId };
                // A caller-supplied selector replaces the one the constructor built over the three
                // records.
                if (selection != null)
                {
                    evalContext.SelectionEval = selection;
                }

                // The currency delegate is a lambda, so the default currency is looked up only
                // when evaluation asks for it.
                var value = ExpressionEval.GetNodeValue(preparedExp.Tree, evalContext, () => CurrencyController.DefaultCurrencyDelegate(sessionContext), expressionEvals: expressionEvals);
                //unwrap the data value
                if (value != null)
                {
                    // Exact type checks: only values whose runtime type is exactly ObjectDataValue
                    // or DataValue are unwrapped, and anything else, including subclasses, is
                    // returned as produced.
                    if (value.GetType() == typeof(ObjectDataValue))
                    {
                        value = ((ObjectDataValue)value).GetValue();
                    }
                    else if (value.GetType() == typeof(DataValue))
                    {
                        value = ((DataValue)value).GetValue();
                    }
                }
                return value;
            }
            finally
            {
                if (outerConnection == null)
                {
                    connection.Close();
                }
            }
        }


        /// <summary>
        /// Evaluates with action and prompt details on the context and returns the node value
        /// without unwrapping. The given connection is used as is and not closed; the outer record
        /// is null.
        /// </summary>
        public static object GetValueOrPrompt(MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData expressionMetaData, IFieldResolver thisRecord, IFieldResolver otherRecord, ISessionContext sessionContext, IConnection dbConnection,
            string actionId=null, string actionObjectType=null, PromptData.FieldInfo fieldInfo=null, ExpressionEvals expressionEvals=null, ICachedRecordResolver cachedRecordResolver=null, string ruleName = default, ISelectionResolver recordSelector = null,
            string promptObjectType=null, string promptObjectId=null, string compositeActionRecId = null, string collectionItem=null, string parentActionExecutionInstanceId=null)
        {
            // A non-null actionId must be a parseable GUID string, or the Guid constructor throws
            // a FormatException.
            Guid? guidActionId = actionId == null ? (Guid?)null : new Guid(actionId);
            var preparedExp = new Expressions.ExpressionPreparer(dbConnection).PrepareExpressionForServer(expressionMetaData, sessionContext);
            if (preparedExp == null)
            {
                return null;
            }

            var evalContext = new ExpressionEvalContext(preparedExp?.FieldRefs?.ToList(), thisRecord: thisRecord, otherRecord: otherRecord, null, sessionContext: sessionContext, connection: dbConnection, actionId: guidActionId, fieldInfo: fieldInfo, objectType: actionObjectType, cachedRecordResolver,
                ruleName: ruleName, promptObjectType: promptObjectType, promptObjectId: promptObjectId, compositeActionRecId: compositeActionRecId, parentActionExecutionInstanceId: parentActionExecutionInstanceId);

            // Only a non-null collection item is copied, so the context keeps its own value
            // otherwise.
            if (collectionItem != null)
            {
                evalContext.CurrentCollectionItem = collectionItem;
            }
            if (recordSelector != null)
            {
                evalContext.SelectionEval = recordSelector;
            }
            return ExpressionEval.GetNodeValue(preparedExp.Tree, evalContext, () => CurrencyController.DefaultCurrencyDelegate(sessionContext), expressionEvals: expressionEvals);
        }

        /// <summary>
        /// A prompt resolver, when set, always decides the result. Otherwise the first transaction
        /// prompt matches when its label equals the message and its object type equals ObjectType.
        /// Its ActionId must equal this context's ActionId or be empty. With ActionId null, only
        /// prompts whose ActionId is "" can match.
        /// </summary>
        public PromptData FindPromptData(string message)
        {
            if (PromptEval != null)
            {
                return PromptEval.FindPromptData(message, this);
            }

            if (ThisRecord is ObjectTransactionFieldResolver thisOTR && thisOTR.GetObjectTransaction().PromptParams is List<PromptData> prompts)
            {
                return prompts.Find(promtData => ((ActionId.HasValue && promtData.ActionId == ActionId.Value.ToString()) || promtData.ActionId == "")
                && promtData.ActionObjectType == ObjectType && promtData.Label == message); 
            }

            return null;
        }

        /// <summary>
        /// Same matching as FindPromptData plus an exact field name; when a prompt resolver is set,
        /// fieldName plays no part and the resolver gets only the message.
        /// </summary>
        public PromptData FindStoredPrompt(string message,string fieldName)
        {
            if (PromptEval != null)
            {
                return PromptEval.FindPromptData(message, this);
            }

            if (ThisRecord is ObjectTransactionFieldResolver thisOTR && thisOTR.GetObjectTransaction().PromptParams is List<PromptData> prompts)
            {
                return prompts.Find(promtData => ((ActionId.HasValue && promtData.ActionId == ActionId.Value.ToString()) || promtData.ActionId == "")
                && promtData.ActionObjectType == ObjectType && promtData.Label == message && promtData.FieldName==fieldName); 
            }

            return null;
        }

        public PromptData FindStoredPromptData(string promptName)
        {
            // The repository is created for each call, with null as its second constructor
            // argument.
            DataLayer.StoredPrompts.IStoredPromptRepository storedPromptRepository = new StoredPrompts.StoredPromptRepository(SessionContext, null);
            StoredPrompts.Definition.StoredPrompt storedPrompt = storedPromptRepository.GetStoredPromptByPromptName(promptName);
            // An unknown prompt name yields null rather than an empty PromptData.
            if (storedPrompt == null)
                return null;
            // Password and Required are fixed to false. The label falls back to "Select value : "
            // when the prompt details are blank, and ValidList carries the object name only for
            // the "Pick List" prompt type.
            return  new PromptData
            {
                DefaultValue = storedPrompt.DefaultValue,
                FieldLength = storedPrompt.FixedLength,
                FieldType = storedPrompt.PromptType,
                Label = string.IsNullOrWhiteSpace(storedPrompt.PromptDetails) ? "Select value : " : storedPrompt.PromptDetails,
                PromptName = storedPrompt.PromptName,
                Password = false,
                Precision = storedPrompt.DecimalPrecision,
                Required = false,
                PromptObjectType = GetTableRef(storedPrompt.Association),
                IsStoredPrompt = true,
                PromptBoxHeight = storedPrompt.PromptBoxHeight,
                PromptBoxWidth = storedPrompt.PromptBoxWidth,
                IsMultiline = storedPrompt.IsMultiline,
                IsCurrency =storedPrompt.IsCurrency,
                ObjectName=storedPrompt.ObjectName,
                ValidList = storedPrompt.PromptType == "Pick List" ? storedPrompt.ObjectName : "",
                DisplayFieldName=storedPrompt.FieldName,
                DiffFieldName=storedPrompt.DiffFieldName,
                OnlyFromList=storedPrompt.OnlyFromList,
                RePrompt=storedPrompt.RePrompt,
                Constraints=storedPrompt.Constraints,
                DefaultValueExpression=storedPrompt.DefaultValueExpression
            };
        }

        /// <summary>
        /// Turns a business object name into a table reference by adding "#" when it has none:
        /// "Incident" becomes "Incident#" and "Incident#" is unchanged. Null or empty input is
        /// returned as given.
        /// </summary>
        private string GetTableRef(string businessObject)
        {
            if (string.IsNullOrEmpty(businessObject))
                return businessObject;
            if (!businessObject.Contains("#"))
                return businessObject + "#";
            return businessObject;
        }

        /// <summary>
        /// Overridable variant that evaluates the metadata tree directly without calling
        /// ExpressionPreparer, takes field references from the metadata itself and returns the
        /// unwrapped node value. The given connection is not closed.
        /// </summary>
        public virtual object EvaluteExpressionValueOrPrompt(MetaDataDefinition.Revisions.R1.ReadOnly.IExpressionMetaData expressionMetaData, IFieldResolver thisRecord, IFieldResolver otherRecord, ISessionContext sessionContext, IConnection connection,
            string actionId=null, string objectType=null, PromptData.FieldInfo fieldInfo=null, ExpressionEvals expressionEvals=null, ICachedRecordResolver cachedRecordResolver=null, string ruleName = default, ISelectionResolver recordSelector = null,
            string promptObjectType=null, string promptObjectId=null, string compositeActionRecId = null)
        {
            Guid? guidActionId = actionId == null ? (Guid?)null : new Guid(actionId);
            // The context is built before the null check, so the constructor must tolerate null
            // field references; null metadata then returns null without evaluating.
            IExpressionEvalContext evalContext = new ExpressionEvalContext(thisRecord: thisRecord, otherRecord: otherRecord, outerRecord: null, sessionContext: sessionContext, connection: connection, fieldRefs: expressionMetaData?.FieldRefs?.ToList(), actionId: guidActionId, fieldInfo: fieldInfo, objectType: objectType,
                recordResolver: cachedRecordResolver, ruleName: ruleName, promptObjectType: promptObjectType, promptObjectId: promptObjectId, compositeActionRecId: compositeActionRecId);

            if (expressionMetaData == null)
            {
                return null;
            }

            if (recordSelector != null)
            {
                evalContext.SelectionEval = recordSelector;
            }
            return ExpressionEval.GetNodeValue(expressionMetaData.Tree, evalContext, () => CurrencyController.DefaultCurrencyDelegate(sessionContext), expressionEvals: expressionEvals);
        }

        public List<string> FieldRefs { get; set; }

        public IFunctionEval FunctionEval { get; set; }

        public IPromptResolver PromptEval { get; set; }

        public ICachedRecordResolver RecordResolver { get; set; }

        public ISessionContext SessionContext { get; set; }

        /// <summary>
        /// Set only from inside this class, such as in the GetValueImpl initializer.
        /// </summary>
        public bool UseTZOffset { get; private set; }

        public IFieldResolver ThisRecord
        {
            get { return thisRecord; }
            // After construction, assigning a non-null record when a selector exists registers it
            // with the selector's cache, or throws when the selector cannot cache references.
            set
            {
                thisRecord = value;
                UpdateSelectionEvalCache(ObjectReference.ThisObject, thisRecord);
            }
        }

        public IFieldResolver OtherRecord
        {
            get { return otherRecord; }
            set
            {
                otherRecord = value;
                UpdateSelectionEvalCache(ObjectReference.OtherObject, otherRecord);
            }
        }

        public IFieldResolver OuterRecord
        {
            get { return outerRecord; }
            set
            {
                outerRecord = value;
                UpdateSelectionEvalCache(ObjectReference.OuterObject, outerRecord);
            }
        }

        /// <summary>
        /// The setter does no cache work: records assigned later are registered only if the new
        /// selector implements ICachedObjectReferenceResolver, and a null selector turns
        /// registration off.
        /// </summary>
        public ISelectionResolver SelectionEval
        {
            get
            {
                return selectionEval;
            }
            set
            {
                selectionEval = value;
            }
        }

        /// <summary>
        /// Null unless supplied to the action-aware constructor; FindPromptData compares it by its
        /// string form.
        /// </summary>
        public Guid? ActionId;
        public IConnection Connection;
        public bool NullsAreEquals { get; set; }
        public string RuleName { get; set; }
        public int FieldLength;
        public string FieldName;
        public string FieldType;
        public bool ForceNeutralValues;
        public string ObjectType;
        public string PromptObjectType;
        public string PromptObjectId;
        public string CompositeActionRecId { get; set; }
        public string ParentActionExecutionInstanceId { get; set; }
        public virtual string CurrentCollectionItem { get; set; }

        /// <summary>
        /// Skips work when there is no selector yet, as during construction, or when the new
        /// resolver is null. A null record therefore leaves any earlier cached reference in place.
        /// The resolver is wrapped as a qualified resolver using the current Connection and
        /// SessionContext before being added under the given reference.
        /// </summary>
        private void UpdateSelectionEvalCache(ObjectReference objectReference, IFieldResolver fieldResolver)
        {
            if (selectionEval != null && fieldResolver != null)
            {
                if (selectionEval is ICachedObjectReferenceResolver selectionResolver)
                {
                    IQualifiedFieldResolver qualifiedResolver = AbsoluteReferences.CompositeQualifiedResolver.Create(fieldResolver, null, Connection, SessionContext);
                    selectionResolver.AddReference(objectReference, qualifiedResolver);
                }
                else
                {
                    // Selectors that do not cache object references cannot follow a record change,
                    // so the change fails instead of leaving the selector using the old record.
                    throw new InvalidOperationException("Unable to update 'This' or 'Other' records after SelectionEval was initialized.");
                }
            }
        }
    }

    
}
