/*
 * Builds a ChildPanelData that describes how a form-view child panel relates to its master table.
 * The public overload unpacks the panel metadata and passes it to the private overload, which
 * loads the master and child table metadata. The private overload then takes one of three paths: a
 * panel with no relationship tag and no Rel2 name is either a rollup panel or the master table
 * itself; a Rel2 name is resolved through the master's Rel2 collection; otherwise the relationship
 * tag is looked up as a child relationship. A name that cannot be resolved raises an exception
 * that names the panel, layout and master table.
 */
using MetaDataDefinition.Revisions.ReadOnly;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.Idioms;
using SaaS.Shared;
using ServiceManager.DataLayer.Contract;
using System;
using System.Linq;

namespace DataLayer
{
    public static partial class LayoutDef
    {
        /// <summary>
        /// Creates ChildPanelData using the values from the passed-in childPanel.
        /// </summary>
        public static ChildPanelData GetChildPanelData(string layoutName, string masterTableRef, IFormViewChildPanelMetaData childPanel, ISessionContext sessionContext)
        {
            // A null RollupRels is passed as a count of zero, so such a panel counts as having no
            // rollups.
            return GetChildPanelData(layoutName, masterTableRef, childPanel.RelationshipTag, childPanel.Rel2Name, childPanel.RollupRels == null ? 0 : childPanel.RollupRels.Count, childPanel.DisplayName, childPanel.TableRef, sessionContext);
        }

        private static ChildPanelData GetChildPanelData(string layoutName, string masterTableRef, string formViewRelationshipTag, string formViewRel2Name, int formViewRollupRelsCount, string formViewDisplayName, string formViewTableRef, ISessionContext sessionContext)
        {
            var master = Meta.Readonly.Get<ITableMetaData>(masterTableRef, sessionContext);
            var result = new ChildPanelData();


            // Keeps the table ref as it arrived, because TryParseIdentifier takes formViewTableRef
            // by ref and may rewrite it before the child table lookup. The unchanged value is what
            // goes into result.tableRef and into FindChildRelationship.
            string childPanelTableRef = formViewTableRef;
            result.tableRef = childPanelTableRef;

            RelatedTableSpecifier.TryParseIdentifier(ref formViewTableRef, out var embeddedViewName);

            var childTable = Meta.Readonly.Get<ITableMetaData>(formViewTableRef, sessionContext);

            if (formViewRelationshipTag == null && formViewRel2Name == null)
            {

                // With rollups present, the panel is treated as a non-linkable, many-valued panel
                // on the child table, and the method returns at once.
                if (formViewRollupRelsCount > 0)
                {
                    result.isForMasterTable = false;
                    result.relationshipAllowsLink = false;
                    result.relationshipTargetsAttachment = childTable.TableRef == "Attachment#";
                    result.relationshipTargetsAudit = false;
                    result.relationshipTargetsMany = true;
                    // Replaces the tableRef set earlier with the resolved child table's own ref.
                    result.tableRef = childTable.TableRef;
                    return result;
                }
                // When there is no relationship and no rollups, the panel shows the master table,
                // and the remaining flags are not set here.
                result.isForMasterTable = true;
            }
            else
            {

                result.isForMasterTable = false;

                // An audit target is found by comparing names: the child table name must equal the
                // audit table name derived from the master's table name.
                result.relationshipTargetsAudit = childTable.TableName == AuditHistoryTableMetadata.GetAuditTableName(master.TableName);

                result.relationshipTargetsAttachment = childTable.TableRef == "Attachment#";

                if (formViewRel2Name != null)
                {
                    SaaS.Shared.ParserStatus status = new SaaS.Shared.ParserStatus();
                    RelatedTableSpecifier relatedTableSpecification = RelatedTableSpecifier.TryMakeRel2(master, formViewRel2Name, status);
                    // Parse failures are reported through the status object rather than thrown, so
                    // the status must be checked before the specifier is used.
                    if (!status.Ok())
                    {
                        throw new Exception(S._S("{0} child-tab relationship.V2 '{1}.{2}' was not found in layout {3} of {4}.", formViewDisplayName, childTable.TableRef, formViewRel2Name, layoutName, master.TableRef));
                    }
                    // Indexes Rel2 by the specifier's resolved Rel2Name, not by the raw
                    // formViewRel2Name.
                    IRel2MetaData rel2 = master.Rel2[relatedTableSpecification.Rel2Name];
                    if (rel2.ThereCardinality == RelationshipCardinality.Many)
                    {
                        result.relationshipTargetsMany = true;
                    }
                    else
                    {
                        result.relationshipTargetsMany = false;
                    }

                    // Linking is allowed when the relationship has a link table, or else a join
                    // condition with a non-empty foreign key field.
                    bool needLink = false;
                    if (rel2.LinkTable != null)
                    {
                        needLink = true;
                    }
                    else
                    {
                        if (rel2.JoinCondition != null && String.IsNullOrEmpty(rel2.JoinCondition.ForeignKeyField) == false)
                        {
                            needLink = true;
                        }
                    }

                    if (needLink == true)
                    {
                        result.relationshipAllowsLink = true;
                    }
                    else
                    {
                        result.relationshipAllowsLink = false;
                    }
                }
                else
                {
                    IRelationshipMetaData relationshipMetadata = master.FindChildRelationship(childPanelTableRef, formViewRelationshipTag, sessionContext);
                    if (relationshipMetadata == null)
                    {
                        throw new Exception(S._S("{0} child-tab relationship '{1}.{2}' was not found in layout {3} of {4}.", formViewDisplayName, childTable.TableRef, formViewRelationshipTag, layoutName, master.TableRef));
                    }

                    result.relationshipTargetsMany = relationshipMetadata.ThereCardinality == RelationshipCardinality.Many;

                    // Linking is allowed for link-table relationships, and for foreign-key
                    // relationships only when a ForeignKey is present.
                    if (relationshipMetadata.Implementation == RelationshipImplementation.LinkTable || (relationshipMetadata.Implementation == RelationshipImplementation.ForeignKey && relationshipMetadata.ForeignKey != null))
                    {
                        result.relationshipAllowsLink = true;
                        // The panel targets exactly one record only if the relationship points
                        // away, has single cardinality and is required. This flag is set nowhere
                        // else.
                        if (relationshipMetadata.Direction == RelationshipDirection.Away && relationshipMetadata.ThereCardinality == RelationshipCardinality.One && relationshipMetadata.ThereRequired)
                        {
                            result.relationshipTargetsExactlyOne = true;
                        }
                    }
                    else
                    {
                        result.relationshipAllowsLink = false;
                    }
                }
            }
            return result;
        }
    }
}
