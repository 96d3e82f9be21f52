/*
 * Resolves field references on pending object operations, including related-field paths that step
 * through relationships to other records, and reads current, original, neutral and database values
 * through them. ResolveFieldReference walks one relationship hop at a time, finding an existing op
 * for each related record or adding and linking a new one, so later reads and fetches find it in
 * Ops. EnsureReferredObjectsForInsert gathers the fields that rules and enforced validations
 * depend on so their related values are requested before fetching. EvalExpression wires this
 * transaction's resolvers into expression evaluation, and EvalBooleanExpression turns the result
 * into a bool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Extensions;
using MetaDataDefinition.Revisions.R1;
using Logging = ServiceManager.Logging;
using ReadOnly = MetaDataDefinition.Revisions.R1.ReadOnly;
using DatabaseOp = DataLayer.ObjectTransaction.ObjectOp.Kind;

namespace DataLayer
{
    public partial class ObjectTransaction : IObjectTransaction, IDisposable
    {
        #region Fetch

        /// <summary>
        /// Requests database values for fields on related records that the given fields depend on,
        /// either directly or through field rules, init rules (inserts only) and enforced
        /// validation conditions; the op must already be in Ops.
        /// </summary>
        internal void EnsureReferredObjectsForInsert(string objectId, IEnumerable<string> fields)
        {
            HashSet<string> relatedFields = new HashSet<string>();
            ObjectOp op = Ops[objectId];
            bool fetchDbValues = false;
            foreach (string field in fields)
            {
                // A direct related reference is served from the first id already related under
                // that table; if none is related yet, nothing is requested for it and the field is
                // also skipped for rule collection.
                if (field.IsRelatedFieldReference())
                {
                    string tableRef;
                    string idFieldName = field;

                    if (RelatedTableSpecifier.TryParseIdentifier(ref idFieldName, out tableRef))
                    {
                        string refObjectId = op.GetRelatedIds(tableRef).FirstOrDefault();
                        if (refObjectId != null)
                        {
                            this.EnsureReferredValueForField(refObjectId, idFieldName, expressionEvals: null, forInsert: true);
                            fetchDbValues = true;
                        }
                    }
                    // Only direct related references set fetchDbValues; fields gathered from rules
                    // and validations below are marked but not fetched here.
                    continue;
                }
                
                // Rule fields and validation fields all go into one set, so a field used by
                // several rules is handled once.
                RuleDef.CollectFieldRulesFields(field, op.Rules, relatedFields);
                if (op.OpKind == DatabaseOp.Insert)
                    RuleDef.CollectFieldInitRulesFields(field, op.Rules, relatedFields);

                // A validated field is added, together with the fields in its condition, only when
                // the validation is enforced and has a condition.
                if (op.Table.ValidatedFields.TryGetValue(field, out ReadOnly.IValidatedFieldMetaData validatedFieldMetaData))
                {
                    var validationFieldMetaData = MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(validatedFieldMetaData, SessionContext);

                    if (validationFieldMetaData.Enforced && validationFieldMetaData.Condition != null)
                    {
                        relatedFields.Add(field);
                        RuleDef.CollectExpressionFields(validationFieldMetaData.Condition, relatedFields);
                    }
                }
            }

            // Related references are resolved once per table: the first reference to a table
            // resolves and caches its op, and later references to the same table reuse it.
            if (relatedFields.Any(f => f.IsRelatedFieldReference()))
            {
                var referredOps = new Dictionary<string, ObjectOp>();

                foreach (string refField in relatedFields.Where(f => f.IsRelatedFieldReference()))
                {
                    string field = refField, tableRef;
                    ObjectOp refOp;
                    // A reference counts as valid only if, after one parse, the rest is a plain
                    // field; deeper paths are still resolved through ResolveFieldReference but
                    // never cached.
                    bool validRelatedField = RelatedTableSpecifier.TryParseIdentifier(ref field, out tableRef) && !field.IsRelatedFieldReference();
                    if (validRelatedField && referredOps.TryGetValue(tableRef,out refOp))
                    {
                        refOp.EnsureReferredValueForField(field);
                    }
                    else
                    {
                        // The reference is reset because the lookup above may have shortened it;
                        // after the call it holds the field name on the op that was found.
                        field = refField;
                        refOp = this.ResolveFieldReference(op, ref field, instantiateNullObjects: true, logSeverityErrorForRels: true);
                        if(refOp != null && validRelatedField)
                        {
                            refOp.EnsureReferredValueForField(field);
                            // Adding cannot hit a duplicate key, because this branch is reached
                            // only when the table was not yet cached.
                            referredOps.Add(tableRef, refOp);
                        }
                    }
                }
            }

            // Fetching runs over every op in the transaction, not only the ones touched here.
            if (fetchDbValues)
                FetchDbValuesInternal();
        }

        /// <summary>
        /// Iterating over a copy lets fetching add operations without breaking the enumeration; ops
        /// added during the loop are not fetched in this call.
        /// </summary>
        private void FetchPureDbValuesInternal()
        {
            foreach (ObjectOp op in new List<ObjectOp>(this.Ops.Values))
            {
                op.FetchDbValues(fetchPurely: true);
            }
        }

        public void FetchDBValues()
        {
            FetchDbValuesInternal();
        }

        private void FetchDbValuesInternal()
        {
            foreach (var op in new List<ObjectOp>(this.Ops.Values))
            {
                op.FetchDbValues(fetchPurely: false);
            }
        }

        #endregion

        #region Get

        /// <summary>
        /// Returns null when the reference cannot be resolved to an op, for instance when objectId
        /// is null.
        /// </summary>
        public object GetCurrentValue(string objectId, string fieldName, ExpressionEvals expressionEvals = null)
        {
            ObjectOp op;
            op = this.ResolveFieldReference(objectId, ref fieldName);

            if (op != null)
            {
                return op.GetValue(fieldName, expressionEvals);
            }

            return null;
        }

        public object GetNeutralOrCurrentValue(string objectId, string fieldName, ExpressionEvals expressionEvals = null)
        {
            return GetNeutralOrCurrentValue(Ops[objectId], fieldName, expressionEvals);
        }

        internal object GetNeutralOrCurrentValue(ObjectOp op, string fieldName, ExpressionEvals expressionEvals = null)
        {
            op = this.ResolveFieldReference(op, ref fieldName);
            
            if (op != null)
            {
                return op.GetNeutralOrCurrentValue(fieldName, expressionEvals);
            }

            return null;
        }

        /// <summary>
        /// When the field has neither a neutral database value nor a database value, it is marked
        /// and fetched first, so one call may hit the database.
        /// </summary>
        public object GetNeutralOrLocalizedDatabaseValue(string objectId, string fieldName)
        {
            ObjectOp op;
            op = this.ResolveFieldReference(objectId, ref fieldName);

            if (op == null)
            {
                return null;
            }

            ObjectOp.FieldValue fieldValue;
            if (!op.TryGetFieldValue(fieldName, out fieldValue) || !fieldValue.HasNeutralDatabaseOrDatabaseValue)
            {
                op.EnsureDbValueForFields(new[] { fieldName });
                op.FetchDbValues(fetchPurely: false);
            }

            fieldValue = op.GetFieldValue(fieldName);
            return fieldValue.NeutralDatabaseOrDatabase;
        }

        public object GetOriginalValue(string objectId, string fieldName)
        {
            ObjectOp op;
            op = this.ResolveFieldReference(objectId, ref fieldName);

            if (op != null)
            {
                return op.GetOriginalValue(fieldName);
            }

            return null;
        }

        public bool TryGetOriginalValue(string objectId, string fieldName, out object retval)
        {
            retval = null;
            ObjectOp op;
            op = this.ResolveFieldReference(objectId, ref fieldName);
            return op != null && op.TryGetOriginalValue(fieldName, out retval);
        }

        /// <summary>
        /// Throws when the reference cannot be resolved or the record has no database value,
        /// instead of returning null.
        /// </summary>
        public object GetDatabaseValue(string objectId, string fieldName)
        {
            ObjectOp op;
            op = this.ResolveFieldReference(objectId, ref fieldName);

            if (op == null)
            {
                throw new ObjectTransactionException(S._E("Unable resolve field reference '{0}' in {1}.", null, fieldName, Ops[objectId]));
            }

            object fieldValue;
            if (!op.TryGetDatabaseValue(fieldName, out fieldValue))
            {
                throw new ObjectTransactionException(S._E("Database value of {0} field {1} is requested but the record was not found.", null, op, fieldName));
            }
            
            return fieldValue;
        }

        /// <summary>
        /// Only ObjectTransactionException is turned into false; any other exception from the
        /// lookup still propagates.
        /// </summary>
        public bool TryGetDatabaseValue(string objectId, string fieldName, out object dbValue)
        {
            dbValue = null;

            try
            {
                dbValue = this.GetDatabaseValue(objectId, fieldName);
                return true;
            }
            catch (ObjectTransactionException)
            {
                return false;
            }
        }

        #endregion Get

        #region Rule Expression

        /// <summary>
        /// Builds fresh resolvers per call bound to this transaction, so values come from the
        /// pending operations.
        /// </summary>
        public object EvalExpression(string actionObjectId,
            ReadOnly.IExpressionMetaData expression, IFieldResolver otherResolver, string actionId = null, string actionObjectType = null,
            PromptData.FieldInfo fieldInfo = null, ExpressionEvals expressionEvals = null, string ruleName = null, string promptObjectType = null, string promptObjectId = null, string compositeActionRecId = null, string parentActionExecutionInstanceId = null)
        {
            ObjectTransactionFieldResolver resolver = new ObjectTransactionFieldResolver(this, actionObjectId);
            ObjectTransactionCachedRecordResolver cachedRecordResolver = new ObjectTransactionCachedRecordResolver(this);
            ObjectOp op;
            // The action object's table is used as its type when none is given and the op exists.
            if (actionObjectType == null && actionObjectId != null && Ops.TryGetValue(actionObjectId, out op) && op != null)
                actionObjectType = op.Table.TableRef;

            // Prompts default to the action object and its type when no prompt target is given.
            if (string.IsNullOrEmpty(promptObjectId))
            {
                promptObjectId = actionObjectId;
            }

            if (string.IsNullOrEmpty(promptObjectType))
            {
                promptObjectType = actionObjectType;
            }

            var recordSelector = new ObjectTransactionRecordSelector(this, resolver, otherResolver, null);

            object value = ExpressionEvalContext.GetValueOrPrompt(
                expression, resolver, otherResolver, SessionContext,
                dbConnection: GetConnection(),
                actionId: actionId, actionObjectType: actionObjectType,
                fieldInfo: fieldInfo,
                expressionEvals: expressionEvals,
                cachedRecordResolver: cachedRecordResolver,
                ruleName: ruleName,
                recordSelector: recordSelector,
                promptObjectType: promptObjectType, promptObjectId: promptObjectId,
                compositeActionRecId: compositeActionRecId,
                collectionItem: CurrentCollectionItem,
              parentActionExecutionInstanceId: parentActionExecutionInstanceId
                );
            return value;
        }

        /// <summary>
        /// A null result counts as false; a string is true only when it equals "TRUE" ignoring
        /// case, so "true" gives true and "yes" gives false; any other non-bool type throws.
        /// </summary>
        private bool EvalBooleanExpression(string objectId, ReadOnly.IExpressionMetaData expression, string ruleName = null)
        {
            object retVal = this.EvalExpression(objectId, expression, null, ruleName: ruleName) ?? false;

            var str = retVal as string;
            if (str != null)
                return string.Equals(str, "TRUE", StringComparison.OrdinalIgnoreCase);

            if (retVal.GetType() != typeof(bool))
            {
                throw new Exception(S._S("SaveTransaction.EvalBooleanExpression: expression should return true or false"));
            }

            return (bool)retVal;
        }

        #endregion Rule Expression

        #region Support

        /// <summary>
        /// A null object id gives null without looking anything up.
        /// </summary>
        internal ObjectOp ResolveFieldReference(string objectId, ref string fieldReference)
        {
            if (objectId != null)
                return ResolveFieldReference(Ops[objectId], ref fieldReference);
            return null;
        }

        /// <summary>
        /// Walks a related-field path hop by hop and returns the op owning the last field; the
        /// reference is rewritten to that field name. refObjectId, when given, picks the record for
        /// the first hop only. Missing fields are logged, not thrown, and the op is still returned.
        /// </summary>
        private ObjectOp ResolveFieldReference(ObjectOp op, ref string fieldReference, string refObjectId = null, bool instantiateNullObjects = false, bool logSeverityErrorForRels = true)
        {
            const string noErrMsg =
                "DAT-LYR-000962 : ";
            const string noErrMsgAuth = "DAT-LYR-000963";

            ReadOnly.IFieldMetaData fieldMetaData;
                
            // A plain field name resolves to the given op itself; an unknown field is logged but
            // does not change the result.
            if (!fieldReference.IsRelatedFieldReference())
            {
                if (string.IsNullOrEmpty(fieldReference))
                {
                    _logger.LogError(S._S("Field '{0}' was not found in business object definition '{1}'.", null, fieldReference == null ? "<null>" : "", op == null ? "<null>" : op.Table.DesignerName));
                    return null;
                }

                if (op != null && !op.Table.Fields.TryGetValue(fieldReference, out fieldMetaData))
                {
                    var errMsg = S._S("Field '{0}' was not found in business object definition '{1}'.", null, fieldReference, op.Table.DesignerName);
                    _logger.LogError(errMsg);
                }
                return op;
            }

            string refFldRef = fieldReference;
            ObjectOp currentOp = op;

            // Each pass consumes one relationship hop and stops when the remaining reference no
            // longer parses as related or when no op is left to continue from.
            while (currentOp != null && RelatedFieldReference.Parse(currentOp.Table, fieldReference, out RelatedFieldReference r, SessionContext))
            {
                ObjectOp relatedOp = null;
                ReadOnly.ITableMetaData relatedTableMetaData = r.TableMetadata;
                string objId = null;
                // The id passed in is tried first, then the last id already related to the current
                // op.
                if (refObjectId != null)
                {
                    objId = refObjectId;
                    relatedOp = FindOpById(objId, relatedTableMetaData.TableRef);
                }
                if (relatedOp == null)
                {
                    objId = currentOp.GetRelatedIds(r).LastOrDefault();
                    if (!string.IsNullOrEmpty(objId))
                        relatedOp = FindOpById(objId, relatedTableMetaData.TableRef);
                }

                // With no related op yet, the id is sought through the relationship matching the
                // reference; if none is found the failure is logged as an error or, when
                // logSeverityErrorForRels is false, as a warning.
                if (relatedOp == null)
                {
                    string relCardinalityName;
                    var rel = TableExtension.FindRelationshipByRelatedFieldReference(currentOp.Table, SessionContext, r, out relCardinalityName);
                    if (rel == null || relCardinalityName == null)
                    {
                        string errMsg = S._S("Unable to find matching relationship for field reference '{0}' in {1}{2}.", null, fieldReference,
                        currentOp.Table.DesignerName,
                        refFldRef != fieldReference ? S._S(". Starting reference '{0}' in {1}", null, refFldRef, op) : string.Empty);

                        if (logSeverityErrorForRels)
                        {
                            _logger.LogError(noErrMsg, global::ServiceManager.Logging.SubSystemID.BDL_gbl_base_Related,_loggingContext, errMsg);
                        }
                        else
                        {
                            _logger.LogWarn(noErrMsgAuth, global::ServiceManager.Logging.SubSystemID.BDL_gbl_base_Related, _loggingContext, errMsg);
                        }
                    }
                    else
                    {
                        objId = currentOp.GetRelatedIds(relCardinalityName).FirstOrDefault();

                        if (objId == null)
                        {
                            // Many-to-one relationships, and one-to-many ones whose foreign key
                            // lives on the other object, fetch the single related id; for
                            // many-to-one a missing id ends the whole resolution with null.
                            if (rel.ThereCardinality == RelationshipCardinality.ManyToOne || (rel.ThereCardinality == RelationshipCardinality.OneToMany && rel.ForeignKey != null && rel.ForeignKey.FKField.StartsWith("(other)")))
                            {
                                objId = currentOp.FetchSingleRelatedObjectIdOrNull(rel, refObjectId);
                                if (objId == null && rel.ThereCardinality == RelationshipCardinality.ManyToOne)
                                    return null;
                            }
                            else if(rel.ForeignKey != null)
                            {
                                // Otherwise the id is read from this op's foreign-key field; for a
                                // base type the related metadata switches to the record's concrete
                                // type when one is found.
                                objId = currentOp.GetValue(rel.ForeignKey.FKField) as string;
                                if (!string.IsNullOrEmpty(objId))
                                {
                                    if(r.TableMetadata.IsBaseType())
                                    {
                                        string concreteObjectType = this.GetConcreteObjectType(objId, r.TableRef);
                                        relatedTableMetaData = concreteObjectType != null ? Meta.Readonly.Get<ReadOnly.ITableMetaData>(concreteObjectType, SessionContext) : relatedTableMetaData;
                                    }
                                    fieldMetaData = currentOp.Table.Fields[rel.ForeignKey.FKField];

                                    // For a validated foreign key the related type must match the
                                    // validation object's type; on mismatch the id is dropped and
                                    // an error is logged.
                                    if (fieldMetaData.IsValidatedField())
                                    {                                                                                
                                            if (currentOp.Table.ValidatedFields.TryGetValue(fieldMetaData.ComplexFieldName(), out ReadOnly.IValidatedFieldMetaData validatedFieldMetaData)
                                            || currentOp.Table.ValidatedFields.TryGetValue(fieldMetaData.FieldName, out validatedFieldMetaData))
                                            {
                                                ReadOnly.ITableMetaData validationObject = Meta.Readonly.Get<ReadOnly.ITableMetaData>(MetadataUtils.GetValidationObjectTableRef(validatedFieldMetaData, SessionContext), SessionContext);
                                                if (!relatedTableMetaData.IsSameType(validationObject))
                                                {
                                                    objId = null;
                                                    _logger.LogError("DAT-LYR-000965", global::ServiceManager.Logging.SubSystemID.BDL_gbl_base_Related, _loggingContext,
                                                        S._S("Unable to resolve field reference '{0}' in {1}, " +
                                                        "the validated foreign key field type '{2}' does not match with the related object type '{3}'.",
                                                        null, fieldReference, currentOp.Table.DesignerName, validationObject.DesignerName, relatedTableMetaData.DesignerName));
                                                }
                                            }                                            
                                    }
                                    else if(fieldMetaData.IsLinkField())
                                    {
                                        // If the foreign key is a link field, a category field may have been defined for the relationship
                                        // => try to verify that type of relatedObjectId match with the category (e.g. incident_link -> incident_link_Category)
                                        string relCatFld = rel.ForeignKey.FKCategoryField;
                                        // With no category field on the relationship, a field
                                        // named after the foreign key plus "_Category" is used if
                                        // present, e.g. incident_link with incident_link_Category;
                                        // otherwise a warning is logged and no check is made.
                                        if (string.IsNullOrEmpty(relCatFld))
                                        {
                                            // Try to guess: if there is a field with same name + _Category suffix, use that      
                                            relCatFld = null;
                                            if (currentOp.Table.Fields.TryGetValue(rel.ForeignKey.FKField, out fieldMetaData) &&
                                                currentOp.Table.Fields.TryGetValue(fieldMetaData.ComplexFieldName() + "_Category", out ReadOnly.IFieldMetaData categoryFld))
                                            {
                                                relCatFld = categoryFld.FieldName;        
                                            }
                                            else
                                            {
                                                _logger.LogWarn("DAT-LYR-000966", global::ServiceManager.Logging.SubSystemID.BDL_gbl_base_Related, null, S._S("Unable to verify related object type for field reference '{0}' in {1}, either relationship '{2}' ForeignKey.FKCategoryField is not defined or field '{3}' does not exist in {1}.",
                                                        null, fieldReference, currentOp.Table.DesignerName, rel.DesignerName, fieldMetaData.ComplexFieldName() + "_Category"));
                                            }
                                        }

                                        if (relCatFld != null && currentOp.Table.Fields.ContainsKey(relCatFld))
                                        {
                                            string objCat = (string)currentOp.GetValue(relCatFld);
                                            if (!string.IsNullOrEmpty(objCat))
                                            {
                                                // A category different from the related designer
                                                // name drops the id, except for a dynamic object
                                                // whose table reference, before its first '#',
                                                // equals the category.
                                                if(!relatedTableMetaData.DesignerName.IsEqualStringValue(objCat))
                                                {
                                                    objId = relatedTableMetaData.ObjectType == ObjectType.DynObject &&
                                                            relatedTableMetaData.TableRef.Split('#').First() == objCat ?
                                                            objId :
                                                            null;
                                                } 
                                            }
                                                
                                        }
                                    }
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(objId))
                        {
                            relatedOp = FindOpById(objId, relatedTableMetaData.TableRef);
                        }                                                
                    }
                }
                // Empty ids become null so the record-id checks below treat both the same.
                objId = string.IsNullOrEmpty(objId) ? null : objId; // Make objId null instead of empty

                // A real id that is neither new nor null gets an op if needed, takes the id as its
                // real id, and is linked to the current op.
                if ((relatedOp == null || relatedOp.RealId == null) && !DataModel.IsNewRecordId(objId) && !DataModel.IsNullRecordId(objId))
                {
                    if (relatedOp == null) relatedOp = AddObjectOp(relatedTableMetaData.TableRef, objId);
                    if (relatedOp.RealId == null) relatedOp.RealId = objId;
                    this.Link(currentOp, relatedOp, r);
                }

                // When asked to, a missing related record is represented by a new op with a null
                // record id, except for view objects, so later hops can still proceed.
                if (relatedOp == null && instantiateNullObjects && relatedTableMetaData.ObjectType != ObjectType.ViewObject)
                {
                    relatedOp = AddObjectOp(relatedTableMetaData.TableRef, objId ?? DataModel.GetNullRecordId());
                    this.Link(currentOp, relatedOp, r);
                }

                // After a hop, the current op becomes the related op and the reference becomes the
                // remainder from the parse, so a two-hop path ends on the second related record
                // with a plain field name.
                currentOp = relatedOp;
                fieldReference = r.NextFieldRef;
                refObjectId = null;
            }
            // Leftover empty references are logged and yield null.
            if (string.IsNullOrEmpty(fieldReference))
            {
                _logger.LogError("DAT-LYR-000967", global::ServiceManager.Logging.SubSystemID.BDL_gbl_base_Related, _loggingContext, S._S("Field '{0}' was not found in business object definition '{1}'.", null, fieldReference == null ? "<null>" : "", currentOp == null ? "<null>" : currentOp.Table.DesignerName));
                return null;
            }

            // An unknown final field is logged, but the op reached is still returned.
            if (currentOp != null && !fieldReference.IsRelatedFieldReference() && !currentOp.Table.Fields.TryGetValue(fieldReference, out fieldMetaData))
            {
                string errMsg = S._S("Field '{0}' was not found in business object definition '{1}'.", null, fieldReference, currentOp.Table.DesignerName);
                _logger.LogError("DAT-LYR-000968", global::ServiceManager.Logging.SubSystemID.BDL_gbl_base_Related, _loggingContext, errMsg);
            }
            return currentOp;
        }

        #endregion Support
    }
}
