/*
 * Checks business-object metadata and reports problems as MessageLog entries. Quick actions of
 * type UpdateObject are read so that each field-value expression can be checked for use of the
 * current login. Search preview and default fields, and link fields, are matched against the
 * table's own fields. JSON definitions are test-deserialized. Each grid control on a form is
 * traced through its grid, the grid's table, the form's parent table and the relationship tag.
 * UsedGridRelations and _hardCodedUsedGrids supply grid names that count as in use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using JsonReadWrite;
using ReadOnly = MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer
{
    public partial class DlBusinessObjectCheckValidation : IValidator
    {
        /// <summary>
        /// Appends to messageLog rather than returning a list. The current user's table ref is read
        /// once and shared by every CheckCurrentLoginIdInExpression call, one call per field value
        /// of each matching quick action.
        /// </summary>
        public static void CheckLoginIdAssignmentsInQuickActions(ISessionContext context, ReadOnly.ITableMetaData table, ReadOnly.IFieldMetaData loginIdFieldMeta, List<MessageLog> messageLog)
        {
            string tableRef = table.TableRef;
            var identityStore = new IdentityStore(context);
            string currentUserTableRef = identityStore.CurrentUserTableRef;

            // Collect all UpdateObject quick actions for the table
            using (var sql = new Query())
            {
                sql.AddTable(new QuerySyntax.Table("Bradalin_def_quick_actions", "ad"));
                sql.AddField("ad.Id");
                sql.AddField("ad.Definition");
                sql.AddField("ad.ActionType");
                sql.AddWhere(r => r.tf["ad.ActionType"] == (DataValue)"UpdateObject");
                if (TableExtension.IsGroupMember(table))
                {
                    string sGroupId = TableExtension.GetGroupTableRef(table);
                    // A group member also picks up actions defined on its group's table ref, so
                    // those actions are checked against this table's login field too.
                    sql.AddWhere(r => r.tf["ad.TableRef"] == (DataValue)tableRef || r.tf["ad.TableRef"] == (DataValue)sGroupId);
                }
                else
                {
                    sql.AddWhere(r => r.tf["ad.TableRef"] == (DataValue)tableRef);
                }
                // Rows whose flag is NULL are kept alongside rows whose flag is 0, so an unset
                // flag counts as not internal and not hidden.
                sql.AddWhere(r => r.tf["ad.IsInternal"] == null || r.tf["ad.IsInternal"] == (DataValue)0);
                sql.AddWhere(r => r.tf["ad.HideFromUI"] == null || r.tf["ad.HideFromUI"] == (DataValue)0);

                // The connection is set on the query and disposed with this using block, so the
                // records must be enumerated inside it.
                using (IConnection connection = sql.Connection = new Connection(context))
                {
                    foreach (var record in sql)
                    {
                        string actionType = record.tf["ad.ActionType"].GetString();
                        if (actionType == "UpdateObject")
                        {
                            string actionDef = record.tf["ad.Definition"].GetString();
                            var quickAction = actionDef.JsonToObject<UpdateObjectActionMetaData>();
                            var loginFieldUsages = quickAction.FieldValues;

                            foreach (var loginFieldUsage in loginFieldUsages)
                            {
                                CheckCurrentLoginIdInExpression(loginFieldUsage.Expression, loginFieldUsage.FieldName, table, loginIdFieldMeta, messageLog, currentUserTableRef);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns true when the node's value reaches the root unchanged. Ancestors are walked from
        /// the nearest one (the last in parentNodes) to the root. A Condition node passes the value
        /// on only if the child is not its Condition test, and a Coalesce operator always passes it
        /// on. Any other ancestor returns false at once. Example: in cond(x, a, b), a gives true
        /// and x gives false. In (a ?? b) + 1, a passes the ?? but stops at the +. An empty
        /// parentNodes list gives true.
        /// </summary>
        private static bool IsReturnedExpression(IExpressionNode expressionNode, List<IExpressionNode> parentNodes)
        {
            var previousChild = expressionNode;
            for (int level = parentNodes.Count - 1; level >= 0; level--)
            {
                bool end = false;
                var parentNode = parentNodes[level];
                switch (parentNode.Kind)
                {
                    case NodeKind.Condition:
                        // A child held in any slot other than Condition is a branch, and a
                        // branch's value is what the condition returns.
                        if (((ConditionNode)parentNode).Condition != previousChild)
                        {
                            end = true;
                        }
                        break;
                    case NodeKind.BinaryOperator:
                        if (((BinaryNode)parentNode).Op == BinaryOp.Coalesce)
                        {
                            end = true;
                        }
                        break;
                }
                if (!end)
                {
                    return false;
                }
                // The next level up compares its slots against this node, because this node is
                // that parent's child.
                previousChild = parentNode;
            }
            return true;
        }

        /// <summary>
        /// Adds one InvalidBoSearchPreviewField message for each preview FieldRef that is not a key
        /// of Fields, matched with that dictionary's comparer. Example: with fields {Id, Name} and
        /// preview [Name, Code], one message is logged, for Code. A FieldRef listed twice is logged
        /// twice, and a null preview list gives an empty result.
        /// </summary>
        private IEnumerable<MessageLog> ValidateSearchPreviewFields(TableMetaData tableMetaData)
        {
            List<MessageLog> returnList = new List<MessageLog>();
            List<DisplayField> searchPreviewFields = tableMetaData.SearchPreviewFields;
            if (searchPreviewFields != null)
            {
                Dictionary<string, FieldMetaData> fields = tableMetaData.Fields;
                foreach (DisplayField displayField in searchPreviewFields)
                {
                    if (!fields.ContainsKey(displayField.FieldRef))
                    {
                        returnList.Add(new MessageLog()
                        {
                            BORef = tableMetaData.TableRef,
                            BatchMode = BatchModeEnum.MetaData,
                            MetadataType = MetaDataTypeEnum.Table,
                            MetadataSubType = MetadataSubTypeEnum.SearchPreviewFields,
                            TableName = "Bradalin_def_tables",
                            TableIdValue = tableMetaData.TableRef,
                            JsonIdValue = displayField.FieldRef,
                            ExceptionMessageEnum = MessageEnum.InvalidBoSearchPreviewField,
                            ReplacementValues = new MessageParameters
                            {
                                { "field", displayField.FieldRef },
                                { "tableRef", tableMetaData.TableRef }
                            }
                        });
                    }
                }
            }
            return returnList;
        }

        /// <summary>
        /// Applies the same rule as the preview check to SearchDefaultFields, logged as
        /// InvalidBoSearchDefaultField under the SearchDefaultFields subtype.
        /// </summary>
        private IEnumerable<MessageLog> ValidateSearchDefaultFields(TableMetaData tableMetaData)
        {
            List<MessageLog> returnList = new List<MessageLog>();
            List<DisplayField> searchDefaultFields = tableMetaData.SearchDefaultFields;
            if (searchDefaultFields != null)
            {
                Dictionary<string, FieldMetaData> fields = tableMetaData.Fields;
                foreach (DisplayField displayField in searchDefaultFields)
                {
                    if (!fields.ContainsKey(displayField.FieldRef))
                    {
                        returnList.Add(new MessageLog()
                        {
                            BORef = tableMetaData.TableRef,
                            BatchMode = BatchModeEnum.MetaData,
                            MetadataType = MetaDataTypeEnum.Table,
                            MetadataSubType = MetadataSubTypeEnum.SearchDefaultFields,
                            TableName = "Bradalin_def_tables",
                            TableIdValue = tableMetaData.TableRef,
                            JsonIdValue = displayField.FieldRef,
                            ExceptionMessageEnum = MessageEnum.InvalidBoSearchDefaultField,
                            ReplacementValues = new MessageParameters
                            {
                                { "field", displayField.FieldRef },
                                { "tableRef", tableMetaData.TableRef }
                            }
                        });
                    }
                }
            }
            return returnList;
        }

        /// <summary>
        /// Each field with Link metadata gets at most one message. Checks run in order: empty link
        /// table ref, then empty link id field ref, then empty link category field ref. So a link
        /// missing all three reports only LinkFieldTableEmpty, and the other two appear only after
        /// the first is filled in. Fields without Link are skipped.
        /// </summary>
        private IEnumerable<MessageLog> ValidateLinkFieldMeta(ReadOnly.ITableMetaData table)
        {
            var returnList = new List<MessageLog>();
            foreach (ReadOnly.IFieldMetaData fieldMeta in table.Fields.Values.Where(w => w.Link != null))
            {
                ReadOnly.ILinkMetaData linkMeta = fieldMeta.Link;

                if (String.IsNullOrEmpty(linkMeta.LinkTableRef))
                {
                    returnList.Add(new MessageLog
                    {
                        BORef = table.TableRef,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Fields,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = table.TableRef,
                        JsonIdValue = fieldMeta.FieldName,
                        ExceptionMessageEnum = MessageEnum.LinkFieldTableEmpty,
                        ReplacementValues = new MessageParameters
                        {
                            { "field", fieldMeta.FieldName },
                            { "table", table.TableRef }
                        }
                    });
                }
                else if (String.IsNullOrEmpty(linkMeta.LinkIdFieldRef))
                {
                    returnList.Add(new MessageLog
                    {
                        BORef = table.TableRef,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Fields,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = table.TableRef,
                        JsonIdValue = fieldMeta.FieldName,
                        ExceptionMessageEnum = MessageEnum.LinkFieldIdentifierInvalid,
                        ReplacementValues = new MessageParameters
                        {
                            { "field", fieldMeta.FieldName },
                            { "table", table.TableRef }
                        }
                    });
                }
                else if (String.IsNullOrEmpty(linkMeta.LinkCategoryFieldRef))
                {
                    returnList.Add(new MessageLog
                    {
                        BORef = table.TableRef,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Fields,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = table.TableRef,
                        JsonIdValue = fieldMeta.FieldName,
                        ExceptionMessageEnum = MessageEnum.LinkFieldCategoryInvalid,
                        ReplacementValues = new MessageParameters
                        {
                            { "field", fieldMeta.FieldName },
                            { "table", table.TableRef }
                        }
                    });
                }
            }
            return returnList;
        }

        /// <summary>
        /// Deserializes jsonDefinition as T only to see whether it succeeds, and discards the
        /// result. Any exception becomes one InvalidJsonSerialization message, so the list holds
        /// zero or one entries. tableRef goes to BORef, and tableName fills both TableName and the
        /// "table" parameter.
        /// </summary>
        private static List<MessageLog> VerifyJson<T>(string keyName, string jsonDefinition, MetaDataTypeEnum metaDataTypeEnum, MetadataSubTypeEnum metadataSubType, string tableRef, string tableName)
        {
            var returnList = new List<MessageLog>();
            try
            {
                JsonReadWrite.JsonSerializer.Instance.Deserialize(jsonDefinition, typeof(T));
            }
            catch (System.Exception)
            {
                returnList.Add(new MessageLog
                {
                    BORef = tableRef,
                    BatchMode = BatchModeEnum.MetaData,
                    MetadataType = metaDataTypeEnum,
                    MetadataSubType = metadataSubType,
                    TableName = tableName,
                    TableIdValue = keyName,
                    ExceptionMessageEnum = MessageEnum.InvalidJsonSerialization,
                    ReplacementValues = new MessageParameters
                    {
                        { "name", keyName },
                        { "table", tableName }
                    }
                });
            }
            return returnList;
        }

        /// <summary>
        /// Collects the list names used by grid controls on forms
        /// </summary>
        private static IList<string> UsedGridRelations(ISessionContext context, IConnection connection, string schema)
        {
            List<string> allGridParameterJsons = new List<string>();

            // Reads every form in the schema, ordered by name, on a connection opened here. Grid
            // names come back in that order, with duplicates kept when several controls show the
            // same grid.
            using (var query = new Query())
            {
                query.AddTable(new QuerySyntax.Table("Bradalin_def_forms", "t", schema));
                query.AddFields("t.Name", "t.Definition");
                query.AddOrderBy(r => r.tf["t.Name"]);

                using (var connection2 = new Connection(context))
                {
                    query.Connection = connection2;

                    foreach (var record in query)
                    {
                        //form definitions
                        string name = record.tf["t.Name"].GetString();
                        string json = record.tf["t.Definition"].GetString();

                        // Definitions are read as loose dictionaries, and a null result skips the
                        // form.
                        var jsonDico = JsonReadWrite.JsonSerializer.Instance.Deserialize<Dictionary<string, object>>(json);

                        if (jsonDico != null)
                        {
                            // Reading Controls by indexer throws KeyNotFoundException for a
                            // definition without that key. A Controls value that is not a
                            // dictionary skips the form.
                            if (jsonDico["Controls"] is Dictionary<string, object> controls)
                            {
                                foreach (KeyValuePair<string, object> keyValue in controls)
                                {
                                    if (keyValue.Value is Dictionary<string, object> controlDico)
                                    {
                                        // Every control entry must carry a non-null Category, and
                                        // only the value "Grid" selects it.
                                        if (controlDico["Category"].Equals("Grid"))
                                        {
                                            if (controlDico.ContainsKey("GridName") && controlDico["GridName"] != null)
                                            {
                                                string gridName = controlDico["GridName"].ToString();
                                                allGridParameterJsons.Add(gridName);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return allGridParameterJsons;
        }

        /// <summary>
        /// Returns one message per problem found in the grid controls of one form definition. A
        /// missing or null GridName and a missing GridRelationshipTag key are both reported before
        /// the control is dropped. Otherwise the chain runs: grid metadata, then the grid's table,
        /// then the form's parent table, then the relationship with the tag. The first link that
        /// fails adds one message and moves on to the next control. A null deserialization result
        /// returns an empty list.
        /// </summary>
        private static List<MessageLog> CheckGridRelation(string jsonDefinition, ISessionContext context, IConnection connection)
        {
            List<MessageLog> messages = new List<MessageLog>();

            var jsonDico = JsonReadWrite.JsonSerializer.Instance.Deserialize<Dictionary<string, object>>(jsonDefinition);

            if (jsonDico == null)
            {
                return messages;
            }

            if (jsonDico["Controls"] is Dictionary<string, object> controls)
            {
                foreach (KeyValuePair<string, object> keyValue in controls)
                {
                    if (keyValue.Value is Dictionary<string, object> controlDico)
                    {
                        if (controlDico["Category"].Equals("Grid"))
                        {
                            // gridError also acts as a flag: text set by either key check below
                            // skips the deeper checks for this control.
                            string gridError = "";

                            if (!controlDico.ContainsKey("GridName") || controlDico["GridName"] == null)
                            {
                                gridError = "GridName was not found. List is broken.";
                                messages.AddRange(DisplayErrorsList(jsonDico, controlDico, gridError, "GridName"));
                            }

                            // Only the tag key has to be present, whereas GridName must also be
                            // non-null.
                            if (!controlDico.ContainsKey("GridRelationshipTag"))
                            {
                                gridError = "GridRelationshipTag was not found. List was not fixed with the upgrade steps.";
                                messages.AddRange(DisplayErrorsList(jsonDico, controlDico, gridError, "GridRelationshipTag"));
                            }

                            if (gridError.Length > 0)
                            {
                                continue;
                            }

                            string gridName = controlDico["GridName"].ToString();

                            // The grid is looked up through the caller's connection, while the two
                            // table lookups below pass only the context.
                            var grid = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IGridMetaData>(gridName, context, connection);

                            if (grid == null)
                            {
                                gridError = string.Format("List \"{0}\" was not found.", (object)gridName);
                                messages.AddRange(DisplayErrorsList(jsonDico, controlDico, gridError, "GridName"));
                                continue;
                            }

                            var relatedTable = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(grid.TableRef, context);
                            if (relatedTable == null)
                            {
                                gridError = string.Format("Related object \"{0}\" was not found.", (object)grid.TableRef);
                                messages.AddRange(DisplayErrorsList(jsonDico, controlDico, gridError, ""));
                                continue;
                            }
                            // The parent table is the object the form belongs to, named by the
                            // form's own TableRef.
                            TableMetaData parentTable = Meta.Readonly.Get<TableMetaData>(jsonDico["TableRef"].ToString(), context);

                            if (parentTable == null)
                            {
                                gridError = $"Unable to find parent table \"{jsonDico["TableRef"]}\" metadata.";
                                messages.AddRange(DisplayErrorsList(jsonDico, controlDico, gridError, "TableRef"));
                                continue;
                            }

                            string tag = controlDico["GridRelationshipTag"].ToString();

                            if (parentTable.FindRelationship(context, relatedTable, tag, connection) == null)
                            {
                                // A null or empty tag is shown as "Empty relationship tag", so the
                                // message never contains bare empty quotes.
                                gridError = $"Relationship with tag \"{(string.IsNullOrEmpty(tag) ? "Empty relationship tag" : tag)}\" was not found.";
                                messages.AddRange(DisplayErrorsList(jsonDico, controlDico, gridError, "GridRelationshipTag"));
                            }
                        }
                    }
                }
            }
            return messages;
        }

        /// <summary>
        /// Wraps one InvalidGridRelation message in a list so callers can AddRange it. The form's
        /// TableRef becomes BORef and its Name becomes the record id. keyName names the JSON key at
        /// fault and is also passed as the "bo" parameter. The "grid" and "relation" parameters are
        /// null when the control lacks GridName or GridRelation, while the control's Name is read
        /// by indexer and must exist.
        /// </summary>
        private static List<MessageLog> DisplayErrorsList(Dictionary<string, object> form, Dictionary<string, object> controlDictionary, string gridError, string keyName)
        {
            return new List<MessageLog>
            {
                new MessageLog
                {
                    BORef = form["TableRef"].ToString(),
                    BatchMode = BatchModeEnum.MetaData,
                    MetadataType = MetaDataTypeEnum.Form,
                    MetadataSubType = MetadataSubTypeEnum.GridRelation,
                    TableName = "Bradalin_def_forms",
                    TableIdValue = form["Name"].ToString(),
                    JsonIdValue = keyName,
                    ExceptionMessageEnum = MessageEnum.InvalidGridRelation,
                    ReplacementValues = new MessageParameters
                    {
                        { "bo", keyName },
                        { "form", form["Name"].ToString() },
                        { "control", controlDictionary["Name"] },
                        { "grid", controlDictionary.ContainsKey("GridName") ? controlDictionary["GridName"] : null },
                        { "relation", controlDictionary.ContainsKey("GridRelation") ? controlDictionary["GridRelation"] : null },
                        { "message", gridError }
                    }
                }
            };
        }
        /// <summary>
        /// Grid names that count as used even when no layout refers to them. GetAllUsedGridFormList
        /// starts from a copy, so its unions never change this shared static list.
        /// </summary>
        private static IList<string> _hardCodedUsedGrids = new List<string>
        {
            "WebUI.MyItems",
            "WebUIServiceReqTemplate",
            "WebUI.Agreements",
            "WebUI.KnowledgeBase",
            "WebUI.Subscriptions",
            "WebUI.ServiceCatalog",
            "WebUI.SelfService.ServiceRequest",
            "WebUI.ServiceRequestByUnit",
            "WebUI.ServiceRequest",
            "MyServiceRequests"
        };
    }
}
