/*
 * Flattens one query Record into a graph of DataObjects keyed by record id, plus a per-object map
 * from relationship keys to the ids of related objects. The constructor walks every object table
 * of the record once. For each table it creates or reuses the object for its primary key value,
 * copies field values, and then records relationship, link-field and composite keys in that
 * object's row of ObjectRelationships. GetFieldValue and TryGetFieldValue later read values
 * through references such as "[relKey]Field", hopping across ObjectRelationships one bracket at a
 * time. Static helpers create and classify the temporary "(new..." and "(null..." id strings used
 * for records without a stored id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SaaS.Shared;

using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

using IObjectWithId = JsonReadWrite.IObjectWithId;

namespace DataLayer
{
    public class DataModel
    {
        /// <summary>
        /// The constructor adds each key to Objects and to ObjectRelationships together, so an
        /// object built here always has a relationship row, even an empty one.
        /// </summary>
        public SerializableDictionary<string, DataObject> Objects;
        public SerializableDictionary<string, SerializableDictionary<string, string>> ObjectRelationships; // per object relationships (object-tableKey-objectId)

        public DataModel()
        {
            Objects = new SerializableDictionary<string, DataObject>();
            ObjectRelationships = new SerializableDictionary<string, SerializableDictionary<string, string>>();
        }

        public DataModel(Record r) : this(r, false, null)
        { }

        /// <summary>
        /// fetchPureValues asks for pre-substitution values of translatable fields whose value was
        /// substituted; pureFields names fields whose original value is kept regardless of that
        /// flag.
        /// </summary>
        public DataModel(Record r, bool fetchPureValues, List<string> pureFields = null)
        {
            Objects = new SerializableDictionary<string, DataObject>();
            ObjectRelationships = new SerializableDictionary<string, SerializableDictionary<string, string>>();
            // Maps a table key to the id generated for it when its primary key is null, so
            // repeated null keys of one table key share one id within this call only.
            Dictionary<string, string> nullRecordIds = new Dictionary<string, string>();

            foreach (ObjectTable table in r.m_objectTableMap.Tables)
            {
                DataObject o;
                SerializableDictionary<string, string> relationshipRow;

                // Tables resolving to the same id, whether stored or generated, share one
                // DataObject and one relationship row through the lookup below.
                string recId = DataObject.FetchRecordId(r, table) ?? AssignNullRecordId(table.TableKey, nullRecordIds);

                if (Objects.TryGetValue(recId, out o))
                    relationshipRow = ObjectRelationships[recId];
                else
                {
                    o = new DataObject(table.Table)
                    {
                        RecordId = recId
                    };

                    Objects.Add(recId, o);
                    relationshipRow = new SerializableDictionary<string, string>();
                    ObjectRelationships.Add(o.RecordId, relationshipRow);
                }

                //
                // Fields:
                //
                foreach (ObjectField field in table.Fields.Values.Where(f => !o.Values.ContainsKey(f.Field.FieldName) /* duplicates may occur when linking fields map to id field */ ))
                {
                    // The filter above skips field names already present in Values, so when tables
                    // merge into one object the earlier value stays.
                    ObjectDataValue dvalue = r.of[field];
                    object value = dvalue.GetValue();
                    
                    // Values are stored under the alias when one is set, and strings lose U+2028
                    // and U+2029 first.
                    o.Values[field.FieldAlias ?? field.Field.FieldName] = (value is string svalue) ? EscapeLineTerminators(svalue) : value;

                    // The pure value comes from r.original_of; a null pureFields counts as the
                    // field not being listed.
                    if ((fetchPureValues && field.ValueCanBeTranslated && dvalue.IsSubstituted) || (pureFields?.Contains(field.Field.FieldName) ?? false))
                        o.PureValues[field.Field.FieldName] = r.original_of[field].GetValue();
                }

                //
                // Relations:
                //
                foreach (ObjectTable.RelationItem ri in table.Relations)
                {
                    // related table and object
                    ObjectTable relTable = r.m_objectTableMap.FindObjectTable(ri.TableKey);
                    ITableMetaData relTableMeta = relTable.Table;
                    // The related object's id is the related table's primary key value in this
                    // same record; a null key gets the generated id for that table key.
                    ObjectDataValue relDVal = r.of[relTable, relTableMeta.PrimaryKeyFieldRef];

                    string relId = relDVal.IsNull() ? AssignNullRecordId(ri.TableKey, nullRecordIds) : relDVal.GetString();

                    // a null object still represents a relationship
                    if (relId != null)
                    {
                        // relationship key
                        string relKey = ri.MakeRelKey();

                        // A repeat of a key with the same id is left alone and derives nothing
                        // further, while a different non-null id for the same key aborts the whole
                        // model build.
                        string existingRelatedObjId;
                        if (relationshipRow.TryGetValue(relKey, out existingRelatedObjId))
                        {
                            if (existingRelatedObjId != null && existingRelatedObjId != relId)
                                throw new DataModelException(S._E("Cannot have two different related objects associated with a link field {0}.", relKey));
                        }
                        else
                        {
                            // Only the first time a relationship key is seen are the extra keys
                            // below derived from it.
                            relationshipRow.Add(relKey, relId);

                            //
                            // Extra attributes:
                            //

                            if (ri.IsRelationship())
                            {
                                // For a relationship item, each field of this table linking to the
                                // relationship's table may gain a "link:FieldName" entry, added
                                // only when the relationship's foreign key is that field's id
                                // field.
                                ITableMetaData tableMetaDataOfRelationshipTable = Meta.Readonly.Get<ITableMetaData>(ri.TableRef, r.m_objectTableMap.SessionContext);

                                foreach (IFieldMetaData field in table.Table.Fields.Values.Where(f => f.Link != null && f.Link.LinkTableRef == ri.TableRef && !relationshipRow.ContainsKey(f.FieldName)))
                                {
                                    AddLinkRelationshipItem(relationshipRow, table, ri, field, tableMetaDataOfRelationshipTable, relId, r.m_objectTableMap.SessionContext);
                                }
                            }
                            else if (ri.IsLinkField() && table.Table.Fields.TryGetValue(ri.LinkFieldName, out IFieldMetaData linkField) && linkField.Link != null)
                            {
                                // For a link field, every relationship of this table whose foreign
                                // key is the link field's id field gets a key pointing to the same
                                // related id; keys already present are kept.
                                ITableMetaData tmd = Meta.Readonly.Get<ITableMetaData>(linkField.Link.LinkTableRef, r.m_objectTableMap.SessionContext);
                                IEnumerable<IRelationshipMetaData> matchingRelationships = table.Table.FindRelationshipsByForeignKey(r.m_objectTableMap.SessionContext, tmd, linkField.IdFieldName());
                                foreach (IRelationshipMetaData matchingRelationship in matchingRelationships)
                                {
                                    // For example, LinkTableRef "Orders" and tag "Buyer" give
                                    // "Orders.Buyer".
                                    string fkRelKey = linkField.Link.LinkTableRef + "." + matchingRelationship.Tag;
                                    if (!relationshipRow.ContainsKey(fkRelKey))
                                    {
                                        relationshipRow.Add(fkRelKey, relId);
                                    }
                                }
                            }

                            //
                            // Composite keys:
                            //

                            if (relTableMeta.ObjectType == ObjectType.Composite && ri.IsRelationship())
                            {
                                // for composite ojbect relationship found add missing relationship for each composed object
                                foreach (string compositeTableRef in relTableMeta.CompositeContracts.Select(c => relKey.Replace(relTableMeta.TableRef, c)).Where(c => !relationshipRow.ContainsKey(c)))
                                {
                                    // Each contract's ref replaces the composite's TableRef inside
                                    // relKey, so each contract gets its own key to the same
                                    // related id; if relKey were "Party.Owner" with contract
                                    // "Person", the added key is "Person.Owner".
                                    relationshipRow.Add(compositeTableRef, relId);
                                }

                                // for id link fields (foreign keys of standard objects) point all fields of compostie objects to related id
                                foreach (IFieldMetaData field in table.Table.Fields.Values.Where(f => f.Link != null && relTableMeta.CompositeContracts.Any(c => c == f.Link.LinkTableRef)))
                                {
                                    // Fields linking to any contract table get their
                                    // "link:FieldName" key here, checked against that contract's
                                    // metadata, so a foreign key to a composed object also
                                    // resolves to the composite's id.
                                    ITableMetaData compsiteTableMetaData = Meta.Readonly.Get<ITableMetaData>(field.Link.LinkTableRef, r.m_objectTableMap.SessionContext, r.m_objectTableMap.Connection);

                                    AddLinkRelationshipItem(relationshipRow, table, ri, field, compsiteTableMetaData, relId, r.m_objectTableMap.SessionContext);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the relationship with the item's tag between this table and linkTableMeta, then
        /// passes it to the overload below.
        /// </summary>
        private static void AddLinkRelationshipItem(SerializableDictionary<string, string> result, ObjectTable table, ObjectTable.RelationItem ri, IFieldMetaData field, ITableMetaData linkTableMeta, string relatedRecordId, ISessionContext sessionContext)
        {
            IRelationshipMetaData relationship = table.Table.FindRelationship(sessionContext, linkTableMeta, ri.RelationshipTag);
            AddLinkRelatinoshipItem(result, field, relationship, relatedRecordId);
        }

        private static void AddLinkRelatinoshipItem(SerializableDictionary<string, string> result, IFieldMetaData field, IRelationshipMetaData relationship, string relatedRecordId)
        {
            // Adds nothing when the relationship has no foreign key or its key field is not this
            // field's id field; an existing "link:" entry is never overwritten.
            if (relationship.ForeignKey != null && FieldRefOrigin.ToThisRecord(relationship.ForeignKey.FKField) == field.IdFieldName())
            {
                string fieldNameBasedRelationshipKey = $"link:{field.FieldName}";
                if (!result.ContainsKey(fieldNameBasedRelationshipKey))
                {
                    result.Add(fieldNameBasedRelationshipKey, relatedRecordId);
                }
            }
        }

        /// <summary>
        /// Ids from GetNewRecordId begin with this prefix, which itself begins with TempIdPrefix,
        /// so IsNewRecordId reports them as new.
        /// </summary>
        public const string TempServerIdPrefix = @"(newsrv";
        private const string TempIdPrefix = @"(new";

        public static string GetNewRecordId()
        {
            return TempServerIdPrefix + ODB.NewGuid() + ")"; //"(newsrv79998949-3e5b-41f5-9ef2-70185ce3de02)";
        }

        /// <summary>
        /// Sequence-based variant: 7 gives "(newsrv7)".
        /// </summary>
        public static string GetNewRecordId(uint uniqueSeqNo)
        {
            return $"{TempServerIdPrefix}{uniqueSeqNo}{")"}";
        }

        /// <summary>
        /// Null or empty ids also count as null ids, and the prefix test ignores case.
        /// </summary>
        public static bool IsNullRecordId(string id)
        {
            return string.IsNullOrEmpty(id) || id.StartsWith("(null", StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Shared by all instances and threads; Interlocked.Increment keeps each generated id
        /// distinct, giving "(null1)", "(null2)" and so on.
        /// </summary>
        private static int _nullObjectCount = 0;

        public static string GetNullRecordId()
        {
            return "(null" + Interlocked.Increment(ref _nullObjectCount).ToString() + ")";
        }

        /// <summary>
        /// Matches "(newsrv..." server ids as well as any other "(new..." id, and treats null or
        /// empty as new.
        /// </summary>
        public static bool IsNewRecordId(string recId)
        {
            return string.IsNullOrEmpty(recId) || recId.StartsWith(TempIdPrefix);
        }

        /// <summary>
        /// Only the value's prefix and the field length are tested, and value must not be null.
        /// </summary>
        public static bool IsTemporaryForeignKeyId(ITableMetaData tableMeta, IFieldMetaData fieldMeta, string value)
        {
            return
                value.StartsWith(TempIdPrefix) &&
                new[] { 32, 42 }.Contains(fieldMeta.Length); //42-byte for shorten record id or 32-bytes long UUID
        }

        /// <summary>
        /// The first call for a table key creates an id with GetNewRecordId and caches it, and
        /// later calls for that key return the same string, so fields and relations pointing to
        /// that table meet on one object.
        /// </summary>
        private static string AssignNullRecordId(string tableKey, Dictionary<string, string> nullRecordIds)
        {
            string nullId;
            if (!nullRecordIds.TryGetValue(tableKey, out nullId))
            {
                nullId = GetNewRecordId();
                nullRecordIds.Add(tableKey, nullId);
            }
            return nullId;
        }

        // this is a security measure, client JS code should escape line terminators by itself
        private static string EscapeLineTerminators(string value)
        {
            // The two characters are deleted outright rather than replaced by escape sequences.
            return value.Replace("\u2028", "").Replace("\u2029", "");
        }

        /// <summary>
        /// A null id after resolving yields null rather than an error, while a missing object or
        /// field throws; the id and field ref as passed in are kept for the error text.
        /// </summary>
        public object GetFieldValue(string recordId, string fieldRef, bool usePureValue = false)
        {
            object value = null;
            string save_id = recordId;
            string save_field = fieldRef;
            ResolveRelationshipChain(ref recordId, ref fieldRef);

            if (recordId == null)
                return null;
            Objects.TryGetValue(recordId, out DataObject dObj);

            if (dObj == null)
                throw new DataModelException(S._E("Data object not found. Id = {0}.", recordId));

            // A pure value is used only when present and non-null, and otherwise the ordinary
            // value is read.
            if (usePureValue && dObj.PureValues != null)
            {
                dObj.PureValues.TryGetValue(fieldRef, out value);
            }

            if (value == null && !dObj.Values.TryGetValue(fieldRef, out value))
                throw new DataModelException(S._E("Field {0} not found in {1}.", save_field, dObj == null ? save_id : dObj.TableRef));

            return value;
        }

        /// <summary>
        /// Same lookup as GetFieldValue, but a missing hop, object or field gives null instead of
        /// throwing; malformed bracket syntax still throws.
        /// </summary>
        public object TryGetFieldValue(string recordId, string fieldRef, bool usePureValue = false)
        {
            object value = null;

            if (ResolveRelationshipChain2(ref recordId, ref fieldRef))
            {
                if (Objects?.Count > 0 && recordId != null && Objects.ContainsKey(recordId))
                {
                    if (usePureValue && Objects[recordId].PureValues != null)
                        Objects[recordId].PureValues.TryGetValue(fieldRef, out value);
                    // A null pure value falls back to Values.
                    if (value == null)
                        Objects[recordId].Values.TryGetValue(fieldRef, out value);
                }
            }

            return value;
        }

        /// <summary>
        /// fieldRef must be non-empty; "[A][B]Name" first moves to the id under key "A", leaving
        /// "[B]Name", then to the id under "B", leaving "Name".
        /// </summary>
        private void ResolveRelationshipChain(ref string objectId, ref string fieldRef)
        {
            // "[" precedes fieldRef based on relationship
            while ('[' == fieldRef[0])
            {
                int i = fieldRef.IndexOf(']');
                if (-1 == i)
                    throw new DataModelException(S._E("Bad field reference syntax: {0}", fieldRef));

                // ']' precedes a new object reference or a field value
                string relKey = fieldRef.Substring(1, i - 1);

                // Each hop replaces objectId with the related id stored for that key, so the next
                // hop is looked up from the new object's row.
                objectId = ObjectRelationships[objectId][relKey];
                fieldRef = fieldRef.Substring(i + 1);
            }
        }

        private bool ResolveRelationshipChain2(ref string objectId, ref string fieldRef)
        {
            // "[" precedes fieldRef based on relationship
            while ('[' == fieldRef[0])
            {
                int i = fieldRef.IndexOf(']');
                if (-1 == i)
                    throw new DataModelException(S._E("Bad field reference syntax: {0}", fieldRef));

                // ']' precedes a new object reference or a field value
                string relKey = fieldRef.Substring(1, i - 1);

                // Stops at the first relationship key not recorded for the current object and
                // reports failure to the caller.
                if (!ObjectRelationships[objectId].TryGetValue(relKey, out string value))
                {
                    return false;
                }

                objectId = value;
                fieldRef = fieldRef.Substring(i + 1);
            }

            return true;
        }

        /// <summary>
        /// Applies each object's own pure-value substitution in turn.
        /// </summary>
        public void SetValuesToPureValues(ISessionContext ctx)
        {
            foreach (DataObject dObj in Objects.Values)
            {
                dObj.SetValuesToPureValues(ctx);
            }
        }
    }
}
