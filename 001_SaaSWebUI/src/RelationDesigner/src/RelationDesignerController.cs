/*
 * Reads and edits the relationships stored in table metadata for the relation designer UI. Each
 * relationship is kept twice: under "foreignRef.tag" in the primary table, and as a clone with the
 * opposite direction under "primaryRef.tag" in the other table. GetRelationships and
 * GetRelationEditorData read these entries, while SaveRelation and DeleteRelationship change both
 * copies. Saving adds a "(other)" prefix to foreign-key field names, and RelationEditorEntity
 * strips it for editing. The editor receives LastModified values, and SaveRelation checks them on
 * update to detect concurrent changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.Expressions;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.Escalation.src.controllers;
using SaaS.WebUI.RelationDesigner.src.entities;
using SaaS.WebUI.RelationDesigner.src;
using SaaS.WebUI.Services;
using SaaS.WebUI.Escalation.src;

namespace SaaS.WebUI.RelationDesigner.src
{
    public class RelationDesignerController
    {
        # region Constants

        /// <summary>
        /// Session context passed to every metadata read and write and to each EscalationController
        /// created per call.
        /// </summary>
        private ISessionContext context;

        private const string OtherKeyWord = "(other)";
        #endregion Constants

        #region Constructor    

        public RelationDesignerController(ISessionContext cont)
        {
            this.context = cont;
        }

        # endregion Constructor

        # region Methods

        public RelationDesignerData GetRelationDesignerData(string tableRef)
        {
            RelationDesignerData result = new RelationDesignerData();

            TableMetaData primaryNode = DataLayer.Meta.Writable.Get<TableMetaData>(tableRef, context);

            result.Relations = this.GetRelationships(tableRef);

            // FillFieldTree fills the empty TableOrRef in place with the fields of tableRef.
            FieldsTreeData treeData = new FieldsTreeData { TableDef = new TableOrRef() };
            FillFieldTreeData.FillFieldTree(tableRef, treeData.TableDef, context);

            result.FieldsTree = treeData;

            return result;
        }

        /// <summary>
        /// Builds one grid row per relationship entry of tableRef, in the dictionary's enumeration
        /// order. SecondTable is the part of the key before the first dot, so key "Customer.Owner"
        /// gives "Customer". Below, it is replaced by the business object's display name when that
        /// ref is a known business object.
        /// </summary>
        public List<RelationGridEntity> GetRelationships(string tableRef)
        {
            List<RelationGridEntity> result = new List<RelationGridEntity>();
            TableMetaData tableDefinition =  DataLayer.Meta.Writable.Get<TableMetaData>(tableRef, context);

            EscalationController controller = new EscalationController(this.context);
            Dictionary<string, string> businessObjects = controller.GetAllBusinessObjects();

            result = tableDefinition.Relationships
                .Select(relat => {
                    var relationRow = new RelationGridEntity();
                    relationRow.Key = relat.Key;
                    relationRow.DesignerName = relat.Value.DesignerName;
                    relationRow.Cardinality = ParseCardinality(relat.Value.HereCardinality, relat.Value.ThereCardinality);
                    relationRow.Tag = relat.Value.Tag;
                    relationRow.Direction = relat.Value.Direction.ToString();
                    relationRow.SecondTable = RelationDesignerHelper.GetTableFromKey(relat.Key);
                    return relationRow;
                }).ToList();

            foreach (RelationGridEntity entity in result)
            {
                if (businessObjects.ContainsKey(entity.SecondTable))
                {
                    // show the business object name instead of its table ref
                    entity.SecondTable = businessObjects[entity.SecondTable];
                }
            }

            return result;
        }

        /// <summary>
        /// Loads everything the relation editor needs. With a key, the editor always shows the
        /// primary-side copy: if this table holds the primary entry it is used as is, otherwise the
        /// other table's mirror entry is loaded and the Primary and Foreign refs are swapped. With
        /// an empty key (a new relation), only PrimaryTableRef is set on the Relation that the
        /// RelationEditorData constructor created.
        /// </summary>
        public RelationEditorData GetRelationEditorData(string tableRef, string key)
        {
            RelationEditorData result = new RelationEditorData();

            EscalationController controller = new EscalationController(this.context);
            result.BusinessObjects = EscalationHelper.WrapStringInArray(controller.GetBusinessObjects());

            if (!string.IsNullOrEmpty(key))
            {
                TableMetaData primaryNode = DataLayer.Meta.Writable.Get<TableMetaData>(tableRef, context);
                // relation is belong to primary node
                if (primaryNode.Relationships[key].Direction == RelationshipDirection.Primary)
                {
                    result.Relation = new RelationEditorEntity(primaryNode.Relationships[key]);
                    result.Relation.PrimaryTableRef = tableRef;
                    result.Relation.ForeignTableRef = RelationDesignerHelper.GetTableFromKey(key);
                }
                else
                {
                    string foreignTableRef = RelationDesignerHelper.GetTableFromKey(key);

                    TableMetaData foreignNode = DataLayer.Meta.Writable.Get<TableMetaData>(foreignTableRef, context);
                    // ComposeSecondKey replaces the table part of key with tableRef. For example,
                    // tableRef "Incident" and key "Customer.Owner" give "Incident.Owner", which is
                    // the mirror entry's key in the other table.
                    result.Relation = new RelationEditorEntity(foreignNode.Relationships[RelationDesignerHelper.ComposeSecondKey(tableRef, key)]);
                    result.Relation.PrimaryTableRef = foreignTableRef;
                    result.Relation.ForeignTableRef = tableRef;
                }
            }
            else
            {
                result.Relation.PrimaryTableRef = tableRef;
            }

            var tables = controller.GetAllBusinessObjects();
            // PrimaryTableRef must be a key of the business object dictionary, or the indexer
            // throws KeyNotFoundException.
            result.Relation.PrimaryTableName = tables[result.Relation.PrimaryTableRef];

            result.PrimaryFields = controller.GetTableFieldsArray(result.Relation.PrimaryTableRef);

            // A new relation has no ForeignTableRef yet, so foreign fields are loaded only once
            // one is set.
            if (!string.IsNullOrEmpty(result.Relation.ForeignTableRef))
            {
                result.ForeignFields = controller.GetTableFieldsArray(result.Relation.ForeignTableRef);
            }

            // Subtypes of the primary table, sorted by name, as [TableRef, TableName] pairs.
            result.SubTypes = MetadataUtils.FindTableSubtypes(result.Relation.PrimaryTableRef, context)
                .OrderBy(table => table.TableName)
                .Select(table => new string[] { table.TableRef, table.TableName })
                .ToList();

            // These timestamps go back to the client, which must send them to SaveRelation
            // unchanged; an update is refused if either table changed in between.
            // foreignLastModified keeps its default when no foreign table is loaded.
            TableMetaData primary = DataLayer.Meta.Writable.Get<TableMetaData>(result.Relation.PrimaryTableRef, context);
            TableMetaData foreign = DataLayer.Meta.Writable.Get<TableMetaData>(result.Relation.ForeignTableRef, context);
            result.primaryLastModified = primary.LastModified;
            if (foreign != null)
            {
                result.foreignLastModified = foreign.LastModified;
            }

            return result;
        }

        /// <summary>
        /// Removes key from tableRef, then removes its mirror from the table named before the first
        /// dot of key. A key missing from tableRef throws before anything is written. A missing
        /// mirror is ignored, but the foreign table is still updated.
        /// </summary>
        public void DeleteRelationship(string tableRef, string key)
        {
            TableMetaData deleteNode = DataLayer.Meta.Writable.Get<TableMetaData>(tableRef, context);
            if (deleteNode.Relationships.Remove(key))
            {
                DataLayer.Meta.Writable.Update<TableMetaData>(deleteNode, context);
            }
            else
            {
                throw new Exception(string.Format("Relationship '{0}' for table '{1}' is not found. Please refresh the page.", key, tableRef));
            }

            string foreignRef = RelationDesignerHelper.GetTableFromKey(key);
            TableMetaData foreignNode = DataLayer.Meta.Writable.Get<TableMetaData>(foreignRef, context);
            foreignNode.Relationships.Remove(RelationDesignerHelper.ComposeSecondKey(tableRef, key));
            DataLayer.Meta.Writable.Update<TableMetaData>(foreignNode, context);
        }

        // lastModified, relation, primaryRef; foreignRef, key
        internal UpdateDefResponse SaveRelation(string primaryRef, string foreignRef, string key,
            RelationshipMetaData relation, DateTime primaryLastModified, DateTime foreignLastModified)
        {
            // Adds the relation to both tables when key is empty, or replaces it otherwise. The
            // stored keys come from foreignRef, primaryRef and relation.Tag, not from key, which
            // only selects add or update; so an update whose tag differs from the stored entry
            // throws "doesn't contain". For example, primaryRef "Incident", foreignRef "Customer"
            // and tag "Owner" give "Customer.Owner" in Incident and "Incident.Owner" in Customer.
            UpdateDefResponse result = new UpdateDefResponse { ok = true};
            TableMetaData primaryNode = DataLayer.Meta.Writable.Get<TableMetaData>(primaryRef, context);
            TableMetaData foreignNode = DataLayer.Meta.Writable.Get<TableMetaData>(foreignRef, context);
            string newRelationKey = ComposeKey(foreignRef, relation.Tag);
            string newSecondRelationKey = ComposeKey(primaryRef, relation.Tag);
            if (string.IsNullOrEmpty(key)) // it is add new operation
            {
                // Duplicates are checked on both sides before either dictionary changes, so a
                // throw here leaves both nodes untouched.
                if (primaryNode.Relationships.ContainsKey(newRelationKey))
                {
                    ThrowContainsRelationException(primaryRef, foreignRef, relation.Tag, true);
                }
                else if (primaryRef != foreignRef && foreignNode.Relationships.ContainsKey(newSecondRelationKey))
                {
                    ThrowContainsRelationException(foreignRef, primaryRef, relation.Tag, true);
                }

                primaryNode.Relationships.Add(newRelationKey, relation);
                // When a table relates to itself, both keys are equal, so only one entry is
                // stored; adding a mirror would collide with it.
                if (primaryRef != foreignRef)
                {
                    foreignNode.Relationships.Add(newSecondRelationKey, CreateSecondRelation(relation));
                }
            }
            else  // it is update operation
            {
                // Both timestamps must equal the ones GetRelationEditorData handed out. Otherwise
                // nothing is written, and the caller gets ok false with a conflict message.
                if (primaryLastModified == primaryNode.LastModified 
                    && foreignLastModified == foreignNode.LastModified)
                {
                    if (!primaryNode.Relationships.ContainsKey(newRelationKey))
                    {
                        ThrowContainsRelationException(primaryRef, foreignRef, relation.Tag, false);
                    }
                    else if (primaryRef != foreignRef && !foreignNode.Relationships.ContainsKey(newSecondRelationKey))
                    {
                        ThrowContainsRelationException(foreignRef, primaryRef, relation.Tag, false);
                    }
                    primaryNode.Relationships[newRelationKey] = relation;
                    if (primaryRef != foreignRef)
                    {
                        foreignNode.Relationships[newSecondRelationKey] = CreateSecondRelation(relation);
                    }

                }
                else
                {
                    result.ok = false;
                    result.message = "Data Conflict. Please reload the page";
                    return result;
                }
            }

            // Prefixing runs after the entries are in the dictionaries, so added and replaced
            // copies are both normalised. Values that already carry the prefix stay as they are.
            FormatForeignKey(primaryNode.Relationships[newRelationKey]);
            if (primaryRef != foreignRef)
            {
                FormatForeignKey(foreignNode.Relationships[newSecondRelationKey]);
            }

            // Both tables are written in one transaction, so the two copies are committed
            // together.
            using (Connection conn = new Connection(context))
            {
                ITransaction t = conn.StartTransaction();
                DataLayer.Meta.Writable.Update<TableMetaData>(primaryNode, context, conn);
                if (primaryRef != foreignRef)
                {
                    DataLayer.Meta.Writable.Update<TableMetaData>(foreignNode, context, conn);
                }
                t.Commit();
            }

            // Re-reads both tables to return their new LastModified values, which the client needs
            // for its next save to pass the conflict check.
            primaryNode = DataLayer.Meta.Writable.Get<TableMetaData>(primaryRef, context);
            foreignNode = DataLayer.Meta.Writable.Get<TableMetaData>(foreignRef, context);
            result.primaryLastModified = primaryNode.LastModified;
            result.foreignLastModified = foreignNode.LastModified;

            return result;
        }

        #endregion Methods

        #region Utils

        /// Puts '(other)' to the beginning of the string if it is not there.
        /// Don't touch empy and null strings
        private static void FormatForeignKey(RelationshipMetaData relat)
        {
            // For example, "CustomerId" becomes "(other)CustomerId", while "(other)CustomerId",
            // null and "" come back unchanged.
            KeyWordOpDelegate helper = delegate(string key)
            {
                return (string.IsNullOrEmpty(key) || key.IndexOf(RelationDesignerHelper.OtherKeyWord) == 0) ?
                    key : RelationDesignerHelper.OtherKeyWord + key;
            };

            // A primary-direction entry gets its FK and FK-category fields prefixed, and a
            // foreign-direction entry gets its PK field prefixed. These are the same fields
            // RelationEditorEntity strips.
            if (relat.Direction == RelationshipDirection.Primary)
            {
                relat.ForeignKey.FKField = helper(relat.ForeignKey.FKField);
                relat.ForeignKey.FKCategoryField = helper(relat.ForeignKey.FKCategoryField);
            }
            else
            {
                relat.ForeignKey.PKField = helper(relat.ForeignKey.PKField);
            }
        }

        /// <summary>
        /// Formats both ends as "here:there", with One as "1" and Many as "N"; One and Many give
        /// "1:N". Any other cardinality value yields an empty part, such as ":N".
        /// </summary>
        private static string ParseCardinality(RelationshipCardinality here, RelationshipCardinality there)
        {
            Func<RelationshipCardinality, string> parser = delegate(RelationshipCardinality card)
            {
                string cardRet = string.Empty;
                switch (card)
                {
                    case RelationshipCardinality.One:
                        cardRet += "1";
                        break;
                    case RelationshipCardinality.Many:
                        cardRet += "N";
                        break;
                }
                return cardRet;
            };

            return string.Format("{0}:{1}", parser(here), parser(there));
        }

        /// <summary>
        /// The mirror stored in the other table is a clone with Primary and Foreign swapped, so
        /// each table sees the relation from its own side.
        /// </summary>
        private static RelationshipMetaData CreateSecondRelation(RelationshipMetaData relation)
        {
            RelationshipMetaData result = relation.Clone() as RelationshipMetaData;
            result.Direction = relation.Direction == RelationshipDirection.Primary ?
                RelationshipDirection.Foreign : RelationshipDirection.Primary;

            return result;
        }

        private static string ComposeKey(string tableRef, string tag)
        {
            return string.Format("{0}.{1}", tableRef, tag);
        }

        /// <summary>
        /// Always throws, and containCheck picks the wording. For example, ("Incident", "Customer",
        /// "", true) gives "The table 'Incident' already contains a relation to 'Customer' with no
        /// tag".
        /// </summary>
        private static void ThrowContainsRelationException(string tableRef, string foreignRef, string tag, bool containCheck)
        {
            string check = containCheck ? "already contains" : "doesn't contain";
            string tagExists = string.IsNullOrEmpty(tag) ? "no tag" : "tag " + tag;
            throw new Exception(string.Format("The table '{0}' {1} a relation to '{2}' with {3}",
                tableRef, check, foreignRef, tagExists));
        }

        #endregion Utils
    }
}
