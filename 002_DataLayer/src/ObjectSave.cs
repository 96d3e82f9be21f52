/*
 * Wraps ObjectTransaction for single-object work: computing the default values a new record would
 * receive, inserting, updating and deleting one record, and executing a transaction with or
 * without commit. GetDefaultValues registers an insert, marks it as not for saving, assigns system
 * fields, loads referred objects for the requested form fields, applies overrides and commits. It
 * then turns each op of the transaction into a DataObject with its relationship ids. InsertObject
 * and UpdateObject add one op, call ExecuteAndCommit, which throws when any error was recorded,
 * and let SaveBatch.BuildResponse fill in the response.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SaaS.Shared.Extensions;
using static DataLayer.QuerySyntax;

namespace DataLayer
{
	public static class ObjectSave
	{
        /// <remarks>
        /// Get default values for inserting object. Object is not saved. Also information about each single assigned value is not return.
        /// </remarks>
        /// <param name="dependentInfo">Used to determine default values of object inserted trough Relationship (link table)</param>
        /// <param name="masterData">
        /// Add all master values, it will faster processing, because it doesn't neew to get references for master fields in expressions.
        /// </param>
        public static DataModel GetDefaultValues(ISessionContext sessionContext, string tableRef, string objectId, IEnumerable<string> formFields, DependentInfo dependentInfo = null, DataModel masterData = null, Dictionary<string, string> overridings = null, params string[] formNames)
        {
            // Collects errors from system-field assignment and overrides; any error ends the
            // method with an ObjectTransactionException.
            var errors = new SaveResponseErrors();
            var defaultsValues = new DataModel();

            using (var t = new ObjectTransaction(sessionContext, null, null, null))
            {
                // With no dependentInfo the object is inserted alone; otherwise it is inserted as
                // a child of the master object, and DependentRel2Name picks which insert method is
                // used.
                if (dependentInfo == null)
                {
                    t.AddInsert(true, tableRef, objectId, formNames);
                }
                else
                {
                    if (dependentInfo.DependentRel2Name != null)
                    {
                        t.AddRel2InsertChild(true, tableRef, objectId, dependentInfo.MasterObjectTableRef, dependentInfo.MasterObjectId, 
                                             dependentInfo.DependentRel2Name, null);
                    }
                    else
                    {
                        // Only the first form name is passed here, or an empty string when
                        // formNames is empty, so formNames[0] never fails on an empty array.
                        t.AddInsertChild(true, tableRef, objectId, dependentInfo.MasterObjectTableRef, dependentInfo.MasterObjectId,
                                         dependentInfo.RelationshipTag, new string[] { formNames.Length > 0 ? formNames[0] : string.Empty });
                    }

                    // Preloading the master's values and relationships lets expressions that refer
                    // to master fields use them without fetching their references.
                    if (masterData != null)
                    {
                        foreach (var masterObject in masterData.Objects.Values)
                        {
                            t.SetExpressionReferredValues(masterObject.TableRef, masterObject.RecordId, masterObject.Values, masterObject.PureValues);
                        }

                        foreach (var relsOfMasterObject in masterData.ObjectRelationships)
                        {
                            t.SetReferredRelationships(relsOfMasterObject.Key, relsOfMasterObject.Value);
                        }
                    }
                }

                // The insert added above is registered in Ops under objectId; IsForSave false
                // marks this op as one that is not meant to be saved.
                var op = t.Ops[objectId];
                op.IsForSave = false;

                t.AssignSystemFields(false, errors);
                if (errors.HasErrors())
                {
                    throw new ObjectTransactionException(S._E("An error occurred when assigning default values for {0}: {1}", new object[] { op.ToString(), errors.GetMessageText() }).SetLocalized());
                }

                // Must run before the conversion loop, so that objects referred to by the form
                // fields exist as ops and are returned with the defaults.
                t.EnsureReferredObjectsForInsert(objectId, formFields);
                ApplyOverridings(t, objectId, overridings, errors);
                if (errors.HasErrors())
                {
                    throw new ObjectTransactionException(S._E("An error occurred when assigning default values for {0}: {1}", new object[] { op.ToString(), errors.GetMessageText() }).SetLocalized());
                }

                t.Commit();

                // Enumerates a copy of the Ops values, so the loop is unaffected if Ops changes
                // while it runs.
                foreach (var objectOp in new List<ObjectTransaction.ObjectOp>(t.Ops.Values))
                {
                    var o = objectOp.ToDataObject();

                    // group override tableRef
                    if (objectOp.Table.IsGroupBase())
                    {
                        // Reads the type selector of a group-base record through its own
                        // connection, separate from the transaction.
                        using (var conn = new Connection(sessionContext))
                        using (var q = new Query(null) { Connection = conn })
                        {
                            q.AddTable(new Table(objectOp.Table.TableName));
                            q.AddWhere((Record r) => r.tf[objectOp.Table.PrimaryKeyFieldRef] == (DataValue)objectOp.Id);
                            q.AddField(objectOp.Table.TypeSelectorFieldRef);
                            foreach (var r in q)
                            {
                                // The final table ref is the base table ref followed by the
                                // selector value, e.g. base "X" with selector value "Y" becomes
                                // "XY"; if several rows come back the last one wins.
                                o.TableRef = objectOp.Table.TableRef + r.tf[objectOp.Table.TypeSelectorFieldRef].FetchString();
                            }
                        }
                    }

                    // Also calculated fields can be calculated and not returned by storage save, so check it again
                    if (objectOp.Statement != null)
                    {
                        // Values reported by CheckDBCalculatedFields overwrite the ones taken from
                        // the op.
                        foreach (var calcValue in SaveBatch.CheckDBCalculatedFields(t, objectOp, objectOp.Statement.Values))
                        {
                            o.Values[calcValue.Key] = calcValue.Value;
                        }
                    }

                    defaultsValues.Objects.Add(objectOp.Id, o);
                    defaultsValues.ObjectRelationships.Add(objectOp.Id, new SaaS.Shared.SerializableDictionary<string, string>(objectOp.GetClassicRelatedIdsDictionary()));

                    // Keys prefixed "link:" carry the relationship tag after the prefix; ToList
                    // takes them all up front, before the loop adds keys to the relationships
                    // dictionary.
                    foreach (var relKey in objectOp.GetRelatedKeys().Where(k => k.StartsWith("link:")).ToList())
                    {
                        // First throws InvalidOperationException if the link key has no related
                        // id.
                        var normalRecordId = objectOp.GetRelatedIds(relKey).First();
                        var relationshipTag = relKey.Substring("link:".Length);
                        // Only tags that are fields of this table with link metadata are handled;
                        // other link keys are skipped.
                        if (objectOp.Table.Fields.ContainsKey(relationshipTag) && objectOp.Table.Fields[relationshipTag].Link != null)
                        {
                            var fieldMeta = objectOp.Table.Fields[relationshipTag];
                            var curObjectRelationships = defaultsValues.ObjectRelationships[objectOp.Id];

                            // We need to add one of composite keys so we will be able to load through link dependent objects
                            var simpleRel = objectOp.Table.FindRelationshipsByForeignKey(sessionContext, fieldMeta.Link.LinkTableRef, fieldMeta.Link.LinkIdFieldRef, null).FirstOrDefault();

                            if (simpleRel == null)
                            {
                                var linkTableMeta = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(fieldMeta.Link.LinkTableRef, sessionContext);
                                simpleRel = objectOp.Table.FindRelationship(sessionContext, linkTableMeta, null);
                            }

                            // The added key has the form "<link table ref>.<relationship tag>"; an
                            // existing key of that name is not overwritten.
                            var relKeySimpleRef =
                                fieldMeta.Link.LinkTableRef + "." + simpleRel.Tag;

                            if (!curObjectRelationships.ContainsKey(relKeySimpleRef))
                            {
                                curObjectRelationships.Add(relKeySimpleRef, normalRecordId);
                            }

                            var relTableMeta = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(fieldMeta.Link.LinkTableRef, sessionContext);
                            // One key per composite contract, built by replacing the link table
                            // ref inside relKey with the contract name, e.g. relKey "link:T.R"
                            // with table ref "T" and contract "C" gives "link:C.R"; keys already
                            // present are skipped.
                            foreach (var tempKey in relTableMeta.CompositeContracts.Select(c => relKey.Replace(relTableMeta.TableRef, c)).Where(c => !curObjectRelationships.ContainsKey(c)))
                            {
                                curObjectRelationships.Add(tempKey, normalRecordId);
                            }
                        }
                    }
                }

                DataObject masterValues;
                // Fills in requested form fields that are columns of the main table but absent
                // from its returned values.
                if (defaultsValues.Objects.TryGetValue(objectId, out masterValues))
                {
                    // Get current value of link fields only as related fields not on client
                    var tableMeta = op.Table;
                    foreach (var fieldName in formFields.Where(f => !masterValues.Values.ContainsKey(f) && tableMeta.Fields.ContainsKey(f)))
                    {
                        object v = null;
                        var fieldMeta = tableMeta.Fields[fieldName];
                        // For a link field the value is the current value of the field named by
                        // the link's LinkIdFieldRef, if the op has one.
                        if (fieldMeta.Link != null && !string.IsNullOrEmpty(fieldMeta.Link.LinkIdFieldRef))
                        {
                            op.TryGetCurrentValue(fieldMeta.Link.LinkIdFieldRef, out v);
                        }

                        MetaDataDefinition.Revisions.R1.ReadOnly.IFieldMetaData currencyFldMeta;
                        object currencyVal;
                        // A field named "<name>_Currency" whose base field "<name>" has Currency
                        // type gets the currency's Code, e.g. "Price_Currency" takes the Code of
                        // the Currency held in "Price".
                        if (fieldName.EndsWith("_Currency") &&
                            tableMeta.Fields.TryGetValue(fieldName.Substring(0, fieldName.Length - "_Currency".Length), out currencyFldMeta) &&
                            currencyFldMeta.DataType == MetaDataDefinition.DBDataType.Currency &&
                            op.TryGetCurrentValue(currencyFldMeta.FieldName, out currencyVal) &&
                            currencyVal is MetaDataDefinition.Revisions.R1.Currency)
                        {
                            v = ((MetaDataDefinition.Revisions.R1.Currency)currencyVal).Code;
                        }

                        // A field for which nothing was found is still added, with a null value.
                        masterValues.Values.Add(fieldName, v);
                    }
                }                
            }

            return defaultsValues;
        }

        /// <summary>
        /// Each override key is a field name, set through SetUpdateField, or a relationship key,
        /// turned into a link with the override value as the linked id; any other key throws.
        /// </summary>
        private static void ApplyOverridings(ObjectTransaction transaction, string objectId, Dictionary<string, string> overridings, SaveResponseErrors errors)
        {
            if (overridings == null)
            {
                return;
            }

            var objectOp = transaction.Ops[objectId];
            foreach (var o in overridings)
            {
                if (objectOp.Table.Fields.ContainsKey(o.Key))
                {
                    transaction.SetUpdateField(true, objectId, o.Key, o.Value, errors);
                }
                else if (objectOp.Table.Relationships.ContainsKey(o.Key))
                {
                    // A key "A.B" links through table "A" with tag "B"; a key with no dot gives a
                    // null tag.
                    var tag = o.Key.Split('.');
                    transaction.AddLink(true, tag[0], o.Value, objectOp.Table.TableRef, objectId, tag.Length > 1 ? tag[1] : null);
                }
                else
                {
                    throw new Exception(S._S("Relationship {0} doesn't exist", new object[] { o.Key }));
                }
            }	
        }

        /// <summary>
        /// Used to execute simple insert. When we want to use execute action it returns ID of new objec, others it is stored in errors.messages.InsertedId
        /// </summary>
        public static SaveAndActionResponse InsertObject(ISessionContext context, string tableRef, IDictionary<string, object> values, IExecuteAction executeAction)
        {
            // The new id comes from DataModel.GetNewRecordId and is read back from
            // response.newObjectIds, keyed by that id, into insertedId.
            var response = new SaveAndActionResponse();

            using (var transaction = new ObjectTransaction(context, null, null, null))
            {
                var id = DataModel.GetNewRecordId();
                transaction.AddInsert(true, tableRef, id, values, response.errors);
                var actionResponse = ExecuteAndCommit(transaction, response.errors, executeAction);
                // The response returned by ExecuteAndCommit is kept, but its errors are the ones
                // collected while adding the insert and executing it.
                actionResponse.errors = response.errors;
                response = actionResponse;

                // Only the op with the inserted id gets the caller's values as its request
                // dictionary; every other op gets null.
                Func<string, IDictionary<string, object>> getReqDic = (opId) => id == opId ? values : null;
                SaveBatch.BuildResponse(transaction, getReqDic, response);
                response.insertedId = response.newObjectIds[id];
            }

            return response;
        }

        /// <summary>
        ///  This method allows calling action with new values assigned to object before saving it to DB.
        ///  Action can modify them. Finally the object is saved to DB.
        ///  This is used to call setAssignValues event before object is saved.
        /// </summary>
        public static SaveAndActionResponse UpdateObject(ISessionContext context, string tableRef, string recordId, IDictionary<string, object> values, IExecuteAction executeAction)
        {
            // Follows the same path as InsertObject, using an update op on the existing recordId
            // and setting no insertedId.
            var response = new SaveAndActionResponse();

            using (var transaction = new ObjectTransaction(context, null, null, null))
            {
                transaction.AddUpdate(tableRef, recordId, values, response.errors);
                var actionResponse = ExecuteAndCommit(transaction, response.errors, executeAction);
                actionResponse.errors = response.errors;
                response = actionResponse;

                Func<string, IDictionary<string, object>> getReqDic = (opId) => recordId == opId ? values : null;
                SaveBatch.BuildResponse(transaction, getReqDic, response);
            }

            return response;
        }

        /// <summary>
        /// Commits only after Execute records no error; validation errors give
        /// DataObjectFieldValidationException, other errors a plain Exception, both carrying the
        /// errors' message text.
        /// </summary>
        public static SaveAndActionResponse ExecuteAndCommit(this ObjectTransaction t, SaveResponseErrors errors, IExecuteAction executeAction)
        {
            var response = new SaveAndActionResponse();

            t.Execute(errors, executeAction, response);
            if (errors.HasErrors())
            {
                var messageTest = errors.GetMessageText();
                if (errors.validationErrors.Count > 0)
                {
                    throw new DataObjectFieldValidationException(messageTest);
                }
                else
                {
                    throw new Exception(messageTest);
                }
            }

            t.Commit();

            return response;
        }

        /// <returns>Calling errors.HasErrors() will return false and throw of exception is avoided but allow to check if some messages are defind</returns>
        public static SaveAndActionResponse ExecuteWithoutCommit(ObjectTransaction t, SaveResponseErrors errors, IExecuteAction executeAction)
        {
            var response = new SaveAndActionResponse();

            try
            {
                t.Execute(errors, executeAction, response);
                response.errors = errors;
            }
            catch (PromptException)
            { // We can use this result for some cases
            }

            return response;
        }

        /// <summary>
        /// Deletes the record by table and id through ObjectDelete on a connection opened for this
        /// call and disposed when it ends.
        /// </summary>
        public static void DeleteObject(ISessionContext context, string tableRef, string recordId, IExecuteAction executeAction)
        {
            using (var c = new Connection(context))
            {
                var q = new ObjectDelete(context) { Connection = c };
                q.AddTable(tableRef);
                q.SetId(recordId);
                q.Execute();
            }
        }
	}
}
