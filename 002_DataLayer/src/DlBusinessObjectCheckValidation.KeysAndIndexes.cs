/*
 * Validates table metadata for relationships, keys and indexes, and gathers every problem as a
 * MessageLog entry tagged with the table ref, a JSON id (a relationship or field name), a message
 * enum and replacement values. The relationship checks take foreign-key relationships whose
 * cardinality is Many on either side and resolve the key field, following "(other)" wildcard
 * prefixes and category-linked fields. They then require that field to be unique, covered by a
 * single-field unique or clustered index, or otherwise accepted through a database view lookup.
 * IndexFoundForUniqueField is the shared index test for both the relationship check and the
 * unique-field index check. CheckAllConvertedBusinessObjects walks the non-system rows of
 * Frs_def_tables, loads each table's metadata through the converter context, runs checks declared
 * elsewhere in the class and reports progress after each table.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer
{
    public partial class DlBusinessObjectCheckValidation : IValidator
    {
        /// <summary>
        /// Reports one RelationshipUsesLinkTable message for each relationship implemented as
        /// UsesForeignKey where either side is Many. A table with no such relationships yields an
        /// empty list. For example, a UsesForeignKey relationship with HereCardinality One and
        /// ThereCardinality Many is reported, while one that is One on both sides is not.
        /// </summary>
        private static List<MessageLog> CheckRelationships1CardinalityAndImplementation(ITableMetaData table)
        {
            var result = new List<MessageLog>();

            // The filter needs both conditions: the implementation must be UsesForeignKey, and at
            // least one cardinality must be Many. Relationships with any other implementation are
            // never reported here, whatever their cardinality.
            foreach (var relationship in
                table.Relationships.Where(r => r.Value.Implementation == RelationshipImplementation.UsesForeignKey && (r.Value.ThereCardinality == RelationshipCardinality.Many || r.Value.HereCardinality == RelationshipCardinality.Many)))
            {
                // Unlike the other relationship checks, which use the dictionary key, this message
                // uses the relationship's DesignerName as both the JSON id and the "rel" value.
                result.Add(new MessageLog
                {
                    BORef = table.TableRef,
                    BatchMode = BatchModeEnum.MetaData,
                    MetadataType = MetaDataTypeEnum.Table,
                    MetadataSubType = MetadataSubTypeEnum.Relationships,
                    TableName = "Frs_def_tables",
                    TableIdValue = table.TableRef,
                    JsonIdValue = relationship.Value.DesignerName,
                    ExceptionMessageEnum = MessageEnum.RelationshipUsesLinkTable,
                    ReplacementValues = new MessageParameters{ {"rel", relationship.Value.DesignerName  }, { "table", table.TableRef } }
                });
            }

            return result;
        }

        /// <summary>
        /// Runs two independent checks on each relationship. When HereCardinality is Many, the key
        /// field is looked up on this table. When ThereCardinality is Many, it is looked up on the
        /// partner table named by the relationship key. A relationship that is Many on both sides
        /// goes through both checks and can add messages from each. A single connection is opened
        /// for the whole loop and is used only for the view lookups.
        /// </summary>
        private static List<MessageLog> CheckRelationships1CardinalityAndUniqueFields(ISessionContext context, ITableMetaData table)
        {
            var result = new List<MessageLog>();

            using (var connection = new Connection(context))
            {
                // Iterates the keys and indexes back into the dictionary, because the key itself
                // is needed later as the JSON id and to derive the partner table name.
                foreach (var name in table.Relationships.Keys)
                {
                    var relationship = table.Relationships[name];

                    // This check is skipped when there is no ForeignKey or when its PKField is
                    // null or empty. In that case no message comes from this part, even for a Many
                    // relationship.
                    if (relationship.HereCardinality == RelationshipCardinality.Many && relationship.ForeignKey != null && !string.IsNullOrEmpty(relationship.ForeignKey.PKField))
                    {
                        var fieldName = relationship.ForeignKey.PKField;
                        // Set when a FieldNameIsUnexpectedInRelationship message has been added.
                        // It suppresses the uniqueness test below, but it does not suppress the
                        // missing-field test.
                        var isAdded = false;
                        // Only the prefix is tested here, case-insensitively. Unlike the
                        // partner-table branch, the "(other)" text is not stripped from the name
                        // in this branch.
                        if (fieldName.StartsWith("(other)", System.StringComparison.OrdinalIgnoreCase)) // Assume generic wildcard was used to select from any likely owner table
                        {
                            // When PKField is a wildcard, the field to check on this table is
                            // FKField instead.
                            fieldName = relationship.ForeignKey.FKField;
                            if (fieldName.StartsWith("(other)", System.StringComparison.OrdinalIgnoreCase)) // Should not be possible
                            {
                                // Both key fields carry the wildcard here. Unless this table has a
                                // field keyed by that exact prefixed name, the missing-field test
                                // below adds a FieldNotFoundInRelationship message as well.
                                result.Add(new MessageLog
                                {
                                    BORef = table.TableRef,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.Table,
                                    MetadataSubType = MetadataSubTypeEnum.Relationships,
                                    TableName = "Frs_def_tables",
                                    TableIdValue = table.TableRef,
                                    JsonIdValue = name,
                                    ExceptionMessageEnum = MessageEnum.FieldNameIsUnexpectedInRelationship,
                                    ReplacementValues = new MessageParameters
                                    {
                                        {"field", fieldName},
                                        {"rel", name},
                                        {"table", table.TableRef}
                                    }
                                });
                                isAdded = true;
                            }
                            else if (!string.IsNullOrEmpty(relationship.ForeignKey.FKCategoryField))// Mixed using wildcard but resolving from a foreign key field
                            {
                                // Looks for the first field on this table whose link points at
                                // FKField as its id field and at FKCategoryField as its category
                                // field, using case-sensitive comparisons. That field's own name
                                // becomes the one checked. If nothing matches, fieldName stays as
                                // FKField.
                                foreach (var fld in table.Fields.Values)
                                {
                                    if (fld.Link != null 
                                        && string.Equals(fld.Link.LinkIdFieldRef, fieldName, System.StringComparison.Ordinal) 
                                        && string.Equals(fld.Link.LinkCategoryFieldRef, relationship.ForeignKey.FKCategoryField, System.StringComparison.Ordinal))
                                    {
                                        fieldName = fld.FieldName;
                                        break;
                                    }
                                }
                            }
                        }

                        // The message sets both "thereTable" and "table" to this table's ref,
                        // because in this branch the key field is expected on this table.
                        if (!table.Fields.ContainsKey(fieldName))
                        {
                            result.Add(new MessageLog
                            {
                                BORef = table.TableRef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Table,
                                MetadataSubType = MetadataSubTypeEnum.Relationships,
                                TableName = "Frs_def_tables",
                                TableIdValue = table.TableRef,
                                JsonIdValue = name,
                                ExceptionMessageEnum = MessageEnum.FieldNotFoundInRelationship,
                                ReplacementValues = new MessageParameters
                                {
                                    { "thereTable", table.TableRef },
                                    { "thereField", fieldName },
                                    { "rel", name },
                                    { "table", table.TableRef }
                                }
                            });
                        }
                        else if(!isAdded && !table.Fields[fieldName].Unique)
                        {
                            // A projection field without a SourceTableRef is skipped entirely.
                            // Projection fields that come from a source table, and any field on a
                            // non-projection, still need an index or a view.
                            if ((table.ObjectType != ObjectType.Projection) || (table.Fields[fieldName].SourceTableRef != null))
                            {
                                // Only when no single-field unique or clustered index covers the
                                // field is the database consulted.
                                if (IndexFoundForUniqueField(table, table.Fields[fieldName]) == null)
                                {
                                    // When SchemaQuery.ViewExists reports no view for the physical
                                    // table name, the field is reported as needing to be unique.
                                    if (!SchemaQuery.ViewExists(connection, table.TableName,
                                        null))
                                    {
                                        result.Add(new MessageLog
                                        {
                                            BORef = table.TableRef,
                                            BatchMode = BatchModeEnum.MetaData,
                                            MetadataType = MetaDataTypeEnum.Table,
                                            MetadataSubType = MetadataSubTypeEnum.Relationships,
                                            TableName = "Frs_def_tables",
                                            TableIdValue = table.TableRef,
                                            JsonIdValue = name,
                                            ExceptionMessageEnum = MessageEnum.FieldShouldBeUniqueInRelationship,
                                            ReplacementValues = new MessageParameters
                                            {
                                               {"field", fieldName },
                                               {"rel", name },
                                               { "table", table.TableRef },
                                               { "thereTable", table.TableRef }
                                            }
                                        });
                                    }
                                    else if(table.ObjectType == ObjectType.Projection)
                                    {
                                        // A view being found clears the field only for
                                        // non-projections. A projection in the same situation is
                                        // still reported with the same message.
                                        result.Add(new MessageLog
                                        {
                                            BORef = table.TableRef,
                                            BatchMode = BatchModeEnum.MetaData,
                                            MetadataType = MetaDataTypeEnum.Table,
                                            MetadataSubType = MetadataSubTypeEnum.Relationships,
                                            TableName = "Frs_def_tables",
                                            TableIdValue = table.TableRef,
                                            JsonIdValue = name,
                                            ExceptionMessageEnum = MessageEnum.FieldShouldBeUniqueInRelationship,
                                            ReplacementValues = new MessageParameters
                                            {
                                            {"field", fieldName },
                                            {"rel", name },
                                            { "table", table.TableRef },
                                            { "thereTable", table.TableRef }
                                            }
                                        });
                                    }
                                }
                            }
                        }
                    }

                    // This is the partner-side check. It requires ThereCardinality Many, a
                    // ForeignKey and a non-empty FKField, and it runs whether or not the check
                    // above added messages.
                    if (relationship.ThereCardinality == RelationshipCardinality.Many && relationship.ForeignKey != null && !string.IsNullOrEmpty(relationship.ForeignKey.FKField))
                    {
                        // The partner table name is the part of the relationship key before its
                        // first dot. For example, "Customer.Orders" gives "Customer". Keys are
                        // expected to contain a dot, since Substring with the -1 returned by
                        // IndexOf would throw.
                        var partnerTable = name.Substring(0, name.IndexOf(".", System.StringComparison.Ordinal));
                        // The partner metadata is read with the caller's session context. A null
                        // result means the partner table could not be resolved.
                        var thereTable = Meta.Readonly.Get<ITableMetaData>(partnerTable, context, null);

                        if (thereTable == null) // check existence in entityOwner and entityScallars handled in CheckRelationshipsFields
                        {
                            result.Add(new MessageLog
                            {
                                BORef = table.TableRef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Table,
                                MetadataSubType = MetadataSubTypeEnum.Relationships,
                                TableName = "Frs_def_tables",
                                TableIdValue = table.TableRef,
                                JsonIdValue = name,
                                ExceptionMessageEnum = MessageEnum.TableNotFoundInRelationship,
                                ReplacementValues = new MessageParameters
                                {
                                        { "thereTable", partnerTable },
                                        { "rel", name },
                                        { "table", table.TableRef }
                                }
                            });
                        }
                        else
                        {
                            var fieldName = relationship.ForeignKey.FKField;
                            // Set when a FieldNameIsUnexpectedInRelationship message has been
                            // added, so that neither the existence check nor the uniqueness check
                            // runs for this relationship.
                            var isExpable = false;
                            // In this branch exactly one of FKField or PKField is expected to
                            // carry the wildcard prefix, and the prefixed name is the field to
                            // find on the partner table.
                            if (fieldName.StartsWith("(other)", System.StringComparison.OrdinalIgnoreCase))
                            {
                                // Removes the 7 characters of the prefix. For example,
                                // "(other)Owner_RecID" becomes "Owner_RecID".
                                fieldName = fieldName.Substring(7);
                                if (!string.IsNullOrEmpty(relationship.ForeignKey.FKCategoryField))// Mixed using wildcard but resolving from a foreign key field
                                {
                                    // Works like the category resolution above, but it searches
                                    // the partner table's fields for a link matching the stripped
                                    // name and FKCategoryField.
                                    foreach (var fld in thereTable.Fields.Values)
                                    {
                                        if (fld.Link != null
                                            && string.Equals(fld.Link.LinkIdFieldRef, fieldName, System.StringComparison.Ordinal)
                                            && string.Equals(fld.Link.LinkCategoryFieldRef, relationship.ForeignKey.FKCategoryField, System.StringComparison.Ordinal))
                                        {
                                            fieldName = fld.FieldName;
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // FKField is a plain name here, so the wildcard is expected on
                                // PKField instead. If PKField is also plain, the relationship is
                                // reported as unexpected and no further checks follow.
                                fieldName = relationship.ForeignKey.PKField;
                                if (!fieldName.StartsWith("(other)", System.StringComparison.OrdinalIgnoreCase))
                                {
                                    result.Add(new MessageLog
                                    {
                                        BORef = table.TableRef,
                                        BatchMode = BatchModeEnum.MetaData,
                                        MetadataType = MetaDataTypeEnum.Table,
                                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                                        TableName = "Frs_def_tables",
                                        TableIdValue = table.TableRef,
                                        JsonIdValue = name,
                                        ExceptionMessageEnum = MessageEnum.FieldNameIsUnexpectedInRelationship,
                                        ReplacementValues = new MessageParameters
                                        {
                                            {"field", fieldName},
                                            {"rel", name},
                                            {"table", table.TableRef}
                                        }
                                    });
                                    isExpable = true;
                                }
                                else
                                {
                                    // PKField carries the prefix, so its stripped name is the
                                    // field checked on the partner table.
                                    fieldName = fieldName.Substring(7);
                                }
                            }

                            if (!isExpable)
                            {
                                // Unlike the first branch, this message names the partner table as
                                // "thereTable".
                                if (!thereTable.Fields.ContainsKey(fieldName))
                                {
                                    result.Add(new MessageLog
                                    {
                                        BORef = table.TableRef,
                                        BatchMode = BatchModeEnum.MetaData,
                                        MetadataType = MetaDataTypeEnum.Table,
                                        MetadataSubType = MetadataSubTypeEnum.Relationships,
                                        TableName = "Frs_def_tables",
                                        TableIdValue = table.TableRef,
                                        JsonIdValue = name,
                                       ExceptionMessageEnum = MessageEnum.FieldNotFoundInRelationship,
                                        ReplacementValues = new MessageParameters
                                        {
                                        { "thereTable", partnerTable },
                                        { "thereField", fieldName },
                                        { "rel", name },
                                        { "table", table.TableRef }
                                        }
                                    });
                                }
                                else if (!thereTable.Fields[fieldName].Unique)
                                {
                                    if ((thereTable.ObjectType != ObjectType.Projection) || ((thereTable.Fields[fieldName]).SourceTableRef != null))
                                    {
                                        if (IndexFoundForUniqueField(thereTable, (thereTable.Fields[fieldName])) == null)
                                        {
                                            // The view lookup uses the partner table's physical
                                            // name, not this table's.
                                            if (!SchemaQuery.ViewExists(connection, thereTable.TableName,
                                                null))
                                            {
                                                result.Add(new MessageLog
                                                {
                                                    BORef = table.TableRef,
                                                    BatchMode = BatchModeEnum.MetaData,
                                                    MetadataType = MetaDataTypeEnum.Table,
                                                    MetadataSubType = MetadataSubTypeEnum.Relationships,
                                                    TableName = "Frs_def_tables",
                                                    TableIdValue = table.TableRef,
                                                    JsonIdValue = name,
                                                   ExceptionMessageEnum = MessageEnum.FieldShouldBeUniqueInRelationship,
                                                    ReplacementValues = new MessageParameters
                                                    {
                                                    {"field", fieldName },
                                                    {"rel", name },
                                                    { "table", table.TableRef },
                                                    { "thereTable", partnerTable }
                                                    }
                                                });
                                            }
                                            else if (thereTable.ObjectType == ObjectType.Projection)
                                            {
                                                // A projection partner is reported even when the
                                                // view exists, matching the behaviour of the first
                                                // branch.
                                                result.Add(new MessageLog
                                                {
                                                    BORef = table.TableRef,
                                                    BatchMode = BatchModeEnum.MetaData,
                                                    MetadataType = MetaDataTypeEnum.Table,
                                                    MetadataSubType = MetadataSubTypeEnum.Relationships,
                                                    TableName = "Frs_def_tables",
                                                    TableIdValue = table.TableRef,
                                                    JsonIdValue = name,
                                                    ExceptionMessageEnum = MessageEnum.FieldShouldBeUniqueInRelationship,
                                                    ReplacementValues = new MessageParameters
                                                    {
                                                    {"field", fieldName },
                                                    {"rel", name },
                                                    { "table", table.TableRef },
                                                    { "thereTable", partnerTable }
                                                    }
                                                });
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        // obtain an index for a field if one exists that is unique
        // may return a clustered index which will be returned even if it is not ideal, but "clustered" cannot
        // reasonably be exclusively defined by "unique"
        private static IIndexMetaData IndexFoundForUniqueField(ITableMetaData table, IFieldMetaData field)
        {
            // Indexes are scanned in dictionary order, and the first qualifying index is returned.
            // Which of several matching indexes comes back therefore depends on that order.
            foreach (var idx in table.Indexes.Values)
            {
                if (idx.Unique || idx.IsClustered)
                {
                    // Only single-field indexes count. A unique index spanning two fields never
                    // satisfies the check, even when it includes the field.
                    if (idx.Fields.Count == 1)
                    {
                        foreach (var fld in idx.Fields)
                        {
                            // For ObjectLink fields, the index must be on the link's id column
                            // rather than on the field itself.
                            if (field.FieldType == global::MetaDataDefinition.Revisions.R1.FieldType.ObjectLink)
                            {
                                // The index is not accepted for the field when its type has the
                                // ToOne or ToMany bits set. The loop continues, and with a single
                                // index field the next index is tried.
                                if (((field.FieldType & global::MetaDataDefinition.Revisions.R1.FieldType.ToOne) == global::MetaDataDefinition.Revisions.R1.FieldType.ToOne) || (( field.FieldType & global::MetaDataDefinition.Revisions.R1.FieldType.ToMany) == global::MetaDataDefinition.Revisions.R1.FieldType.ToMany))
                                {
                                    continue;
                                }

                                // The id column comes from Link.LinkIdFieldRef when a link is
                                // present. Otherwise it defaults to the field name plus "_RecID".
                                // For example, a field "Owner" with no Link must be indexed on
                                // "Owner_RecID".
                                var recIdName = field.Link?.LinkIdFieldRef ?? $"{field.FieldName}_RecID";

                                // The name comparison is ordinal and case-sensitive.
                                if (recIdName != fld.FieldRef)
                                continue;

                                return idx;
                            }

                            // Other field types match when the index's FieldRef equals the field
                            // name exactly.
                            if (field.FieldName == fld.FieldRef)
                            {
                                return idx;
                            }
                        }
                    }
                }
            }

            // Null means that no single-field unique or clustered index covers the field. Callers
            // treat null as a failure.
            return null;
        }

        /// <summary>
        /// Reports IndexNotFoundForUniqueField for every field marked Unique that has no covering
        /// index. The primary key and the _RecID columns of category-linked fields are left out.
        /// </summary>
        private static List<MessageLog> CheckIndexesForUniqueFields(ISessionContext context, ITableMetaData table)
        {
            var result = new List<MessageLog>();
            // Collects the _RecID names of link fields so they can be excluded. A name is added
            // only when fields X, X_RecID and X_Category all exist. For example, fields Owner,
            // Owner_RecID and Owner_Category add "Owner_RecID".
            var links = new List<string>();

            foreach (var fieldPair in table.Fields)
            {
                // The test appends suffixes to every field key, so a lone Owner_RecID without an
                // Owner field is not excluded.
                if ((table.Fields.ContainsKey(fieldPair.Key + "_RecID") && (table.Fields.ContainsKey(fieldPair.Key + "_Category"))))
                {
                    links.Add(fieldPair.Key + "_RecID");
                }
            }

            foreach (var field in table.Fields)
            {
                // All three conditions must hold: the field is Unique, it is not the primary key,
                // and it is not a collected link id column.
                if (field.Value.Unique && field.Key != table.PrimaryKeyFieldRef && !links.Contains(field.Key) )
                {
                    // Unique fields can be covered by a clustered index as well, because
                    // IndexFoundForUniqueField accepts clustered indexes.
                    if (IndexFoundForUniqueField(table, field.Value) == null)
                    {
                        result.Add(new MessageLog
                        {
                            BORef = table.TableRef,
                            BatchMode = BatchModeEnum.MetaData,
                            MetadataType = MetaDataTypeEnum.Table,
                            MetadataSubType = MetadataSubTypeEnum.Indexes,
                            TableIdValue = table.TableRef,
                            JsonIdValue = field.Key,
                            ExceptionMessageEnum = MessageEnum.IndexNotFoundForUniqueField,
                            TableName = "Frs_def_tables",
                            ReplacementValues = new MessageParameters
                            {
                                {"field", field.Key },
                                {"table", table.TableRef },
                                { "sourcetable", table.TableRef }
                            }
                        });
                    }
                }
            }

            return result;
        }

        // Guard against redundency
        private static List<MessageLog> CheckRedundantRecIdsInObjects(ISessionContext context, ITableMetaData table)
        {
            // Returns an empty list for anything other than a projection.
            var result = new List<MessageLog>();

            if (table.ObjectType == ObjectType.Projection) // Applies only to projections
            {
                // Reports each projection field that comes from a source table and whose source
                // field name equals "RecId", ignoring case. Each such field produces one
                // RedundantRecIdForConcreteObject message, naming its source table.
                foreach (var redundentRecIdField in table.Fields.Values.Where(r => r.SourceTableRef != null && r.SourceFieldName.Equals("RecId", System.StringComparison.OrdinalIgnoreCase)))
                {
                    result.Add(new MessageLog
                    {
                        BORef = table.TableRef,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.Fields,
                        TableIdValue = table.TableRef,
                        JsonIdValue = redundentRecIdField.FieldName,
                        ExceptionMessageEnum = MessageEnum.RedundantRecIdForConcreteObject,
                        ReplacementValues = new MessageParameters
                        {
                            {"field", redundentRecIdField.FieldName },
                            {"table", table.TableRef },
                            { "sourcetable", redundentRecIdField.SourceTableRef }
                        }
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Returns an empty list when _converterContext is null. Otherwise it opens one connection,
        /// counts the non-system tables, then walks the same rows and adds the messages from each
        /// check for every table.
        /// </summary>
        public List<MessageLog> CheckAllConvertedBusinessObjects(ISessionContext context)
        {
            List<MessageLog> logsList = new List<MessageLog>();
            if(_converterContext != null)
            {
                using(IConnection connection = new Connection(context))
                {
                    int total;
                    int count = 0;
                    // The count query runs first so that progress can be reported against a known
                    // total. It uses the same isSystem filter as the table query, so the two
                    // queries agree on which rows count.
                    using (var countQuery = new Query { Connection = connection })
                    {
                        countQuery.AddTable("Frs_def_tables");
                        countQuery.AddField("Count", r => SQLFunctions.Count(r));
                        countQuery.AddWhere(r => r.tf["isSystem"] != true);
                        var enumerator = countQuery.GetEnumerator();
                        // The MoveNext result is not checked. An aggregate count query returns a
                        // single row, and its value is cast straight to int.
                        enumerator.MoveNext();
                        total = (int)enumerator.Current.tf["Count"];
                    }

                    using (var tableQuery = new Query { Connection = connection })
                    {
                        tableQuery.AddTable("Frs_def_tables");
                        tableQuery.AddField("TableRef");
                        tableQuery.AddWhere(r => r.tf["isSystem"] != true);
                        foreach (Record row in tableQuery)
                        {
                            // Metadata is loaded with the converter context, while the checks
                            // themselves receive the caller's context.
                            var table = Meta.Readonly.Get<ITableMetaData>(row.tf["TableRef"].FetchString(), _converterContext, null);

                            // CheckObjectRulesFields is called twice, once with the flag true and
                            // once with false, and both results are appended.
                            logsList.AddRange(CheckObjectRulesFields(context, table, string.Empty, true));
                            logsList.AddRange(CheckObjectRulesFields(context, table, string.Empty, false));
                            logsList.AddRange(CheckRelationshipsFields(context, table));
                            logsList.AddRange(CheckRelationshipsSymmetric(context, table));
                            logsList.AddRange(CheckObjectQuickActions(context, table));
                            // The pre-increment means the first callback reports 1. On the last
                            // table, count equals total if no rows changed between the two
                            // queries. The callback is skipped when no handler is set.
                            UpdateStatusConvert?.Invoke(total, ++count);
                        }
                    }
                }
            }

            return logsList;
        }
    }
}
