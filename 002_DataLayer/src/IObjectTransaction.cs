/*
 * Declares a unit of work that queues object operations keyed by table reference and object id:
 * inserts, child inserts, updates, links and unlinks, deletes and purges. Field values can be read
 * back in several forms: original, database, current, and neutral or localized. Most write methods
 * report problems into a caller-supplied SaveResponseErrors instead of returning them. The
 * interface extends IDisposable and also declares Dispose itself, so an instance can be held in a
 * using block next to its Execute and Commit methods.
 */
using System;
using System.Collections.Generic;
using ServiceComponents.CentrallyConfigConstants;
using GalaxyBase;
using ServiceComponents.DataLayer;
using SaaS.ComponentConfigDefinition;
using ServiceComponents.TransactionScopeManagement;
using POST.Core.Actions;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Collections.Concurrent;

namespace DataLayer
{
	public interface IObjectTransaction : IDisposable
	{
		#region Properties
		/// <summary>
		/// The tracer type, like ObjectOpDictionary and ObjectOp, is nested in the
		/// ObjectTransaction class, so this contract depends on that concrete class for its member
		/// types.
		/// </summary>
		ObjectTransaction.IRuleTrace RuleTracer { get; }
		ObjectTransaction.ObjectOpDictionary Ops { get; }
		ISessionContext SessionContext { get; }
		/// <summary>
		/// Settable as well as readable, while Execute and ExecuteQuickAction also take a response
		/// argument of the same type directly.
		/// </summary>
		SaveAndActionResponse Response { get; set; }
		string CurrentCollectionItem { get; set; }
		/// <summary>
		/// The interface offers only a getter, so nothing declared here can change this flag.
		/// </summary>
		bool IsAfterCommitTransaction { get; }
		bool IsServiceBusSynchronizationContext { get; set; }
		/// <summary>
		/// Write-only: callers can set it, but the interface gives no getter to read it back.
		/// </summary>
		bool IsCallerHandlingSqlConstraintExceptions { set; }
		AttachmentsConfiguration AttachmentsConfiguration { get; set; }
		/// <summary>
		/// The current active prompt parameters to use during rule engine execution. Prompt parameters must be specifically set and will discontinue
		/// after the rule is committed.
		/// </summary>
		List<PromptData> PromptParams { get; set; }
		#endregion

		#region Methods
		IConnection GetConnection();

