/*
 * Flattens a graph of business objects into per-table row lists plus relationship index arrays,
 * and rebuilds the graph from that form. Create walks the input list and calls AddBusinessObject
 * recursively, which places each object in its table through GetOrCreateTable. For every
 * relationship it records an int array of row indexes. ToBusinessObjects reverses this from the
 * first table, with CreateObject recursing through each relationship and locating the related
 * table by parsing the relationship name with GetRelatedTableRef.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SaaS.Mobile.Model.Models;

namespace SaaS.WebUI.ServiceAPI
{
    /// <summary>
    /// Tables is the only data member, so the name lookup below is rebuilt lazily and is absent
    /// right after data-contract deserialization. The root table sits at Tables[0] because Create
    /// makes it before any related table.
    /// </summary>
    [DataContract]
    [Serializable]
    public class BusinessObjectRecordset
    {
        [DataMember]
        public BusinessObjectTable[] Tables;
        /// <summary>
        /// Entries are added only when a table is newly created, so tables that are found by
        /// scanning Tables are never cached here.
        /// </summary>
        [IgnoreDataMember]
        private Dictionary<string, BusinessObjectTable> TableByTableRef;

        /// <summary>
        /// Looks in the cache first, then scans Tables linearly, and otherwise grows the array by
        /// one slot with the new table last. For example, with two tables and an unknown ref, a
        /// three-slot array is built and the new table lands at index 2. recordCount only sizes the
        /// new table's Data list.
        /// </summary>
        public BusinessObjectTable GetOrCreateTable(string tableRef, int recordCount)
        {
            BusinessObjectTable table = null;
            if (this.TableByTableRef != null && this.TableByTableRef.TryGetValue(tableRef, out table))
            {
                return table;
            }
            int length = 0;
            if (this.Tables != null)
            {
                foreach (var t in this.Tables)
                {
                    if (t.TableRef == tableRef)
                    {
                        table = t;
                        break;
                    }
                }
                // Stays 0 when Tables is null, so the new array then has exactly one slot.
                length = this.Tables.Length;
            }
            if (table == null)
            {
                // If the table was not found, make a new one.
                BusinessObjectTable[] newTables = new BusinessObjectTable[length + 1];
                if (this.Tables != null)
                {
                    Array.Copy(this.Tables, newTables, length);
                }
                table = new BusinessObjectTable { TableRef = tableRef, Data = new List<Object[]>(recordCount) };
                newTables[newTables.Length - 1] = table;
                this.Tables = newTables;

                if (this.TableByTableRef == null)
                {
                    this.TableByTableRef = new Dictionary<string, BusinessObjectTable>();
                }
                this.TableByTableRef[tableRef] = table;
            }

            return table;
        }

        public static BusinessObjectRecordset Create(List<BusinessObject> businessObjects)
        {
            BusinessObjectRecordset rs = new BusinessObjectRecordset();
            if (businessObjects.Count > 0)
            {
                // All business objects in the list must be of the same table.
                string tableRef = businessObjects[0].TableRef;

                BusinessObjectTable table = rs.GetOrCreateTable(tableRef, businessObjects.Count);

                for (int i = 0; i < businessObjects.Count; i++)
                {
                    // checkForExisting is true only for the first object of the list.
                    BusinessObjectRecordset.AddBusinessObject(businessObjects[i], table, rs, i == 0);
                }

                // Covers every table, including related tables created during the recursive walk.
                foreach (BusinessObjectTable t in rs.Tables)
                {
                    t.indexByRecId = null;
                }
            }
            return rs;
        }

        /// <summary>
        /// Returns the row index that table.Add gives the object, which callers use as entries in
        /// their relationship index arrays.
        /// </summary>
        private static int AddBusinessObject(BusinessObject bo, BusinessObjectTable table, BusinessObjectRecordset recordSet, bool checkForExisting)
        {
            int objectIndex = table.Add(bo, checkForExisting);

            if (bo.Relationships != null)
            {
                foreach (Relationship r in bo.Relationships)
                {
                    // Get the relationship table for this relationship in this table, creating it on demand.
                    if (table.Relationships == null)
                    {
                        table.Relationships = new Dictionary<string, RelationshipTable>();
                    }
                    RelationshipTable relationshipTable = null;
                    // The relationship entry is registered even when it has no related objects, so
                    // its name still appears in table.Relationships.
                    if (!table.Relationships.TryGetValue(r.Name, out relationshipTable))
                    {
                        relationshipTable = new RelationshipTable();
                        relationshipTable.Indexes = new List<int[]>();
                        table.Relationships.Add(r.Name, relationshipTable);
                    }

                    if (r.BusinessObjects.Length == 0)
                    {
                        continue;
                    }

                    // Add the related records and relationship indexes to the table.
                    List<int> indexes = new List<int>(r.BusinessObjects.Length + 1);
                    indexes.Add(objectIndex);

                    // All business objects in the related object list must belong to the same table.
                    string relatedBOTableRef = r.BusinessObjects[0].TableRef;

                    // The related table is chosen from the first related object's TableRef.
                    BusinessObjectTable relatedBOTable = recordSet.GetOrCreateTable(relatedBOTableRef, r.BusinessObjects.Length);

                    for (int i = 0; i < r.BusinessObjects.Length; i++)
                    {
                        // Recursion lets related objects carry their own relationships, each
                        // stored in the related table's own Relationships.
                        int relatedObjectIndex = AddBusinessObject(r.BusinessObjects[i], relatedBOTable, recordSet, i == 0);
                        indexes.Add(relatedObjectIndex);
                    }

                    if (indexes.Count > 1)
                    {
                        relationshipTable.Indexes.Add(indexes.ToArray());
                    }
                }
            }

            return objectIndex;
        }

        public List<BusinessObject> ToBusinessObjects()
        {
            // An empty or missing Tables yields an empty list rather than null.
            if (this.Tables == null || this.Tables.Length == 0)
            {
                return new List<BusinessObject>();
            }
            // Only rows of the first table become top-level results; rows of other tables appear
            // only as related objects.
            return ToBusinessObjects(this.Tables[0]);
        }

        private List<BusinessObject> ToBusinessObjects(BusinessObjectTable table)
        {
            int recordCount = table.Data.Count;
            List<BusinessObject> businessObjects = new List<BusinessObject>(table.Data.Count);
            for (int i = 0; i < recordCount; i++)
            {
                BusinessObject bo = CreateObject(table, i);
                businessObjects.Add(bo);
            }
            return businessObjects;
        }

        /// <summary>
        /// Rebuilds one row and then, for each relationship of its table, attaches the related rows
        /// listed in the first index array that starts with this row. Related objects are built
        /// recursively and merged into any relationship of the same name already on the object.
        /// </summary>
        private BusinessObject CreateObject(BusinessObjectTable table, int objectIndex)
        {
            BusinessObject bo = table.CreateObjectFromData(objectIndex);
            if (table.Relationships != null)
            {
                foreach (KeyValuePair<string, RelationshipTable> r in table.Relationships)
                {
                    string relationshipName = r.Key;
                    // The related table is found from the relationship name, not from stored
                    // TableRefs, so the name must resolve to an existing TableRef.
                    string relatedTableRef = GetRelatedTableRef(relationshipName);
                    // If no table matches, an empty one is appended to Tables.
                    BusinessObjectTable relatedTable = this.GetOrCreateTable(relatedTableRef, 0);

                    RelationshipTable relationshipTable = r.Value;
                    int[] indexes = null;
                    foreach (int[] i in relationshipTable.Indexes)
                    {
                        // Only the first array whose leading entry equals this row is used.
                        if (i.Length > 0 && i[0] == objectIndex)
                        {
                            indexes = i;
                            break;
                        }
                    }

                    List<int> relatedIndexes = null;
                    if (indexes != null && indexes.Length > 0)
                    {
                        // Skips entry 0, the parent row, so only the related rows remain.
                        relatedIndexes = new List<int>(indexes.Length - 1);
                        for (int i = 1; i < indexes.Length; i++)
                        {
                            relatedIndexes.Add(indexes[i]);
                        }
                    }

                    if (relatedIndexes != null)
                    {
                        List<Relationship> existingRelationships = new List<Relationship>();
                        if (bo.Relationships != null)
                        {
                            existingRelationships.AddRange(bo.Relationships);
                        }

                        Relationship relationship = existingRelationships.Find((r2) => r2.Name == relationshipName);
                        if (relationship == null)
                        {
                            relationship = new Relationship { Name = relationshipName, BusinessObjects = new BusinessObject[0] };
                            existingRelationships.Add(relationship);
                        }

                        List<BusinessObject> existingRelatedBOs = new List<BusinessObject>(relationship.BusinessObjects);

                        foreach (int i in relatedIndexes)
                        {
                            BusinessObject relatedObject = CreateObject(relatedTable, i);

                            // Related objects are de-duplicated by RecId within this relationship.
                            var existing = existingRelatedBOs.FirstOrDefault(bo2 => bo2.RecId == relatedObject.RecId);
                            if (existing == null)
                            {
                                existingRelatedBOs.Add(relatedObject);
                            }
                        }

                        relationship.BusinessObjects = existingRelatedBOs.ToArray();
                        // Written back on each pass, so the object picks up every relationship
                        // that had index entries.
                        bo.Relationships = existingRelationships.ToArray();
                    }
                }
            }

            return bo;
        }

        /// <summary>
        /// For example, "[x]A.B.C" becomes "A.B.C" and then "A.B", while a name with no dot is
        /// returned as it stands.
        /// </summary>
        private static string GetRelatedTableRef(string relationName)
        {
            // Drop any bracketed prefix, then the part after the last dot.
            int bracketIndex = relationName.IndexOf(']');
            // IndexOf finds the first ']', so text up to and including the first closing bracket
            // is dropped.
            if (bracketIndex >= 0)
            {
                relationName = relationName.Substring(bracketIndex + 1);
            }
            int dotIndex = relationName.LastIndexOf('.');
            if (dotIndex < 0)
            {
                return relationName;
            }
            return relationName.Substring(0, dotIndex);
        }
    }
}
