/*
 * Autofix actions of the metadata validator that change business-object metadata and save it
 * through BusinessObjectCtrl.SaveBusinessObject, plus two readers of the validator's run and
 * autofix tables. Each action takes validator records, where TableRef names the business object
 * and JsonIdValue the field, and opens one connection for the call. Each returns the problems it
 * met as ErrorElement entries. CreateIndexForUniqueField builds or marks unique indexes,
 * RemoveRedundantRecIdForConcreteObject clears ownership and then removes unreferenced fields in
 * two passes, and FixMCTObjectFields repairs RecId on composite-contract tables before promoting
 * group field properties and saving. SimplifyExpressions runs the expression checker and reports
 * its messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using DataLayer;
using DataLayer.MetaData.ReverseIndex;
using HEAT.ObjectMatching.Controllers;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using FieldType = MetaDataDefinition.Revisions.R1.FieldType;
using SaaS.WebUI.App;
using SaaS.WebUI.Filters;
using SaaS.WebUI.Models;
using SaaS.WebUI.MetadataValidation;
using ServiceManager.Logging;
using SubSystemID = ServiceManager.Logging.SubSystemID;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class MetadataValidatorController
    {
        /// <summary>
        /// Makes every reported field unique through an index, either on the field itself or, for a
        /// link field, on its link id field. A first pass gathers the distinct field names per
        /// table. A second pass, for each field, reuses an index returned by
        /// FindIndexForUniqueField or adds a new system index, then saves the table. Save failures
        /// are collected per table; exceptions outside the save's try block propagate to the
        /// caller.
        /// </summary>
        public ErrorElement[] CreateIndexForUniqueField(ValidatorData[] validatorDatas, ISessionContext sessionContext)
        {
            // Read-only metadata cache per TableRef, used only in the first pass.
            var tableMetaDatas = new Dictionary<string, TableMetaData>();
            // For each table, a dictionary used as a set of field names, so a field reported twice
            // is processed once.
            var fieldNamesByTableRef = new Dictionary<string, Dictionary<string, bool>>();
            List<ErrorElement> errors = new List<ErrorElement>();
            using (DataLayer.Connection connection = new DataLayer.Connection(sessionContext))
            {
                foreach (var validatorData in validatorDatas)
                {
                    string tableRef = validatorData.TableRef;
                    string fieldName = validatorData.JsonIdValue;
                    TableMetaData tableMetaData;

                    // Retrieve or add table metadata
                    if (tableMetaDatas.ContainsKey(tableRef))
                    {
                        tableMetaData = tableMetaDatas[tableRef];
                    }
                    else
                    {
                        // Each table's read-only metadata is fetched once and reused for its later
                        // records.
                        tableMetaData = Meta.Readonly.Get<TableMetaData>(tableRef, sessionContext);
                        tableMetaDatas[tableRef] = tableMetaData;
                    }

                    if (!fieldNamesByTableRef.ContainsKey(tableRef))
                    {
                        fieldNamesByTableRef[tableRef] = new Dictionary<string, bool>();
                    }

                    // Indexing throws KeyNotFoundException when the table lacks the field. That
                    // happens outside any try, so one stale record stops the whole call; the value
                    // itself is not used.
                    var fieldMetaData = tableMetaData.Fields[fieldName];

                    if (!fieldNamesByTableRef[tableRef].ContainsKey(fieldName))
                    {
                        fieldNamesByTableRef[tableRef][fieldName] = true;
                    }
                }

                // Create the index for all non-unique fields
                foreach (var kvp in fieldNamesByTableRef)
                {
                    foreach (var field in kvp.Value)
                    {
                        // Writable metadata is fetched for every field rather than once per table,
                        // and each field ends with its own save.
                        var tableMetaData = Meta.Writable.Get<TableMetaData>(kvp.Key, sessionContext);

                        var fieldMetaData = tableMetaData.Fields[field.Key];
                        // Link fields index their link id column, not the link field itself.
                        // Computed and derived links get no index change but still reach the save
                        // below.
                        if (fieldMetaData.FieldType.HasFlag(FieldType.Link))
                        {
                            if (!fieldMetaData.FieldType.HasFlag(FieldType.Computed) && !fieldMetaData.FieldType.HasFlag(FieldType.Derived))
                            {
                                // The default link id name is the field name plus _RecID, so Owner
                                // gives Owner_RecID, unless the link names its own LinkIdFieldRef.
                                string linkIdName = field.Key + "_RecID";
                                // Determine the link id based on the field metadata
                                if (tableMetaData.Fields[field.Key].Link != null && fieldMetaData.Link.LinkIdFieldRef != null)
                                {
                                    linkIdName = fieldMetaData.Link.LinkIdFieldRef;
                                }
    
                                // The existing index FindIndexForUniqueField returns for this
                                // field, if any, is reused instead of adding a new one.
                                var indexMetaData = FindIndexForUniqueField(tableMetaData, fieldMetaData);

                                // An existing index is made unique. A nullable field on a
                                // non-Contract table gets an IS NOT NULL filter on the link id
                                // only when the index has no conditions yet, so existing filters
                                // are kept as they are.
                                if (indexMetaData != null)
                                {
                                    indexMetaData.Unique = true;
                                    // Update conditions if field is nullable
                                    if (fieldMetaData.Nullable && tableMetaData.ObjectType != ObjectType.Contract && indexMetaData.Conditions.Count == 0)
                                    {
                                        indexMetaData.Conditions.Add(new IndexCondition
                                        {
                                            FieldRef = linkIdName,
                                            Operation = IndexConditionOperation.IsNotNull
                                        });
                                    }
                                }
                                else
                                {
                                    // The new index name is the field plus _Unique, prefixed by
                                    // the subtype when there is one; for example, field Owner on
                                    // subtype Incident gives Incident_Owner_Unique.
                                    string indexName = string.IsNullOrEmpty(tableMetaData.SubtypeName)
                                        ? field.Key + "_Unique"
                                        : string.Format("{0}_{1}_Unique", tableMetaData.SubtypeName, field.Key);

                                    var metaDataIndex = new IndexMetaData
                                    {
                                        IndexName = indexName,
                                        Description = String.Format("System index for {0} unique field", field.Key),
                                        Unique = true,
                                        System = true
                                    };

                                    // Both the link field and its link id field are flagged
                                    // Unique; Fields[linkIdName] throws if the link id field is
                                    // not in the metadata.
                                    tableMetaData.Fields[field.Key].Unique = true;
                                    // Set the field as unique if it's a link
                                    tableMetaData.Fields[linkIdName].Unique = true;

                                    // Add the link field as an index field
                                    metaDataIndex.Fields.Add(
                                        new IndexField()
                                        {
                                            FieldRef = linkIdName,
                                            Order = IndexFieldOrder.Undef
                                        }
                                        );

                                    // Update conditions if field is nullable
                                    if (fieldMetaData.Nullable && tableMetaData.ObjectType != ObjectType.Contract)
                                    {
                                        // On nullable, non-Contract tables, rows whose link id is
                                        // NULL are excluded from the unique index, so any number
                                        // of rows may leave the link empty.
                                        metaDataIndex.Conditions.Add(
                                            new IndexCondition()
                                            {
                                                FieldRef = linkIdName,
                                                Operation = IndexConditionOperation.IsNotNull
                                            }
                                            );
                                    }

                                    // If it's a sub type table add an additional condition to it.
                                    if (!string.IsNullOrEmpty(tableMetaData.SubtypeName) && tableMetaData.ObjectType != ObjectType.Contract)
                                    {
                                        // On subtype tables that are not contracts, uniqueness is
                                        // limited to rows whose type selector equals the subtype
                                        // name, written as a quoted literal such as 'Incident'.
                                        metaDataIndex.Conditions.Add(
                                            new IndexCondition()
                                            {
                                                FieldRef = tableMetaData.TypeSelectorFieldRef,
                                                Operation = IndexConditionOperation.Equal,
                                                Value = String.Format("'{0}'", tableMetaData.SubtypeName)
                                            }
                                            );
                                    }

                                    // If an index with this name already exists, it is left
                                    // untouched and the new one is discarded; the Unique flags set
                                    // above remain.
                                    if (!tableMetaData.Indexes.ContainsKey(indexName))
                                    {
                                        tableMetaData.Indexes.Add(indexName, metaDataIndex);
                                    }
                                }

                            }
                        }
                        else
                        {
                            // Non-link fields follow the same rules, with the field itself as both
                            // the index column and the filter field.
                            var indexForUnique = FindIndexForUniqueField(tableMetaData, fieldMetaData);

                            if (indexForUnique != null)  
                            {
                                indexForUnique.Unique = true;
                                // Update conditions if field is nullable
                                if (fieldMetaData.Nullable && tableMetaData.ObjectType != ObjectType.Contract && indexForUnique.Conditions.Count == 0)
                                {
                                    indexForUnique.Conditions.Add(new IndexCondition
                                    {
                                        FieldRef = field.Key,
                                        Operation = IndexConditionOperation.IsNotNull
                                    });
                                }
                            }
                            else
                            {
                                string indexName = string.IsNullOrEmpty(tableMetaData.SubtypeName)
                                    ? field.Key + "_Unique"
                                    : string.Format("{0}_{1}_Unique", tableMetaData.SubtypeName, field.Key);

                                var metaDataIndex = new IndexMetaData
                                {
                                    IndexName = indexName,
                                    Description = String.Format("System index for {0} unique field", field.Key),
                                    Unique = true,
                                    System = true
                                };

                                fieldMetaData.Unique = true;

                                // Add the field as an index field
                                metaDataIndex.Fields.Add(
                                    new IndexField()
                                    {
                                        FieldRef = field.Key,
                                        Order = IndexFieldOrder.Undef
                                    }
                                    );

                                // Update conditions if field is nullable
                                if (fieldMetaData.Nullable && tableMetaData.ObjectType != ObjectType.Contract)
                                {
                                    metaDataIndex.Conditions.Add(
                                        new IndexCondition()
                                        {
                                            FieldRef = field.Key,
                                            Operation = IndexConditionOperation.IsNotNull
                                        }
                                        );
                                }

                                // If it's a sub type table add an additional condition to it.
                                if (!string.IsNullOrEmpty(tableMetaData.SubtypeName) && tableMetaData.ObjectType != ObjectType.Contract)
                                {
                                    metaDataIndex.Conditions.Add(
                                        new IndexCondition()
                                        {
                                            FieldRef = tableMetaData.TypeSelectorFieldRef,
                                            Operation = IndexConditionOperation.Equal,
                                            Value = String.Format("'{0}'", tableMetaData.SubtypeName)
                                        }
                                        );
                                }

                                // Same rule as for link fields: an existing index of the same name
                                // wins.
                                if (!tableMetaData.Indexes.ContainsKey(indexName))
                                {
                                    tableMetaData.Indexes.Add(indexName, metaDataIndex);
                                }
                            }

                            // For nullable fields, empty strings in the table data are set to
                            // NULL. Where an IS NOT NULL filter applies it exempts only NULLs, so
                            // repeated '' values would collide in the unique index. This runs
                            // whether the index was found or created, before the save, and outside
                            // the try block.
                            if (fieldMetaData.Nullable)
                            {
                                var updateMessage = string.Format("Autofix:Updating Unique Key column values to NULL from empty string on table '{0}' for tableRef '{1}'", tableMetaData.TableName, tableMetaData.TableRef );
                                _logAccess.LogInfo("MetaDataValidator", SubSystemID.META_DATA, LoggingContext.FromSessionContext(sessionContext), updateMessage);

                                using (var dbCommand = connection.CreateCommand())
                                {
                                    // The field key is used directly as the column name, and the
                                    // metadata's TableName as the table.
                                    dbCommand.CommandText = string.Format("UPDATE {0} SET {1} = NULL WHERE {1} = ''",
                                        tableMetaData.TableName, field.Key);
                                    dbCommand.ExecuteNonQuery();
                                }
                            }
                        }

                        try
                        {
                            var updateMessage = string.Format("Autofix:Updating tableRef '{0}'", tableMetaData.TableRef );
                            _logAccess.LogInfo("MetaDataValidator", SubSystemID.META_DATA, LoggingContext.FromSessionContext(sessionContext), updateMessage);

                            // For XRefContract objects, the root table's LastModified is passed as
                            // the second timestamp; the metadata saved is still tableMetaData.
                            var tableMetaDataForSaving = tableMetaData;
                            if (tableMetaData.ObjectType == ObjectType.XRefContract)
                                tableMetaDataForSaving = Meta.Readonly.Get<TableMetaData>(tableMetaData.GetRootTableRef(), sessionContext,connection);

                            // "DoNothing" is passed as the final argument by all three autofix
                            // methods of this file that save; its effect is decided inside
                            // SaveBusinessObject.
                            var result = BusinessObjectCtrl.SaveBusinessObject(
                                sessionContext, 
                                tableMetaData, 
                                new Dictionary<string, string>(),
                                new Dictionary<string, string>(),
                                new List<string>(),
                                tableMetaData.LastModified,
                                tableMetaDataForSaving.LastModified,
                                false, 
                                "DoNothing");

                            if (!result.Ok)
                            {
                                // Errors are keyed by table only, so several fields of one table
                                // can each add an entry with the same TableRef.
                                errors.Add(new ErrorElement(kvp.Key, "", string.Concat(result.Errors.ToArray())));
                            }
                        }
                        catch (Exception ex)
                        {
                            _logAccess.LogError(SubSystemID.META_DATA, LoggingContext.FromSessionContext(sessionContext), ex, string.Format("Error fixing Metadata validations '{0}':", kvp.Key));
                            errors.Add(new ErrorElement(kvp.Key, "", ex.Message));
                        }
                    }
                }

                return errors.ToArray(); 
            }


        }

        /// <summary>
        /// Removes reported fields from concrete objects in two passes over the same records. A
        /// field still referenced by an active metadata reference is left alone and reported once
        /// per active reference. The first pass saves the field with IsFrsOwned cleared; the second
        /// fetches the metadata again, rechecks references, removes the field and saves.
        /// </summary>
        public ErrorElement[] RemoveRedundantRecIdForConcreteObject(ValidatorData[] validatorDatas, ISessionContext sessionContext)
        {
            List<ErrorElement> errors = new List<ErrorElement>();
            using (DataLayer.Connection connection = new DataLayer.Connection(sessionContext))
            {
                foreach (var validatorData in validatorDatas)
                {
                    string tableRef = validatorData.TableRef;
                    string fieldName = validatorData.JsonIdValue;

                    // Writable metadata is read for every record, even when records share a table.
                    TableMetaData tableMetaData = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);

                    // A field already gone from the metadata skips straight to the "no longer has
                    // the field" error below.
                    if (tableMetaData.Fields.ContainsKey(fieldName))
                    {
                        var metaDataReverseIndexContext = new MetaDataReverseIndexContext(sessionContext, connection);
                        // The field's definition point is built from TableRef and field name, and
                        // the reverse index returns every place that refers to it. Only references
                        // that IsActive reports as active block the fix.
                        List<MetaDataReference> metaDataReferences = MetaDataReverseIndex.FindReferences(MetaDataReverseIndex.BuildFieldDefPoint(tableRef, fieldName, null, metaDataReverseIndexContext), metaDataReverseIndexContext);

                        // If any reference is active, each active one becomes a warning naming the
                        // referencing place, and this record is skipped.
                        if (metaDataReferences != null && metaDataReferences.Any(r => r.IsActive(metaDataReverseIndexContext)))
                        {
                            foreach (var metaDataReference in metaDataReferences)
                            {
                                if (metaDataReference.IsActive(metaDataReverseIndexContext))
                                {
                                    errors.Add(new ErrorElement(tableRef, "", string.Format("Autofix Update Warning: It can not be fixed because field {0} referenced in {1}", fieldName, metaDataReference.GetHumanReadableText(metaDataReverseIndexContext, "TableMetaData", ObjectMatchingController.GetObjectMatchingText))));
                                }
                            }
                            continue;
                        }

                        // Clearing IsFrsOwned is saved on its own before the field is removed in
                        // the second pass. This save has no try block, so an exception from it
                        // ends the call.
                        tableMetaData.Fields[fieldName].IsFrsOwned = false;
                        var updateMessage = string.Format("Autofix:Updating tableRef '{0}'", tableMetaData.TableRef );
                        _logAccess.LogInfo("MetaDataValidator",
                            SubSystemID.META_DATA, LoggingContext.FromSessionContext(sessionContext),
                            updateMessage);

                        // The same choice of root LastModified for XRefContract objects as in
                        // CreateIndexForUniqueField.
                        var tableMetaDataForSaving = tableMetaData;
                        if (tableMetaData.ObjectType == ObjectType.XRefContract)
                            tableMetaDataForSaving = Meta.Readonly.Get<TableMetaData>(tableMetaData.GetRootTableRef(),
                                sessionContext,connection);

                        var result = BusinessObjectCtrl.SaveBusinessObject(sessionContext, 
                            tableMetaData, 
                            new Dictionary<string, string>(),
                            new Dictionary<string, string>(),
                            new List<string>(),
                            tableMetaData.LastModified,
                            tableMetaDataForSaving.LastModified,
                            false, 
                            "DoNothing");

                        if (!result.Ok)
                        {
                            errors.Add(new ErrorElement(tableRef, "", string.Concat(result.Errors.ToArray())));
                        }
                        continue;
                    }
                    // Reached only when the field is missing; such a field is reported again by
                    // the second pass.
                    errors.Add(new ErrorElement(tableRef, "", string.Format("Business Object {0} no longer has the field {1}", tableRef, fieldName)));
                }

                foreach (var validatorData in validatorDatas)
                {
                    string tableRef = validatorData.TableRef;
                    string fieldName = validatorData.JsonIdValue;

                    // Metadata is fetched again rather than reusing the first pass's object, so
                    // the removal works on what the first pass saved.
                    TableMetaData tableMetaData = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);

                    if (tableMetaData.Fields.ContainsKey(fieldName))
                    {
                        var metaDataReverseIndexContext = new MetaDataReverseIndexContext(sessionContext, connection);
                        List<MetaDataReference> metaDataReferences = MetaDataReverseIndex.FindReferences(MetaDataReverseIndex.BuildFieldDefPoint(tableRef, fieldName, null, metaDataReverseIndexContext), metaDataReverseIndexContext);
                        if (metaDataReferences != null && metaDataReferences.Any(r => r.IsActive(metaDataReverseIndexContext)))
                        {
                            foreach (var metaDataReference in metaDataReferences)
                            {
                                if (metaDataReference.IsActive(metaDataReverseIndexContext))
                                {
                                    var errorCaught = new ErrorElement(tableRef, "", string.Format("Autofix Update Warning: It can not be fixed because field {0} referenced in {1}", fieldName, metaDataReference.GetHumanReadableText(metaDataReverseIndexContext, "TableMetaData", ObjectMatchingController.GetObjectMatchingText)));
                                    // List.Contains uses ErrorElement's Equals, so warnings from
                                    // the first pass are dropped here only if that equality
                                    // compares contents.
                                    if (!errors.Contains(errorCaught))
                                        errors.Add(errorCaught);
                                }
                            }
                            continue;
                        }

                        // The field is removed from the in-memory metadata, and the save below
                        // applies the removal; a failure is logged and recorded for the table.
                        tableMetaData.Fields.Remove(fieldName);
                        try
                        {
                            var updateMessage = string.Format("Autofix:Updating tableRef '{0}'", tableMetaData.TableRef );
                            _logAccess.LogInfo("MetaDataValidator", SubSystemID.META_DATA, LoggingContext.FromSessionContext(sessionContext), updateMessage);

                            var tableMetaDataForSaving = tableMetaData;
                            if (tableMetaData.ObjectType == ObjectType.XRefContract)
                                tableMetaDataForSaving = Meta.Readonly.Get<TableMetaData>(tableMetaData.GetRootTableRef(), sessionContext,connection);

                            var result = BusinessObjectCtrl.SaveBusinessObject(
                                sessionContext, 
                                tableMetaData, 
                                new Dictionary<string, string>(),
                                new Dictionary<string, string>(),
                                new List<string>(),
                                tableMetaData.LastModified,
                                tableMetaDataForSaving.LastModified,
                                false, 
                                "DoNothing");

                            if (!result.Ok)
                            {
                                errors.Add(new ErrorElement(tableRef, "", string.Concat(result.Errors.ToArray())));
                            }
                            continue;
                        }
                        catch (Exception ex)
                        {
                            _logAccess.LogError(SubSystemID.META_DATA, LoggingContext.FromSessionContext(sessionContext), ex, string.Format("Error fixing Metadata validations '{0}':", tableRef));
                            errors.Add(new ErrorElement(tableRef, "", ex.Message));
                            continue;
                        }
                    }
                    errors.Add(new ErrorElement(tableRef, "", string.Format("Business Object {0} no longer has the field {1}", tableRef, fieldName)));
                }
            }

            return errors.ToArray();
        }

        /// <summary>
        /// Repairs tables that have composite contracts. It resets the RecId field on those tables
        /// and on their contracts, copies group field properties from each reported field's source
        /// field, then saves the contracts and the reported tables. Records whose field name is
        /// RecId only trigger the RecId repair.
        /// </summary>
        public ErrorElement[] FixMCTObjectFields(ValidatorData[] validatorDatas, ISessionContext sessionContext)
        {
            // Maps TableRef to its set of reported field names; a table whose records name only
            // RecId keeps an empty set and is not saved at the end.
            var tablesList = new Dictionary<string, Dictionary<string, bool>>();
            var tableMetaDatas = new Dictionary<string, TableMetaData>();
            // Set of composite contract TableRefs gathered from the reported tables, each counted
            // once.
            var mctTableMetaDatasRef = new Dictionary<string, bool>();
            List<ErrorElement> errors = new List<ErrorElement>();
            using (DataLayer.Connection connection = new DataLayer.Connection(sessionContext))
            {
                //Create a list of unique tables
                foreach (var distinctTableRef in validatorDatas.Select(k => k.TableRef).Distinct())
                {
                    string tableRef = distinctTableRef;
                    tablesList[tableRef] = new Dictionary<string, bool>();
                }

                //Create a list of unique fields; fields are the duplicate properties in MCT that has spcial characters
                foreach (var validatorData in validatorDatas)
                {
                    string tableRef = validatorData.TableRef;
                    string fieldName = validatorData.JsonIdValue;
                    // RecId is excluded case-insensitively, so RECID and recid are dropped as
                    // well.
                    if (!fieldName.Equals("RecId", StringComparison.OrdinalIgnoreCase))
                    {
                        tablesList[tableRef][fieldName] = false;
                    }
                }

                // Every TableRef in the system, sorted with the default string comparer. Writable
                // metadata for all of them is loaded later so that source tables and contracts can
                // be looked up by TableRef.
                var tablesSortedList = Meta.Readonly.GetAll<TableMetaData>(sessionContext)
                                                                   .Select(r => r.TableRef)
                                                                   .OrderBy(r => r)
                                                                   .ToList();

                foreach (var tableRef in tablesList.Keys)
                {
                    // Writable metadata is read here only to find the table's composite contracts.
                    var tableMetaData = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);
                    // Only reported tables with at least one composite contract get the RecId
                    // repair; the others only have their fields promoted and saved.
                    if (tableMetaData.CompositeContracts != null && tableMetaData.CompositeContracts.Count > 0)
                    {
                        foreach (var compositeContracts in tableMetaData.CompositeContracts)
                        {
                            if (!mctTableMetaDatasRef.ContainsKey(compositeContracts))
                            {
                                mctTableMetaDatasRef[compositeContracts] = true;
                            }
                        }
                        // The RecId repair is written immediately through Meta.Writable.Update,
                        // before the writable objects below are loaded.
                        RepairMCTRecIdFieldProperties(tableRef, sessionContext);
                    }
                }

                // Also did it for the composites themselves since their composite is ignored.
                foreach (var mctTableRef in mctTableMetaDatasRef.Keys)
                {
                    // Contracts are repaired as well, even when no record names them.
                    RepairMCTRecIdFieldProperties(mctTableRef, sessionContext);
                }

                // Copy the table metadata in order to update it later due to that any properties that has special characters,
                // however, may result in getting a copy of a corrupted table when promoting the value.
                foreach (var tableRef in tablesSortedList)
                {
                    // Loading happens after the RecId repairs and covers every table in the
                    // system, not only the reported ones.
                    var tableMetaData = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);
                    tableMetaDatas[tableMetaData.TableRef] = tableMetaData;
                }

                // Copying the group field properties from the base field properties to the copy of the promoted, non-special character field properties in MCT.
                foreach (var tableRef in tablesList.Keys)
                {
                    foreach (var fieldName in tablesList[tableRef].Keys)
                    {
                        // This check is case-sensitive; case variants of RecId were already
                        // excluded when the sets were built.
                        if (!fieldName.Equals("RecId"))
                        {
                            // The source comes from the reported field's SourceTableRef and
                            // SourceFieldName. A missing source table or field throws
                            // KeyNotFoundException outside any try, ending the call.
                            string baseTableRef = tableMetaDatas[tableRef].Fields[fieldName].SourceTableRef;
                            string baseFieldName = tableMetaDatas[tableRef].Fields[fieldName].SourceFieldName;
                            PromoteGroupFieldProperties(tableMetaDatas[tableRef].Fields[fieldName], tableMetaDatas[baseTableRef].Fields[baseFieldName], tableRef, fieldName);
                        }
                    }
                }

                //Update meta datas with their mct's id for the mctRecId to be in every concracts
                //for uno to recognize every metadataorphan RecId
                foreach (var tableRef in mctTableMetaDatasRef.Keys)
                {
                    try
                    {
                        var updateMessage = string.Format("Autofix:Updating tableRef '{0}'", tableRef );
                        _logAccess.LogInfo("MetaDataValidator", SubSystemID.META_DATA, LoggingContext.FromSessionContext(sessionContext), updateMessage);

                        // Contracts are saved first, with the table's own LastModified as both
                        // timestamps. A failed lookup or save is recorded per contract and does
                        // not stop the others.
                        var result = BusinessObjectCtrl.SaveBusinessObject(sessionContext, tableMetaDatas[tableRef], new Dictionary<string, string>(), new Dictionary<string, string>(),
                                                                          new List<string>(), tableMetaDatas[tableRef].LastModified, tableMetaDatas[tableRef].LastModified,false, "DoNothing");

                        if (!result.Ok)
                        {
                            errors.Add(new ErrorElement(tableRef, "", string.Concat(result.Errors.ToArray())));
                        }
                    }
                    catch (Exception ex)
                    {
                        _logAccess.LogError(SubSystemID.META_DATA, LoggingContext.FromSessionContext(sessionContext), ex, string.Format("Error fixing Metadata validations '{0}':", tableRef));
                        errors.Add(new ErrorElement(tableRef, "", ex.Message));
                    }
                }

                //Update meta datas
                foreach (var tableRef in tablesList.Keys)
                {
                    // A reported table is saved only when it had at least one non-RecId field.
                    if (tablesList[tableRef].Count > 0)
                    {
                        try
                        {
                            var updateMessage = string.Format("Autofix:Updating tableRef '{0}'", tableRef );
                            _logAccess.LogInfo("MetaDataValidator", SubSystemID.META_DATA, LoggingContext.FromSessionContext(sessionContext), updateMessage);

                            var result = BusinessObjectCtrl.SaveBusinessObject(sessionContext, tableMetaDatas[tableRef], new Dictionary<string, string>(), new Dictionary<string, string>(),
                                                                              new List<string>(), tableMetaDatas[tableRef].LastModified, tableMetaDatas[tableRef].LastModified,false, "DoNothing");

                            if (!result.Ok)
                            {
                                errors.Add(new ErrorElement(tableRef, "", string.Concat(result.Errors.ToArray())));
                            }
                        }
                        catch (Exception ex)
                        {
                            _logAccess.LogError(SubSystemID.META_DATA, LoggingContext.FromSessionContext(sessionContext), ex, string.Format("Error fixing Metadata validations '{0}':", tableRef));
                            errors.Add(new ErrorElement(tableRef, "", ex.Message));
                        }
                    }
                }
                return errors.ToArray();
            }
        }

        /// <summary>
        /// Sets one table's RecId field to the Guid type, with the length of a freshly generated id
        /// from ODB.NewGuid, and marks it hidden, system and owned. It writes through
        /// Meta.Writable.Update instead of SaveBusinessObject. Being static, it logs through a new
        /// LogAccess rather than _logAccess. Throws if the table has no RecId field.
        /// </summary>
        private static void RepairMCTRecIdFieldProperties(string tableRef, ISessionContext sessionContext)
        {
            var tableMetaData = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);
            var recIdfieldMetaData = tableMetaData.Fields["RecId"];
            recIdfieldMetaData.DataType = DBDataType.Guid;
            recIdfieldMetaData.Length = ODB.NewGuid(sessionContext.ApplicationID()).Length;
            recIdfieldMetaData.Description = "Uniquely identifies the definition record.";
            recIdfieldMetaData.DisplayName = "Record Identifier";
            recIdfieldMetaData.HideFromUI = true;
            recIdfieldMetaData.IsFrsOwned = true;
            recIdfieldMetaData.System = true;
            var updateMessage = string.Format("Autofix:Updating tableRef '{0}'", tableMetaData.TableRef );
            new LogAccess().LogInfo("MetaDataValidator", SubSystemID.META_DATA, LoggingContext.FromSessionContext(sessionContext), updateMessage);
            Meta.Writable.Update<TableMetaData>(tableMetaData, sessionContext);
        }

        /// <summary>
        /// Runs the expression checker in runnable mode over the reported tables and turns each
        /// message into an ErrorElement; no metadata is changed here. Records with an empty
        /// TableRef are left out of the metadata list, but their TableName still enters tableNames.
        /// </summary>
        ErrorElement[] SimplifyExpressions(ValidatorData[] validatorDatas, ISessionContext sessionContext)
        {
            List<ErrorElement> errors = new List<ErrorElement>();
            using (Connection connection = new Connection(sessionContext))
            {
                var tableMetaDatas = validatorDatas.Where(w => !string.IsNullOrEmpty(w.TableRef))
                    .Select(validatorData => validatorData.TableRef)
                    .Distinct()
                    .Select(tableMeta => Meta.Readonly.Get<TableMetaData>(tableMeta, sessionContext, connection))
                    .ToList();

                var tableNames = validatorDatas.Select(s => s.TableName).Distinct().ToList();
                var expressionFormulaCheckerParams = new ValidatorParams
                {
                    TableMetaDatas = tableMetaDatas,
                    Cultures = new List<string>(),
                    Schema = string.Empty,
                    BatchLinkRecId = string.Empty,
                    ValidatorRunMode = ValidatorMode.IsRunnable,
                    TableNames = tableNames
                };
                var messageLogs = new List<MessageLog>();
                var checkExpression = new CheckExpressions();
                // The checker reads its tables, names and mode from
                // expressionFormulaCheckerParams; no cultures are passed and the schema and batch
                // link id are empty.
                messageLogs.AddRange(checkExpression.Validate(expressionFormulaCheckerParams, sessionContext, connection));
                messageLogs.ForEach(e =>
                {
                    // The table and message replacement values become the error's table and text;
                    // the field part stays empty.
                    errors.Add(new ErrorElement(e.ReplacementValues["table"].ToString(), "", e.ReplacementValues["message"].ToString()));
                });
            }
            return errors.ToArray();
        }

        /// <summary>
        /// Returns the most recent validator run by LastModDateTime, or null when no run exists. A
        /// null date column becomes DateTime.MinValue through Convert.ToDateTime.
        /// </summary>
        private static ValidatorRun GetMostRecentMetadataValidationBatch(ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                // Top 1 with descending order means SingleOrDefault sees at most one row, and it
                // runs the query before the connection is disposed.
                var validatorParams = new Query
                                {
                                    Connection = connection,
                                    Top = 1
                                };
                validatorParams.AddTable("Frs_MetadataValidation_Run");
                validatorParams.AddFields(new[] { "RecId", "LastModDateTime", "Status", "Progress", "FixStatus", "FixRunDateTime" });
                validatorParams.AddOrderBy(r => r.tf["LastModDateTime"], OrderByDirection.Descending);
                return (from r in validatorParams
                        select new ValidatorRun
                        {
                            BatchId = r.tf["RecId"].FetchString(),
                            LastRunDate = Convert.ToDateTime(r.tf["LastModDateTime"].FetchDateTime()),
                            Status = r.tf["Status"].FetchString(),
                            Progress = r.tf["Progress"].FetchString(),
                            FixStatus = r.tf["FixStatus"].FetchString(),
                            LastFixRunDate = Convert.ToDateTime(r.tf["FixRunDateTime"].FetchDateTime()),
                        }).SingleOrDefault();
            }
        }

        /// <summary>
        /// Lists every autofix with its category name, joined through the AutoFixToAutoFixCategory
        /// relationship. LastRunDate is converted to the session's local time and formatted as
        /// MM/dd/yyyy HH:mm:ss, or left empty when null.
        /// </summary>
        private static IEnumerable<AutoFix> GetAutoFixes(ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                var validatorParams = new ObjectQuery(sessionContext) { Connection = connection };
                
                var tableMetaData = validatorParams.AddTable("Frs_MetadataValidation_AutoFix#");
                validatorParams.AddFields(tableMetaData.TableKey, new[] { "Name","DisplayName","Description",  "LastRunDate" } );

                var autofixesCategory = validatorParams.AddRelatedTable("Frs_MetadataValidation_AutoFixCategory", "Frs_MetadataValidation_AutoFixCategory#", tableMetaData, "AutoFixToAutoFixCategory");
                validatorParams.AddFields(autofixesCategory.TableKey, new[] { "Name" } );

                // ToList runs the query inside the using block; returning the lazy Select would
                // enumerate it after the connection was disposed.
                return validatorParams.Select(r => new AutoFix
                                                                {
                                                                    Name = r.of[tableMetaData, "Name"].FetchString(),
                                                                    DisplayName = r.of[tableMetaData, "DisplayName"].FetchString(),
                                                                    Description = r.of[tableMetaData, "Description"].FetchString(),
                                                                    LastRunDate = r.of[tableMetaData, "LastRunDate"].IsNull() ? string.Empty : r.of[tableMetaData, "LastRunDate"].FetchDateTime().Value.ToLocal(sessionContext).ToString("MM/dd/yyyy HH:mm:ss"),
                                                                    Category = r.of[autofixesCategory, "Name"].FetchString(),
                                                                }).ToList();
            }
        }
    }
}