		/// <summary>
		/// Assigns system managed fields: Primary Key, Setup Site Id, Create User, Update user, Database timestamps, etc
		/// </summary>
		/// <param name="isForSave">true when invoked by Save</param>
		/// <param name="errors">returns detected errors</param>
		/// <returns>false when there is an error</returns>
		bool AssignSystemFields(bool isForSave, SaveResponseErrors errors);
		/// <summary>
		/// Takes no arguments and returns nothing; the database-value readers declared below are
		/// the only way this interface reads field values back.
		/// </summary>
		void FetchDBValues();
		/// <summary>
		/// Declared with params, so it can be called with no operations at all, which passes an
		/// empty array.
		/// </summary>
		void CheckContainers(params ObjectTransaction.ObjectOp[] referOps);
		void DisableCheckContainersById(string objectId);
		/// <summary>
		/// The values argument must be a concrete Dictionary, while neutralValues accepts any
		/// IDictionary.
		/// </summary>
		void SetExpressionReferredValues(string tableRef, string objectId, Dictionary<string, object> values, IDictionary<string, object> neutralValues);
		void SetReferredRelationships(string objectId, Dictionary<string, string> relationships);
		/// <summary>
		/// Callers that omit the last two arguments pass null for refObjectId and true for
		/// logSeverityErrorForRels.
		/// </summary>
		void EnsureReferredValueForField(string objectId, string fieldReference, string refObjectId = null, bool logSeverityErrorForRels = true);
		void InitializeObjectFieldValues(string recId, SaveResponseErrors errors);
		/// <summary>
		/// Here doDependentFields comes first and is required; textFields and fieldSet default to
		/// null.
		/// </summary>
		void SetUpdateField(bool doDependentFields, string objectId, string fieldName, object value, SaveResponseErrors errors, IList<string> textFields = null, HashSet<string> fieldSet = null);
		void SetUpdateFieldOrdered(string objectId, string fieldName, object value, SaveResponseErrors errors);
		/// <summary>
		/// Unlike SetUpdateField, doDependentFields comes last and defaults to true, so omitting it
		/// asks for dependent fields.
		/// </summary>
		void SetUpdateFields(string objectId, IEnumerable<KeyValuePair<string, object>> values, SaveResponseErrors errors, IDictionary<string, object> neutralValues = null, IList<string> textFields = null, HashSet<string> fieldSet = null, bool doDependentFields = true);
		void SetUpdateLocalizedField(bool doDependentFields, string objectId, FieldTranslation fieldTranslation, SaveResponseErrors errors);
		/// <summary>
		/// This overload and the params form below return an ObjectOp; the value-taking overload
		/// returns nothing and reports through errors instead.
		/// </summary>
		ObjectTransaction.ObjectOp AddInsert(bool initializeFields, string tableRef, string objectId, IEnumerable<string> formNames);
		ObjectTransaction.ObjectOp AddInsert(bool initializeFields, string tableRef, string objectId, params string[] formNames);
		void AddInsert(bool initializeFields, string tableRef, string objectId, IEnumerable<KeyValuePair<string, object>> values, SaveResponseErrors errors);
		/// <summary>
		/// Everything needed for the child insert comes in the one SaveDataItem, and this overload
		/// takes no errors argument.
		/// </summary>
		void AddInsertChild(bool initializeFields, SaveDataItem saveDataItem);
		void AddInsertChild(bool initializeFields, string tableRef, string objectId, string parentTableRef, string parentId, string relationshipTag, IEnumerable<KeyValuePair<string, object>> values, SaveResponseErrors errors);
		void AddInsertChild(bool initializeFields, string tableRef, string objectId, string parentTableRef, string parentId, string relationshipTag, params string[] formNames);
		/// <summary>
		/// Rel2 variants name the relationship with a rel2 name plus a link data record id instead
		/// of a relationship tag.
		/// </summary>
		void AddInsertRel2Child(bool initializeFields, string tableRef, string objectId, string parentTableRef, string parentId, string rel2Name, string rel2LinkDataRecID, IEnumerable<KeyValuePair<string, object>> values, SaveResponseErrors errors);
		void AddUpdate(string tableRef, string objectId, FieldTranslation fieldTranslation, SaveResponseErrors errors);
		void AddUpdate(string tableRef, string objectId, IEnumerable<KeyValuePair<string, object>> values, SaveResponseErrors errors);
		void AddUpdate(string tableRef, string objectId, IEnumerable<string> fields, IEnumerable<string> formNames = null);
		void AddUpdate(string tableRef, string objectId, TranslationTable fieldTranslationsTable, SaveResponseErrors errors);
		/// <summary>
		/// Generic form: the delegate turns each item into a field name, so callers can pass field
		/// objects of any type.
		/// </summary>
		void AddUpdate<T>(string tableRef, string objectId, IEnumerable<T> fields, Func<T, string> getFieldNameDelegate, IEnumerable<string> formNames = null);
		/// <summary>
		/// Link and unlink methods start with assignConstraintFields; the named variants add a link
		/// data record id that the unnamed Rel2 forms omit.
		/// </summary>
		void AddNamedRel2Link(bool assignConstraintFields, string tableRef, string objectId, string parentTableRef, string parentId, string linkRel2Name, string linkDataRecID);
		void AddNamedRel2Unlink(bool assignConstraintFields, string tableRef, string objectId, string parentTableRef, string parentId, string linkRel2Name, string linkDataRecID);
		void AddRel2InsertChild(bool initializeFields, string tableRef, string objectId, string parentTableRef, string parentId, string rel2Name, string rel2LinkDataRecID);
		void AddRel2Link(bool assignConstraintFields, string tableRef, string objectId, string parentTableRef, string parentId, string linkRel2Name);
		void AddRel2Unlink(bool assignConstraintFields, string tableRef, string objectId, string parentTableRef, string parentId, string linkRel2Name);
		void AddLink(bool assignConstraintFields, string tableRef, string id, string otherTableRef, string otherId, string relationshipTag);
		void AddUnlink(bool assignConstraintFields, string tableRef, string id, string otherTableRef, string otherId, string relationshipTag);
		void AddObjectOp(ObjectTransaction.ObjectOp objectOp);
		ObjectTransaction.ObjectOp AddObjectOp(string tableRef, string objectId, IEnumerable<string> formList);
		ObjectTransaction.ObjectOp AddObjectOp(string tableRef, string objectId, params string[] formList);
		/// <summary>
		/// The second overload adds a parent table, parent id and relationship tag, like
		/// AddInsertChild.
		/// </summary>
		void AddDelete(string tableRef, string objectId);
		void AddDelete(string tableRef, string objectId, string parentTableRef, string parentId, string relationshipTag);
		/// <summary>
		/// Declared apart from AddDelete and takes only a table reference and object id.
		/// </summary>
		void AddPurge(string tableRef, string objectId);
		void Trace(SystemActionDef action, string recId);
		string GetConcreteObjectType(string objectId, string tableRef);
		/// <summary>
		/// Try readers return false instead of a value, with the result in the out parameter.
		/// </summary>
		bool TryGetOriginalValue(string objectId, string fieldName, out object retval);
		bool TryGetDatabaseValue(string objectId, string fieldName, out object dbValue);
		/// <summary>
		/// These readers return object directly; the interface does not state what comes back for
		/// an unknown object or field.
		/// </summary>
		object GetOriginalValue(string objectId, string fieldName);
		object GetNeutralOrLocalizedDatabaseValue(string objectId, string fieldName);
		object GetDatabaseValue(string objectId, string fieldName);
		object GetCurrentValue(string objectId, string fieldName, ExpressionEvals expressionEvals = null);
		object GetNeutralOrCurrentValue(string objectId, string fieldName, ExpressionEvals expressionEvals = null);
		/// <summary>
		/// The optional arguments default to null, so a call can give only gridCtx, recId, action
		/// and response.
		/// </summary>
		void ExecuteQuickAction(bool gridCtx, string recId, SystemActionDef action, SaveAndActionResponse response, List<object[]> postActions = null, SystemActionDef.RelatedObjectContext otherObjectContext = null, IExecuteAction executeAction = null, string compositeActionRecId = null);
		string GetLinkFieldCategoryById(IFieldMetaData linkFieldMeta, string relatedId);
		void SetExternalDataSynchronization();
		/// <summary>
		/// Written fully qualified even though its namespace is imported at the top of the file.
		/// </summary>
		MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData GetObjectOpTableMetaData(string objectOpId);
		String GetObjectOpRealId(string objectOpId);
		void Execute(SaveResponseErrors errors, IExecuteAction executeAction, SaveAndActionResponse response);
		void ExecuteSPtoCreateUpdateUsers(string users);
		void ExecuteSPtoStoreDiscoveryId(string discoveryIds);
		void Commit();
		void Dispose();
		/// <summary>
		/// Every collection is passed by ref, so the implementation may put a new instance into the
		/// caller's variable; the Concurrent types allow filling from several threads.
		/// </summary>
		void ExecuteDataArchival(string requestedArchivalBO, SaveResponseErrors errors, IExecuteAction executeAction, SaveAndActionResponse response, ref ConcurrentBag<Delete> deleteQueryList, ref ConcurrentBag<ObjectTransaction.ObjectOp> operationList, ref ConcurrentBag<Dictionary<string, object>> parentBODDataCollection, ref ConcurrentDictionary<String, String> problematicRecords, ref ConcurrentBag<Delete> deleteAttachmentQueryList);
		/// <summary>
		/// Evaluates the given expression based by the provided action object type and action object id.
		/// </summary>
		/// <param name="actionObjectId">Id of the action object</param>
		/// <param name="expression">expression to be evaluated</param>
		/// <returns>evaluated expression</returns>
		object EvalExpression(string actionObjectId, IExpressionMetaData expression, IFieldResolver otherResolver, string actionId = null, string actionObjectType = null, PromptData.FieldInfo fieldInfo = null, ExpressionEvals expressionEvals = null, string ruleName = null, string promptObjectType = null, string promptObjectId = null, string compositeActionRecId = null, string actionExecutionContextInstanceId = null);

		/// <summary>
		/// Trace prompt's input name, prompt fieldId and input fieldId.
		/// This log will help us to ensure the prompt data is set for correct field in which prompt action is executed
		/// by system.
		/// </summary>
		/// <param name="op">the object operation whose prompt data is traced</param>
		/// <param name="fieldName">the field for which the prompt data is traced</param>
		void TracePromptData(ObjectTransaction.ObjectOp op, string fieldName);
		#endregion
	}
}
