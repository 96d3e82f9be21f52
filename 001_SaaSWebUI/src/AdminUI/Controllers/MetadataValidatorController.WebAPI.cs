namespace SaaS.WebUI.AdminUI.Controllers
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using DataLayer;
	using MetaDataDefinition.Revisions.R1;
	using FieldType = MetaDataDefinition.Revisions.R1.FieldType;
	using MetaDataDefinition.Revisions.R1.ReadOnly;

	public partial class MetadataValidatorController
	{
        /// <summary>
	    /// Autofix for the Child Tabs that doesn't have a relation.  It will remove the tabs.
	    /// </summary>
	    /// <param name="validatorDatas"></param>
	    /// <param name="sessionContext"></param>
	    /// <returns></returns>
	    public ErrorElement[] FixLayoutChildTabs(ValidatorData[] validatorDatas, ISessionContext sessionContext)
	    {
	        var errors = new List<ErrorElement>();

            foreach (var row in validatorDatas)
            {
                var tableRef = row.TableRef;
                var layoutTableId = row.TableIdValue;

                List<string> rels = DlBusinessObjectCheckValidation.GetAllChildObjectsRelationships(Meta.Writable.Get<TableMetaData>(tableRef, sessionContext), sessionContext);

                var layoutMetaData = Meta.Writable.Get<LayoutMetaData>(layoutTableId, sessionContext);

                var layoutFormViews = layoutMetaData.Views.Where(t => t is FormViewMetaData).Cast<FormViewMetaData>();

                var childPanelsToRemove = new List<FormViewChildPanelMetaData>();

                foreach (var formView in layoutFormViews)
                {
                    //look if any child tab doesnt have a rollup rel
                    foreach (var childPanel in formView.ChildPanels)
                    {
                        if (childPanel.RollupRels == null || !(childPanel.RollupRels.Count > 0))
                        {
                            string baseTable = null;
                            if (!string.IsNullOrEmpty(childPanel.TableRef)) baseTable = childPanel.TableRef.Substring(0, childPanel.TableRef.IndexOf('#')+1);

                            if (!rels.Contains(childPanel.TableRef + "." + childPanel.RelationshipTag) &&
                                (baseTable != null && !rels.Contains(baseTable + "." + childPanel.RelationshipTag)))
                            {
                                childPanelsToRemove.Add(childPanel);
                            }
                        }
                    }

                    foreach (var childPanel in childPanelsToRemove)
                    {
                        formView.ChildPanels.Remove(childPanel);
                    }
                }

                //This should be an info level logging, since we dont know if it did fixed it or not
                var logMessage = string.Format("Autofix:Updating layout '{0}' child tabs for tableRef '{1}'",
                                                            layoutMetaData.Name, layoutMetaData.TableRef);
                _logAccess.LogInfo("MetaDataValidator", ServiceManager.Logging.SubSystemID.MetaData,
                    ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext), logMessage);

                Meta.Writable.Update(layoutMetaData, sessionContext);
            }

            return errors.ToArray();
        }

        /// <summary>
        /// On a grouped subtype: if the parent table has the field defined already, calculate calculate
        /// the values, but the Grouped Sub Type has the field defined as "datastored", recalculate,
        /// change the fields to "Calculate on view" and add the expression and recalculate,
        /// Also, if there is a child table in the next level with a field on the grouped object,
        /// it has to calculated too.
        /// 
        /// On a grouped subtype, If there is a Grouped Field that is not defined on the parent, add the field to the parent.
        /// 
        /// </summary>
        /// <returns></returns>
        public ErrorElement[] FixGroupObjectFields(ValidatorData[] validatorDatas, ISessionContext sessionContext)
	    {
	        ErrorElement[] result;
            //List of fields processed <tableRef#, <jsonIdValue, alreadyProcessed>>
            var tableList = new Dictionary<string, Dictionary<string, bool>>();
            var definedTables = new Dictionary<string, TableMetaData>();
            var groupObjectsWithFields = new Dictionary<string, bool>();
	        var errors = new List<ErrorElement>();

            using (Connection conn = new Connection(sessionContext))
            {

                // Add the fields in the validatorDatas to the table List structure (convert from old format to the new one)
                foreach (var row in validatorDatas.Select(k => k.TableRef).Distinct())
                {
                    string tableRef = row;
                    tableList[tableRef] = new Dictionary<string, bool>();
                    if (!tableRef.EndsWith("#"))
                    {
                        String baseTableRef = tableRef.Substring(0, tableRef.IndexOf('#') + 1);
                        if (!tableList.ContainsKey(baseTableRef))
                        {
                            tableList[baseTableRef] = new Dictionary<string, bool>();
                        }

                        if (!groupObjectsWithFields.ContainsKey(baseTableRef))
                        {
                            groupObjectsWithFields[baseTableRef] = false;
                        }
                    }
                }

                foreach (var row in validatorDatas)
                {
                    string tableRef = row.TableRef;
                    String baseTableRef = tableRef.Substring(0, tableRef.IndexOf('#') + 1);
                    string jsonIdValue = row.JsonIdValue;

                    tableList[tableRef][jsonIdValue] = false;
                    tableList[baseTableRef][jsonIdValue] = false;
                }

                //Load all the tables in the list
                var tableMetaDatas = Meta.Readonly.GetAll<TableMetaData>(sessionContext);
                var allTableRefs = tableMetaDatas.Select(r => r.TableRef).ToList().OrderBy(r => r).ToList();
                foreach (var tableRef in allTableRefs.Where(t => tableList.ContainsKey(t)))
                {
                    var table = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);
                    definedTables[table.TableRef] = table;
                }

                //Compare the base tables with the subtypes, and fill in fields based on the base tables
                foreach (var tableRef in tableMetaDatas.Where(o => o.ObjectType == ObjectType.Group).Select(r => r.TableRef).ToList().OrderBy(r => r).ToList())
                {
                    var baseTableRef = tableRef.Substring(0, tableRef.IndexOf('#') + 1);
                    if (tableList.ContainsKey(baseTableRef) && !tableList.ContainsKey(tableRef))
                    {
                        tableList[tableRef] = new Dictionary<string, bool>();
                        foreach (var field in tableList[baseTableRef].Keys)
                        {
                            tableList[tableRef][field] = false;
                        }
                        var table = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);
                        definedTables[table.TableRef] = table;
                    }
                }

                foreach (var tableRef in tableList.Keys)
                {
                    foreach (var field in tableList[tableRef].Keys)
                    {
                        if (!tableRef.EndsWith("#"))
                        {
                            String baseTableRef = tableRef.Substring(0, tableRef.IndexOf('#') + 1);
                            PromoteGroupFieldProperties(definedTables[tableRef].Fields[field],
                                definedTables[baseTableRef].Fields[field], tableRef, field);
                        }
                    }
                }

                //Look if the parent group object has all the fields
                foreach (var tableRef in allTableRefs)
                {
                    string baseTableRef = tableRef.Substring(0, tableRef.IndexOf('#') + 1);
                    if (groupObjectsWithFields.ContainsKey(baseTableRef) && tableRef.Equals(baseTableRef))
                    {
                        try
                        {
                            AddMissingField(sessionContext, definedTables, baseTableRef, tableRef);

                            //This should be an info level logging, since we dont know if it did fixed it or not
                            var logMessage = string.Format("Autofix:Updating tableRef '{0}'", tableRef);
                            _logAccess.LogInfo("MetaDataValidator", ServiceManager.Logging.SubSystemID.MetaData,
                                ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext), logMessage);

                            var ddlResult = BusinessObjectCtrl.SaveBusinessObject(sessionContext, definedTables[tableRef],
                                new Dictionary<string, string>(),
                                new Dictionary<string, string>(), new List<string>(),
                                definedTables[tableRef].LastModified, definedTables[tableRef].LastModified, false, "DoNothing");

                            if (!ddlResult.Ok)
                            {
                                errors.Add(new ErrorElement(tableRef, "",
                                     string.Concat(ddlResult.Errors.ToArray())));
                            }
                        }
                        catch (Exception e)
                        {
                            _logAccess.LogError(ServiceManager.Logging.SubSystemID.MetaData,
                                ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext), e,
                                string.Format("Error fixing Metadata validations '{0}':", tableRef));
                            errors.Add(new ErrorElement(tableRef, "", e.Message));
                        }
                    }
                }

                //Fix the child objects
                foreach (var tableRef in tableList.Keys)
                {
                    if (definedTables[tableRef].ObjectType == ObjectType.Group)
                    {
                        String baseTableRef = tableRef.Substring(0, tableRef.IndexOf('#') + 1);
                        //Retrieve the table again, since it could be modified on the previous step.
                        var tableMetaData = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);
                        definedTables[tableMetaData.TableRef] = tableMetaData;
                        foreach (var field in tableList[tableRef].Keys)
                        {
                            MatchGroupFieldProperties(definedTables[tableRef].Fields[field],
                                definedTables[baseTableRef].Fields[field],
                                tableRef, field);
                        }

                        try
                        {
                            //This should be an info level logging, since we dont know if it did fixed it or not
                            var logMessage = string.Format("Autofix:Updating tableRef '{0}'", tableRef);
                            _logAccess.LogInfo("MetaDataValidator", ServiceManager.Logging.SubSystemID.MetaData,
                                ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext), logMessage);

                            var ddlResult = BusinessObjectCtrl.SaveBusinessObject(sessionContext, definedTables[tableRef],
                                new Dictionary<string, string>(),
                                new Dictionary<string, string>(), new List<string>(),
                                definedTables[tableRef].LastModified, definedTables[tableRef].LastModified, false, "DoNothing");

                            if (!ddlResult.Ok)
                            {
                                errors.Add(new ErrorElement(tableRef, "",
                                     string.Concat(ddlResult.Errors.ToArray())));
                            }
                        }
                        catch (Exception e)
                        {
                            _logAccess.LogError(ServiceManager.Logging.SubSystemID.MetaData,
                                ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext), e,
                                string.Format("Error fixing Metadata validations '{0}':", tableRef));
                            errors.Add(new ErrorElement(tableRef, "", e.Message));
                        }
                    }
                }

                result = errors.ToArray();
            }

            return result;
		}

        private void AddMissingField(ISessionContext sessionContext, Dictionary<string, TableMetaData> tm, string baseTableRef, string tableRefKey)
        {
            try
            {
                //Iterates all the tables that they have the baseTableRef (the root of the group object), and they are not the exact root table
                foreach (var tableRef in tm.Keys.Where(x => x.StartsWith(baseTableRef) && x != baseTableRef))
                {
                    bool hasChanges = false;
                    //iterate all the fields in the parent table (if not found, add it)
                    foreach (KeyValuePair<string, FieldMetaData> parentField in tm[tableRefKey].Fields)
                    {
                        //Adds all the fields that are not already present in the table (regardless of the Grouped Object equality)
                        if (!tm[tableRef].Fields.Any(childField => childField.Key == parentField.Key))
                        {
                            tm[tableRef].Fields.Add(parentField.Key, parentField.Value);
                            hasChanges = true;
                        }
                    }

                    if (hasChanges)
                    {
                        Meta.Writable.Update(tm[tableRef], sessionContext);
                    }
                }
            }
            catch (Exception e)
            {

                _logAccess.LogError(ServiceManager.Logging.SubSystemID.MetaData,
                                ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext), e,
                                string.Format("Error fixing Metadata while adding missing fields for Grouped Objects '{0}':", e.Message));
                throw;
            }
        }

        /// <summary>
        /// If field is configured as 1-1 relationship, need to make sure that the field is unique.
        /// If the field is a link field, make sure the reference field (source field) is also unique
        ///
        /// FieldRef -> Field in the table (n) that resides the FK (relationship)
        /// FK -> Primary Key of the other table
        /// </summary>
        /// <param name="sessionContext"></param>
        public ErrorElement[] CreateUniqueFieldFor1to1Relationship(ValidatorData[] validatorDatas, ISessionContext sessionContext)
        {
            //Keep a list of tables already loaded.  Tables are indexed as the key: {other#}
            var tableMetaDatasLoaded = new Dictionary<string, TableMetaData>();
            //Save the fields that are not unique.
            var tableMetaDatasUpdated = new Dictionary<string, Dictionary<string, bool>>();
	        var errors = new List<ErrorElement>();
            using (Connection conn = new Connection(sessionContext))
            {
                foreach (var row in validatorDatas)
                {
                    string tableRef = row.TableRef;
                    string jsonIdValue = row.JsonIdValue;

                    TableMetaData tm;
                    if (tableMetaDatasLoaded.ContainsKey(tableRef))
                    {
                        tm = tableMetaDatasLoaded[tableRef];
                    }
                    else
                    {
                        tm = Meta.Readonly.Get<TableMetaData>(tableRef, sessionContext);
                        tableMetaDatasLoaded[tableRef] = tm;
                    }

                    if (!tableMetaDatasUpdated.ContainsKey(tableRef))
                    {
                        tableMetaDatasUpdated[tableRef] = new Dictionary<string, bool>();
                    }

                    RelationshipMetaData relationship = tm.Relationships[jsonIdValue];
                    string fieldRef = relationship.ForeignKey.FKField;

                    //Options:
                    //<tableRef>.<tableRelationshipTag>
                    if (!fieldRef.StartsWith("(other)", StringComparison.OrdinalIgnoreCase))
                    {
                        //If the relationship has a category field, we need to make sure we are NOT using that field, but the other field.
                        if (!string.IsNullOrEmpty(relationship.ForeignKey.FKCategoryField))
                        {
                            foreach (var f in tm.Fields.Values)
                            {
                                if ((f.Link != null) &&
                                    string.Equals(f.Link.LinkIdFieldRef, fieldRef, StringComparison.Ordinal) &&
                                    string.Equals(f.Link.LinkCategoryFieldRef, relationship.ForeignKey.FKCategoryField,
                                        StringComparison.Ordinal))
                                {
                                    fieldRef = f.FieldName;
                                    break;
                                }
                            }
                        }

                        //My source field is cccc_ReportRef_RecID, I need to look for cccc_ReportRef
                        if (fieldRef.EndsWith("_RecID", StringComparison.Ordinal))
                        {
                            //Looks if the recID field extension exist, if not, we don't need
                            // to modify that field, we can modify the LinkId Field.
                            {
                                string baseFieldRef = fieldRef.Substring(0, fieldRef.Length - 6);
                                if (tm.Fields.ContainsKey(baseFieldRef))
                                {
                                    fieldRef = baseFieldRef;
                                }
                            }
                        }

                        if (tm.ObjectType == ObjectType.Table || tm.ObjectType == ObjectType.Persona ||
                            tm.ObjectType == ObjectType.TimeSeries)
                        {
                            if (!tableMetaDatasUpdated[tableRef].ContainsKey(fieldRef))
                            {
                                tableMetaDatasUpdated[tableRef][fieldRef] = true;
                            }
                        }
                        else if (tm.ObjectType == ObjectType.Group)
                        {
                            //Process the parent of the field
                            string baseTableRef = tm.TableName + "#";
                            TableMetaData tmBase;
                            if (tableMetaDatasLoaded.ContainsKey(baseTableRef))
                            {
                                tmBase = tableMetaDatasLoaded[baseTableRef];
                            }
                            else
                            {
                                tmBase = Meta.Readonly.Get<TableMetaData>(baseTableRef, sessionContext);
                                tableMetaDatasLoaded[baseTableRef] = tmBase;
                            }

                            //Cleanup the structure to track it
                            if (!tableMetaDatasUpdated.ContainsKey(baseTableRef))
                            {
                                tableMetaDatasUpdated[baseTableRef] = new Dictionary<string, bool>();
                            }

                            //If the field exists on the base table, then track it in that table
                            if (tmBase.Fields.ContainsKey(fieldRef))
                            {
                                if (!tableMetaDatasUpdated[baseTableRef].ContainsKey(fieldRef))
                                {
                                    tableMetaDatasUpdated[baseTableRef][fieldRef] = true;
                                }
                            }
                            else
                            {
                                if (!tableMetaDatasUpdated[tableRef].ContainsKey(fieldRef))
                                {
                                    tableMetaDatasUpdated[tableRef][fieldRef] = true;
                                }
                            }
                        }
                        else if (tm.ObjectType == ObjectType.Layout)
                        {
                            if (tm.Fields[fieldRef].SourceTableRef != null)
                            {
                                string sourceTableRef = tm.Fields[fieldRef].SourceTableRef;
                                TableMetaData stm;
                                if (tableMetaDatasLoaded.ContainsKey(sourceTableRef))
                                {
                                    stm = tableMetaDatasLoaded[sourceTableRef];
                                }
                                else
                                {
                                    stm = Meta.Readonly.Get<TableMetaData>(sourceTableRef, sessionContext);
                                    tableMetaDatasLoaded[sourceTableRef] = stm;
                                }

                                //Cleanup the structure to track it
                                if (!tableMetaDatasUpdated.ContainsKey(sourceTableRef))
                                {
                                    tableMetaDatasUpdated[sourceTableRef] = new Dictionary<string, bool>();
                                }

                                if (!tableMetaDatasUpdated[sourceTableRef].ContainsKey(fieldRef))
                                {
                                    tableMetaDatasUpdated[sourceTableRef][fieldRef] = true;
                                }
                            }
                            else
                            {
                                if (!tableMetaDatasUpdated[tableRef].ContainsKey(fieldRef))
                                {
                                    tableMetaDatasUpdated[tableRef][fieldRef] = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        //If is other, we need to find the table that has the other one.
                        var relationship2TableTableRef = jsonIdValue.Substring(0, jsonIdValue.IndexOf(".", StringComparison.Ordinal));
                        TableMetaData t;
                        if (tableMetaDatasLoaded.ContainsKey(relationship2TableTableRef))
                        {
                            t = tableMetaDatasLoaded[relationship2TableTableRef];
                        }
                        else
                        {
                            t = Meta.Readonly.Get<TableMetaData>(relationship2TableTableRef, sessionContext);
                            tableMetaDatasLoaded[relationship2TableTableRef] = t;
                        }

                        if (!tableMetaDatasUpdated.ContainsKey(relationship2TableTableRef))
                        {
                            tableMetaDatasUpdated[relationship2TableTableRef] = new Dictionary<string, bool>();
                        }

                        fieldRef = fieldRef.Substring(7);//Removing the '(other).' part.

                        //If the relationship has a category field, we need to make sure we are NOT using that field, but the other field.
                        if (!string.IsNullOrEmpty(relationship.ForeignKey.FKCategoryField))
                        {
                            foreach (var f in t.Fields.Values)
                            {
                                if ((f.Link != null) &&
                                    string.Equals(f.Link.LinkIdFieldRef, fieldRef, StringComparison.Ordinal) &&
                                    string.Equals(f.Link.LinkCategoryFieldRef, relationship.ForeignKey.FKCategoryField,
                                        StringComparison.Ordinal))
                                {
                                    fieldRef = f.FieldName;
                                    break;
                                }
                            }
                        }

                        //My source field is cccc_ReportRef_RecID, I need to look for cccc_ReportRef
                        if (fieldRef.EndsWith("_RecID", StringComparison.Ordinal))
                        {
                            //Looks if the recID field extension exist, if not, we don't need
                            // to modify that field, we can modify the LinkId Field.
                            {
                                string baseFieldRef = fieldRef.Substring(0, fieldRef.Length - 6);
                                if (t.Fields.ContainsKey(baseFieldRef))
                                {
                                    fieldRef = baseFieldRef;
                                }
                            }
                        }

                        if (t.ObjectType == ObjectType.Table || t.ObjectType == ObjectType.Persona ||
                            t.ObjectType == ObjectType.TimeSeries)
                        {
                            //Look for fieldRef in the table
                            if (!tableMetaDatasUpdated[relationship2TableTableRef].ContainsKey(fieldRef))
                            {
                                tableMetaDatasUpdated[relationship2TableTableRef][fieldRef] = true;
                            }
                        }
                        else if (t.ObjectType == ObjectType.Group)
                        {
                            //Process the parent of the field
                            string baseTableRef = t.TableName + "#";
                            TableMetaData tBase;
                            if (tableMetaDatasLoaded.ContainsKey(baseTableRef))
                            {
                                tBase = tableMetaDatasLoaded[baseTableRef];
                            }
                            else
                            {
                                tBase = Meta.Readonly.Get<TableMetaData>(baseTableRef, sessionContext);
                                tableMetaDatasLoaded[baseTableRef] = tBase;
                            }

                            //Cleanup the structure to track it
                            if (!tableMetaDatasUpdated.ContainsKey(baseTableRef))
                            {
                                tableMetaDatasUpdated[baseTableRef] = new Dictionary<string, bool>();
                            }

                            //If the field exists on the base table, then track it in that table
                            if (tBase.Fields.ContainsKey(fieldRef))
                            {
                                if (!tableMetaDatasUpdated[baseTableRef].ContainsKey(fieldRef))
                                {
                                    tableMetaDatasUpdated[baseTableRef][fieldRef] = true;
                                }
                            }
                            else
                            {
                                if (!tableMetaDatasUpdated[relationship2TableTableRef].ContainsKey(fieldRef))
                                {
                                    tableMetaDatasUpdated[relationship2TableTableRef][fieldRef] = true;
                                }
                            }
                        }
                        else if (t.ObjectType == ObjectType.Layout)
                        {
                            if (t.Fields[fieldRef].SourceTableRef != null)
                            {
                                string sourceTableRef = t.Fields[fieldRef].SourceTableRef;
                                TableMetaData stm;
                                if (tableMetaDatasLoaded.ContainsKey(sourceTableRef))
                                {
                                    stm = tableMetaDatasLoaded[sourceTableRef];
                                }
                                else
                                {
                                    stm = Meta.Readonly.Get<TableMetaData>(sourceTableRef, sessionContext);
                                    tableMetaDatasLoaded[sourceTableRef] = stm;
                                }

                                //Cleanup the structure to track it
                                if (!tableMetaDatasUpdated.ContainsKey(sourceTableRef))
                                {
                                    tableMetaDatasUpdated[sourceTableRef] = new Dictionary<string, bool>();
                                }

                                if (!tableMetaDatasUpdated[sourceTableRef].ContainsKey(fieldRef))
                                {
                                    tableMetaDatasUpdated[sourceTableRef][fieldRef] = true;
                                }
                            }
                            else
                            {
                                if (!tableMetaDatasUpdated[relationship2TableTableRef].ContainsKey(fieldRef))
                                {
                                    tableMetaDatasUpdated[relationship2TableTableRef][fieldRef] = true;
                                }
                            }
                        }
                    }
                }

                foreach (var tableRef in tableMetaDatasUpdated.Keys)
                {
                    foreach (var fieldRef in tableMetaDatasUpdated[tableRef].Keys)
                    {
                        //Since the table could be modified in the same loop, must require it again (withouth using the cache)
                        var table = Meta.Writable.Get<TableMetaData>(tableRef, sessionContext);

                        //This is where we fix it if it is not unique.
                        if ((table.Fields[fieldRef].FieldType & FieldType.Link) == FieldType.Link)
                        {
                            if (((((table.Fields[fieldRef].FieldType & FieldType.Character) !=
                                    FieldType.Character) &&
                                    ((table.Fields[fieldRef].FieldType & FieldType.Memo) !=
                                    FieldType.Memo)))
                            )
                            {
                                //Unique name that describes fixed by validator on curr date/time
                                //Find the LinkId field
                                //if link Id is empty, name should fieldRef + "_RecID"
                                //if link Id is remote field, remove the "remote." part of the string
                                string linkIdFieldRef = fieldRef + "_RecID";
                                if ((table.Fields[fieldRef].Link != null) &&
                                    (table.Fields[fieldRef].Link.LinkIdFieldRef != null))
                                {
                                    linkIdFieldRef = table.Fields[fieldRef].Link.LinkIdFieldRef;
                                }

                                var existentIndex = FindIndexForUniqueField(table, table.Fields[fieldRef]);
                                if (existentIndex != null)
                                {
                                    //Change it to be unique
                                    existentIndex.Unique = true;

                                    //Add a condition if the index does not have any.
                                    if (existentIndex.Conditions != null && existentIndex.Conditions.Count == 0)
                                    {
                                        existentIndex.Conditions.Add(new IndexCondition
                                        {
                                            FieldRef = linkIdFieldRef,
                                            Operation = IndexConditionOperation.IsNotNull
                                        });
                                    }
                                }
                                else
                                {
                                    string indexName;
                                    if (string.IsNullOrEmpty(table.SubtypeName))
                                        indexName = fieldRef + "_Unique";
                                    else
                                        indexName = string.Format("{0}_{1}_Unique", table.SubtypeName, fieldRef);


                                    var newIndex = new IndexMetaData
                                    {
                                        IndexName = indexName,
                                        Description = string.Format("System index for {0} unique field", fieldRef),
                                        Unique = true,
                                        System = true
                                    };

                                    table.Fields[fieldRef].Unique = true;
                                    table.Fields[linkIdFieldRef].Unique = true;

                                    newIndex.Fields.Add(new IndexField {FieldRef = linkIdFieldRef, Order = IndexFieldOrder.Ascending});

                                    //Add a condition, by default only
                                    newIndex.Conditions.Add(new IndexCondition
                                    {
                                        FieldRef = linkIdFieldRef,
                                        Operation = IndexConditionOperation.IsNotNull
                                    });

                                    if (!string.IsNullOrEmpty(table.SubtypeName))
                                    {
                                        //Add a condition to match the TypeSelectorField
                                        newIndex.Conditions.Add(new IndexCondition
                                        {
                                            FieldRef = table.TypeSelectorFieldRef,
                                            Operation = IndexConditionOperation.StringCompareEquals,
                                            Value = string.Format("'{0}'", table.SubtypeName)
                                        });
                                    }


                                    if (!table.Indexes.ContainsKey(indexName))
                                        table.Indexes.Add(indexName, newIndex);
                                }
                            }
                        }
                        else
                        {
                            var existentIndex = FindIndexForUniqueField(table, table.Fields[fieldRef]);
                            if (existentIndex != null)
                            {
                                //Change it to be unique
                                existentIndex.Unique = true;

                                //Add a condition if the index does not have any.
                                if (existentIndex.Conditions != null && existentIndex.Conditions.Count == 0)
                                {
                                    existentIndex.Conditions.Add(new IndexCondition
                                    {
                                        FieldRef = fieldRef,
                                        Operation = IndexConditionOperation.IsNotNull
                                    });
                                }
                            }
                            else
                            {
                                string indexName;
                                if (string.IsNullOrEmpty(table.SubtypeName))
                                    indexName = fieldRef + "_Unique";
                                else
                                    indexName = string.Format("{0}_{1}_Unique", table.SubtypeName, fieldRef);


                                var newIndex = new IndexMetaData
                                {
                                    IndexName = indexName,
                                    Description = string.Format("System index for {0} unique field", fieldRef),
                                    Unique = true,
                                    System = true
                                };

                                table.Fields[fieldRef].Unique = true;

                                newIndex.Fields.Add(new IndexField {FieldRef = fieldRef, Order = IndexFieldOrder.Ascending});

                                //Add a condition, by default only
                                newIndex.Conditions.Add(new IndexCondition
                                {
                                    FieldRef = fieldRef,
                                    Operation = IndexConditionOperation.IsNotNull
                                });

                                if (!string.IsNullOrEmpty(table.SubtypeName))
                                {
                                    //Add a condition to match the TypeSelectorField
                                    newIndex.Conditions.Add(new IndexCondition
                                    {
                                        FieldRef = table.TypeSelectorFieldRef,
                                        Operation = IndexConditionOperation.StringCompareEquals,
                                        Value = string.Format("'{0}'", table.SubtypeName)
                                    });
                                }

                                if (!table.Indexes.ContainsKey(indexName))
                                    table.Indexes.Add(indexName, newIndex);
                            }
                        }

                        try
                        {
                            //This should be an info level logging, since we dont know if it did fixed it or not
                            var logMessage = string.Format("Autofix:Updating tableRef '{0}'", table.TableRef);
                            _logAccess.LogInfo("MetaDataValidator", ServiceManager.Logging.SubSystemID.MetaData,
                                ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext), logMessage);

                            //Fix it
                            var tableLastModified = table.LastModified;

                            TableMetaData rootTable = table;
                            if (table.ObjectType == ObjectType.Group)
                            {
                                //Looks for the root table of the group object in case the source field is defined on the group object instead of the root
                                rootTable =
                                    Meta.Readonly.Get<TableMetaData>(
                                        TableExtension.GetRootTableRef(table), sessionContext, conn);
                            }

                            var ddlResult = BusinessObjectCtrl.SaveBusinessObject(sessionContext, table,
                               new Dictionary<string, string>(),
                               new Dictionary<string, string>(), new List<string>(),
                               table.LastModified, rootTable.LastModified, false, "DoNothing");

                            if (!ddlResult.Ok)
                            {
                                errors.Add(new ErrorElement(tableRef, "",
                                     string.Concat(ddlResult.Errors.ToArray())));
                            }
                        }
                        catch (Exception e)
                        {
                            _logAccess.LogError(ServiceManager.Logging.SubSystemID.MetaData,
                                ServiceManager.Logging.LoggingContext.FromSessionContext(sessionContext), e,
                                string.Format("Error fixing Metadata validations '{0}':", tableRef));
                            errors.Add(new ErrorElement(tableRef, "", e.Message));
                        }
                    }
                }
            }

		    return errors.ToArray();
        }

	    /// <summary>
        /// Look for a non-unique index that contains the field as a single field
        ///
        /// Assume that it just have one filter (link field), since in the previous check we validated for 
        /// tables and grouped objects. The one going to layouts are fixed on the same query.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        private static IndexMetaData FindIndexForUniqueField(ITableMetaData table, IFieldMetaData field)
        {
            foreach (var index in table.Indexes.Values)
            {
                if (index.Fields.Count == 1)
                {
                    //keep in mind that field is hte id field, not the source field.
                    foreach (var indexField in index.Fields)
                    {
                        if ((field.FieldType & FieldType.Link) == FieldType.Link)
                        {
                            //has to be a LinkId field
                            if (((field.FieldType & FieldType.Character) == FieldType.Character) ||
                                ((field.FieldType & FieldType.Memo) == FieldType.Memo))
                            {
                                continue;
                            }
                            else
                            {
                                //Find the LinkId field
                                //if link Id is empty, name should fieldRef + "_RecID" and
                                //if link Id is remote field, remove the "remote." part of the string
                                string linkIdFieldRef;
                                if ((field.Link != null) && (field.Link.LinkIdFieldRef != null))
                                {
                                    linkIdFieldRef = field.Link.LinkIdFieldRef;
                                }
                                else
                                {
                                    linkIdFieldRef = field.FieldName + "_RecID";
                                }

                                if (linkIdFieldRef != indexField.FieldRef)
                                {
                                    continue;
                                }
                                else
                                {
                                    return (IndexMetaData)index;
                                }
                            }
                        }
                        else
                        {
                            //The field ref has to be the same as the field name
                            if (field.FieldName == indexField.FieldRef)
                            {
                                return (IndexMetaData)index;
                            }
                        }
                    }
                }
            }

            return null;
        }
    }
}
