/*
 * Helpers used during object transactions for relationship cardinality, cascade lookups and audit
 * logging. Each builds its own Query on GetConnection() to read related rows: link-table or
 * foreign-key children of records about to change, audit detachment inserts to prepare before a
 * delete, and conflicting links under one-to-one cardinality. The cardinality helpers respond
 * differently: Enforce1To1Cardinality throws when a second link would exist, while the link-table
 * variants delete the existing link rows instead. Audit helpers only build Insert objects and
 * return them in a list; they do not run them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Mindbox.Data.Linq;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Collections.Concurrent;
using System.IO;
using Newtonsoft.Json;
using DataLayer.Extensions;
using static DataLayer.QuerySyntax;
using DataLayerContract;

namespace DataLayer
{
	public partial class ObjectTransaction : IObjectTransaction, IDisposable
    {
        /// <summary>
        /// Returns primary keys of related records linked from any of ids through the
        /// relationship's link table; relationships not running SourceToTarget yield an empty list.
        /// </summary>
        private List<string> CheckLinkTableReferences(ITableMetaData tableMeta, TableMetaData relTableMeta, IRelationshipMetaData rel, IEnumerable<string> ids)
        {
            if (rel.Direction != RelationshipDirection.SourceToTarget) { return new List<string>(); }
            string linkTable = rel.LinkTableName;
            // Relationships without their own link table store rows in the shared FusionLink
            // table.
            if (string.IsNullOrEmpty(linkTable)) { linkTable = "FusionLink"; }
            Table itTable = new Table(tableMeta.TableName, "it");
            Table rtTable = new Table(relTableMeta.TableName, "rt");
            Table ltTable = new Table(linkTable, "lt");
            string rt_pk = "rt." + relTableMeta.PrimaryKeyFieldRef;
            using (Query q = new Query()
            {
                Connection = GetConnection(),
            })
            {
                q.AddTable(ltTable);
                // Both joins are inner, so link rows whose target or source record is missing are
                // not returned.
                q.AddJoin("lt", rtTable, MetaDataDefinition.QueryJoinKind.Inner, r => r.tf["lt.TargetID"] == r.tf["rt." + relTableMeta.PrimaryKeyFieldRef]);
                q.AddJoin("lt", itTable, MetaDataDefinition.QueryJoinKind.Inner, r => r.tf["lt.SourceID"] == r.tf["it." + tableMeta.PrimaryKeyFieldRef]);
                q.AddField(rt_pk);
                q.AddWhere(r => SQLFunctions.In(r.tf["lt.SourceID"], ids));
                // The shared table mixes rows from many relationships, so it is narrowed to this
                // relationship's designer name.
                if (ltTable.TableName == "FusionLink")
                {
                    q.AddWhere(r => r.tf["lt.RelationshipName"] == rel.DesignerName);
                }
                return q.Select(r => r.tf[rt_pk].GetValue().ToString()).ToList();
            }
        }

        /// <summary>
        /// Finds child records that point at ids through a foreign key held on the related table,
        /// returning their primary keys as strings.
        /// </summary>
        private List<string> CheckCascadeChild(ITableMetaData tableMeta, ITableMetaData relTableMeta, IRelationshipMetaData rel, List<string> ids)
        {
            List<string> result = new List<string>();
            string fkField = rel.ForeignKey.FKField;
            // Only an FK field marked "(other)" lives on the related table; the 7-character prefix
            // is stripped, e.g. "(other)ParentID" becomes "ParentID", and any other FK returns an
            // empty list.
            if (fkField.StartsWith("(other)"))
                fkField = fkField.Substring(7);
            else
                return result;

            Table itTable = new Table(tableMeta.TableName, "it");
            Table rtTable = new Table(relTableMeta.TableName, "rt");
            string lt_pk = "it." + tableMeta.PrimaryKeyFieldRef;
            string rt_fk = "rt." + fkField;
            string rt_pk = "rt." + relTableMeta.PrimaryKeyFieldRef;
            using (Query q = new Query()
            {
                Connection = GetConnection()
            })
            {
                q.AddTable(rtTable);
                q.AddJoin("rt", itTable, MetaDataDefinition.QueryJoinKind.Left, r => r.tf[rt_fk] == r.tf[lt_pk]);
                q.AddField(rt_pk);
                q.AddWhere(r => SQLFunctions.In(r.tf[rt_fk], ids));
                result.AddRange(q.Select(r => r.tf[rt_pk].GetValue().ToString()));
            }
            return result;
        }

        /// <summary>
        /// Looks up the row of tbl whose PKField equals parentId and, if it exists, appends an
        /// audit detachment insert for it to the caller's list without running it.
        /// </summary>
        private void AddAuditChangeQueryIfNeeded(string parentId, ITableMetaData tbl, string PKField,
            string detachmentRecordID, string relationshipKey, List<Insert> ChangeQueriesContainer)
        {
            using (Query q = new Query() { Connection = GetConnection() })
            {
                q.AddTable(new Table(tbl.TableName, null));
                q.AddField(PKField);
                q.AddWhere(r => r.tf[PKField] == parentId);
                bool oneOnly = true;
                // Zero rows add nothing; a second row means the key is not unique and aborts with
                // an ApplicationException.
                foreach (var r in q)
                {
                    if (oneOnly)
                    {
                        oneOnly = false;
                        var insert = AuditHistory.PrepareAuditDetachmentRecordInsert(GetConnection(), parentId, SessionContext.LoginID(), tbl.TableName, detachmentRecordID, relationshipKey);
                        ChangeQueriesContainer.Add(insert);
                    }
                    else
                    {
                        throw new ApplicationException(S._S("{0} is not unique in the table {1}", PKField, tbl.TableName));
                    }
                }
            }
        }

        /// <summary>
        /// Builds, before records are deleted, the audit detachment inserts for related objects
        /// whose relationship to a deleted record is audited; the caller gets the list to run.
        /// </summary>
        private List<Insert> PrepareAuditChangesBeforeDelete(ITableMetaData tableMeta, IEnumerable<string> recIds, Dictionary<string, IRelationshipMetaData> referencedRels)
        {
            List<Insert> ChangeQueriesContainer = new List<Insert>();

            //if there are no referenced Auditable fields or relationships
            if (!referencedRels.Any() ||
                tableMeta.AuditedFieldsAndRelationships == null ||
                !tableMeta.AuditedFieldsAndRelationships.Any())
            {
                return ChangeQueriesContainer;
            }

            // Every relationship's FK field and optional category field is loaded in one query;
            // the HashSet drops duplicates when relationships share a field.
            HashSet<string> fieldsAndKeysToQuery = new HashSet<string>();
            foreach (var rel in referencedRels.Values)
            {
                fieldsAndKeysToQuery.Add(rel.ForeignKey.FKField);
                if (!string.IsNullOrEmpty(rel.ForeignKey.FKCategoryField))
                {
                    fieldsAndKeysToQuery.Add(rel.ForeignKey.FKCategoryField);
                }
            }

            if (!fieldsAndKeysToQuery.Any())
            {
                return ChangeQueriesContainer;
            }

            using (Query q = new Query() { Connection = GetConnection() })
            {
                q.AddTable(new Table(tableMeta.TableName, null));
                q.AddFields(fieldsAndKeysToQuery);
                q.AddField("RecId");
                q.AddWhere(r => SQLFunctions.In(r.tf["RecId"], recIds));

                foreach (var r in q)
                {
                    var entityToBeLoggedID = r.tf["RecId"].FetchString();

                    //there are some fields/relationships that need to be audited in the view, and if a relationship is removed, 
                    //would be a major change to the audit content - the attachment of the link will need to be preserved in the audit when 
                    //the relationship is removed
                    foreach (var field in referencedRels.Where(p => tableMeta.AuditedFieldsAndRelationships.Contains(p.Key)))
                    {
                        // The trace-back id joins the deleted record's object table reference and
                        // the relationship's tag into one string.
                        var parentId = AuditHistory.GetObjectTableRef(SessionContext, tableMeta, entityToBeLoggedID, GetConnection())
                           + field.Value.Tag;

                        var childId = r.tf[field.Value.ForeignKey.FKField].FetchString();
                        var childTableRef = field.Key.TableRefFromRelationshipKey();
                        var childTableMeta = Meta.Readonly.Get<ITableMetaData>(childTableRef, SessionContext, null);

                        // With a category field the FK is polymorphic, so the child is audited
                        // only when the stored category equals the child table's designer name,
                        // and "(other)" is removed from the PK field name.
                        if (!string.IsNullOrEmpty(field.Value.ForeignKey.FKCategoryField))
                        {
                            var category = r.tf[field.Value.ForeignKey.FKCategoryField].FetchString();
                            if (childTableMeta.DesignerName == category)
                            {
                                // last two parameters are not needed for a pure outdirection relationship, we just make it meaningful so we could trace back
                                AddAuditChangeQueryIfNeeded(childId, childTableMeta,
                                    field.Value.ForeignKey.PKField.Replace("(other)",""), entityToBeLoggedID, parentId, ChangeQueriesContainer);
                            }
                        }
                        else
                        {
                            // last two parameters are not needed for a pure outdirection relationship, we just make it meaningful so we could trace back
                            AddAuditChangeQueryIfNeeded(childId, childTableMeta,
                                field.Value.ForeignKey.PKField, entityToBeLoggedID, parentId, ChangeQueriesContainer);
                        }
                    }
                }
                return ChangeQueriesContainer;
            }
        }

        /// <summary>
        /// Throws when linking childId to parentId would give either side a second partner under a
        /// relationship that is one-to-one at both ends; other cardinalities return at once.
        /// </summary>
        private void Enforce1To1Cardinality(
            IRelationshipMetaData relMeta,
            ITableMetaData childTableMeta,
            ITableMetaData parentTableMeta,
            string childId,
            string parentId)
        {
            if (relMeta.HereCardinality != RelationshipCardinality.One_One ||
                relMeta.ThereCardinality != RelationshipCardinality.One_One)
            {
                return;
            }

            // normalize the query direction
            if (!relMeta.IsNormalDirection())
            {
                var tmpTableMeta = childTableMeta;
                var tmpId = childId;
                childTableMeta = parentTableMeta;
                childId = parentId;
                parentTableMeta = tmpTableMeta;
                parentId = tmpId;
            }

            using (var query = new Query() { Connection = GetConnection() })
            {
            if (relMeta.Implementation == RelationshipImplementation.LinkTable)
            {
                var linkTable = relMeta.LinkTableName;
                // Without its own link table the relationship uses FusionLink, narrowed below to
                // rows of this relationship.
                if (string.IsNullOrEmpty(linkTable)) { linkTable = "FusionLink"; }

                query.AddTable(linkTable);
                // Any link row already starting at the parent makes the query non-empty.
                query.AddWhere(r => r.tf["SourceID"] == parentId);
                query.AddField("TargetID");
                if (linkTable == "FusionLink")
                {
                    query.AddWhere(r => r.tf["RelationshipName"] == relMeta.DesignerName);
                }
            }
            else
            {
                // the query needs to filter where the foreign key is
                // determined by what category or type the childTable is, not by what the relationship
                // says is the way it was defined in the designer
                string fkField = relMeta.ForeignKey.FKField;
                if (fkField.StartsWith("(other)"))
                {
                    fkField = fkField.Substring(7);
                }

                query.AddTable(childTableMeta.TableName);
                // Rows for childId itself are excluded, so only other children count; e.g. if C1
                // already holds P in its FK, linking C2 to P finds C1 and throws.
                query.AddWhere(r =>
                    r.tf[fkField] == parentId &&
                    r.tf[childTableMeta.PrimaryKeyFieldRef] != childId);
                // enforce uniqueness when in a group
                // at the time this enforcement may happen, the category is set to its value already
                if (childTableMeta.IsGroupMember())
                {
                    query.AddWhere(r =>
                        r.tf[childTableMeta.TypeSelectorFieldRef]
                        == childTableMeta.SubtypeName);
                }
            }

            if (query.Any())
            {
                throw new ObjectTransactionException(S._E(
                    "Business object types '{0}' and '{1}' can only be linked once via relationship '{2}', which has 1-to-1 cardinality.",
                    null, parentTableMeta.DesignerName, childTableMeta.DesignerName, relMeta.DesignerName));
            }
            }
        }

        /// <summary>
        /// Deletes existing link-table rows of parentId when the far end is one-to-one and of
        /// childId when the near end is, instead of throwing as Enforce1To1Cardinality does.
        /// </summary>
        private void EnforceLinkTableCardinality(IRelationshipMetaData relMeta, string childId, string parentId)
        {
            if (relMeta.ThereCardinality == RelationshipCardinality.One_One)
            {
                DeleteLinkRecords(GetConnection(), parentId, relMeta.LinkTableName, relMeta.DesignerName);
            }
            if (relMeta.HereCardinality == RelationshipCardinality.One_One)
            {
                DeleteLinkRecords(GetConnection(), childId, relMeta.LinkTableName, relMeta.DesignerName);
            }
        }

        /// <summary>
        /// Same idea for rel2 relationships, with the ends mapped the other way: HereCardinality
        /// clears parentId's links and ThereCardinality clears childId's.
        /// </summary>
        private void EnforceRel2LinkTableCardinality(IRel2MetaData rel2, string childId, string parentId)
        {
            if (rel2.HereCardinality == RelationshipCardinality.One_One)
            {
                DeleteRel2OneSideLinkTable(GetConnection(), parentId, rel2);
            }
            if (rel2.ThereCardinality == RelationshipCardinality.One_One)
            {
                DeleteRel2OneSideLinkTable(GetConnection(), childId, rel2);
            }
        }

        /// <summary>
        /// Returns false only for a top-level parent (no ParentId) that is not being created, when
        /// it is an Update with a non-Create child or a Refer with a non-Delete child; e.g. a
        /// top-level Update with an Update child gives false, while any nested or Create parent
        /// gives true.
        /// </summary>
        private bool HasAuditHistoryAlreadyLogged(ObjectOp parentOp, ObjectOp childOp)
        {
            if (parentOp.ParentId == null &&
                parentOp.OpKind != ObjectOp.Kind.Create &&
                ((parentOp.OpKind == ObjectOp.Kind.Update && childOp.OpKind != ObjectOp.Kind.Create) ||
                (parentOp.OpKind == ObjectOp.Kind.Refer && childOp.OpKind != ObjectOp.Kind.Delete)))
            {
                return false;
            }

            return true;
        }
    }
}
