/*
 * Builds the metadata for audit history. This covers a system lookup table that maps event-type
 * integers to strings, a relationship entry linking an audited table with its audit table in
 * either direction, and a grid that lists audit rows. AddRelationship gets its entry from
 * GenRelationshipMetaData and stores it in the owning table's Relationships dictionary, so it
 * changes the tables passed in. GenGridMetaData names the grid through GetGridName and joins the
 * audit table to the event-type lookup table so that each row can show the event type's text. No
 * state is kept between calls.
 */
using System.Collections.Generic;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;

namespace DataLayer
{
    public static class AuditHistoryMetadata
    {
        /// <summary>
        /// Produces the event-type lookup table. It has the shared record-id field plus two
        /// non-nullable stored columns: the enum's integer value and its string form, which is
        /// capped at 20 characters.
        /// </summary>
        public static TableMetaData GenAuditHistoryEventTypeTableMetaData( ISessionContext context )
        {
            // The record-id field goes into Fields under its own FieldName, so the dictionary key
            // always matches the field it holds.
            FieldMetaData recIdField = AuditHistoryTableMetadata.FieldRecId( context );

            return new TableMetaData()
            {
                System = true,
                DesignerName = AuditHistoryTableMetadata.AuditEventTypeTableName,
                TableName = AuditHistoryTableMetadata.AuditEventTypeTableName,
                SubtypeName = "",
                TableRef = AuditHistoryTableMetadata.AuditEventTypeTableName + DbTableMetadata.TableRefSuffix,
                DisplayName = AuditHistoryTableMetadata.AuditEventTypeTableName,
                Description = "Stores int values and corresponding string values of Audit History event types",

                Fields = new Dictionary<string, FieldMetaData>
                {
                    { recIdField.FieldName, recIdField },
                    {
                        AuditHistoryTableMetadata.EnumIntFieldFlag,
                        new FieldMetaData()
                        {
                            FieldName = AuditHistoryTableMetadata.EnumIntFieldFlag,
                            DesignerName = AuditHistoryTableMetadata.EnumIntFieldFlag,
                            DisplayName = AuditHistoryTableMetadata.EnumIntFieldFlag,
                            Description = "Integer value of the AuditEventType enum",
                            DataType = DBDataType.Int,
                            Nullable = false,
                            Stored = true,
                        }
                    },
                    {
                        AuditHistoryTableMetadata.EnumStringFieldFlag,
                        new FieldMetaData()
                        {
                            FieldName = AuditHistoryTableMetadata.EnumStringFieldFlag,
                            DesignerName = AuditHistoryTableMetadata.EnumStringFieldFlag,
                            DisplayName = AuditHistoryTableMetadata.EnumStringFieldFlag,
                            Description = "String value of the AuditEventType enum",
                            DataType = DBDataType.String,
                            Length = 20,
                            Nullable = false,
                            Stored = true
                        }
                    }
                },

                PrimaryKeyFieldRef = AuditHistoryTableMetadata.PKFieldName,
            };
        }

        private static string GetGridName( TableMetaData baseTable )
        {
            // Every suffix character becomes an underscore, and then only trailing underscores are
            // trimmed. For example, a TableRef of Ticket followed by the suffix character gives
            // AuditHistory_Ticket, while an underscore inside the name stays.
            return "AuditHistory_" + baseTable.TableRef.Replace( DbTableMetadata.TableRefSuffixChar, '_' ).TrimEnd( new char[] { '_' } );
        }

        /// <summary>
        /// Both directions share the same base settings: read-only, bound by RecId, and shown as a
        /// subgrid. Only direction, cardinality and foreign key differ, and they are chosen by
        /// bForBaseTable.
        /// </summary>
        public static RelationshipMetaData GenRelationshipMetaData( TableMetaData baseTable, TableMetaData auditTable, bool bForBaseTable )
        {
            RelationshipMetaData rel = new RelationshipMetaData()
            {
                Tag = "",
                Binding = RelationshipBinding.RecId,
                Implementation = RelationshipImplementation.SubGrid,
                HereRequired = true,
                ThereRequired = false,
                DesignerName = AuditHistoryTableMetadata.RelationshipName,
                Permissions = Permissions.Read,
            };

            // On the base table's side, one base record has many audit records. The foreign-key
            // field lives on the target (audit) side, so it carries the target prefix, and it
            // points at the base table's primary key here.
            if( bForBaseTable )
            {
                rel.Direction = RelationshipDirection.Forward;
                rel.HereCardinality = RelationshipCardinality.One;
                rel.ThereCardinality = RelationshipCardinality.Many;
                rel.ForeignKey = new ForeignKeyFields()
                {
                    FKField = Query.SideIndicatorTarget + AuditHistoryTableMetadata.AuditHistoryUpdatedRecIdFieldFlag,
                    PKField = baseTable.PrimaryKeyFieldRef,
                };

            }
            else
            {
                // This mirrors the branch above for the audit table's side. The foreign-key field
                // is local, so the target prefix moves to the base table's primary key.
                rel.Direction = RelationshipDirection.Backward;
                rel.HereCardinality = RelationshipCardinality.Many;
                rel.ThereCardinality = RelationshipCardinality.One;
                rel.ForeignKey = new ForeignKeyFields()
                {
                    FKField = AuditHistoryTableMetadata.AuditHistoryUpdatedRecIdFieldFlag,
                    PKField = Query.SideIndicatorTarget + baseTable.PrimaryKeyFieldRef,
                };
            }

            return rel;
        }

        public static void AddRelationship( TableMetaData baseTable, TableMetaData auditTable, bool bForBaseTable )
        {
            RelationshipMetaData rel = GenRelationshipMetaData( baseTable, auditTable, bForBaseTable );

            // Find table to add relationship to
            TableMetaData ownerTable = bForBaseTable ? baseTable : auditTable;
            // The key is the other table's TableRef plus a dot. It is the same key whichever side
            // owns the entry, so one base table keeps at most one audit relationship.
            string targetTableFlag = ( bForBaseTable ? auditTable : baseTable ).TableRef + ".";

            // Freshly built table metadata may have no Relationships dictionary yet, and it must
            // exist before the lookup below.
            if( ownerTable.Relationships == null )
            {
                ownerTable.Relationships = new Dictionary<string, RelationshipMetaData>();
            }

            // Duplicates are handled differently per side. The base table's side replaces any
            // existing entry, while the audit side keeps the existing entry and drops the new one.
            bool bFound = ownerTable.Relationships.ContainsKey( targetTableFlag );
            
            // If we're adding a relationship from the target of the audit history (we "own" it) and another
            // object already has AuditHistory as has-many, we are going to override it by removing the old one
            if( bFound && bForBaseTable )
            {
                // Removing first avoids the exception Dictionary.Add throws on a key that is
                // already present.
                ownerTable.Relationships.Remove( targetTableFlag );
                ownerTable.Relationships.Add( targetTableFlag, rel );
            }
            else if( !bFound )
            {
                // With no existing entry, either side adds its relationship.
                ownerTable.Relationships.Add( targetTableFlag, rel );
            }
            
        }

        /// <summary>
        /// Describes a system grid over the audit table derived from baseTable.TableName.
        /// GetGridName supplies both Name and DisplayName. The grid is sorted ascending by event
        /// date, and its page size comes from the session context.
        /// </summary>
        public static GridMetaData GenGridMetaData( TableMetaData baseTable, ISessionContext context )
        {
            GridMetaData grid = new GridMetaData()
            {
                System = true,
                Name = AuditHistoryMetadata.GetGridName( baseTable ),
                Perspective = MetaDataDefinition.MDPerspectives.Base,
                DisplayName = AuditHistoryMetadata.GetGridName( baseTable ),
                TableRef = AuditHistoryTableMetadata.GetAuditTableRef( baseTable.TableName ),
                Description = "Audit History for object: " + baseTable.TableRef,
                DefaultSortField = AuditHistoryTableMetadata.AuditEvendDateFieldName,
                DefaultSortDir = Query.SortOrderAsc,
                DefaultPageSize = MetadataUtils.GetDefaultGridPageSize( context ),
            };

            // The Event Type column's FieldRef is a literal string with a join prefix rather than
            // a constant, so it reads EnumString from the joined event-type table. The Description
            // column is wide and wraps, and it can't be sorted or grouped by.
            grid.Columns = new List<GridColumnMetaData>()
            {
                new GridColumnMetaData()
                {
                    Name = "Date",
                    Width = 100,
                    FieldRef = AuditHistoryTableMetadata.AuditEvendDateFieldName,
                    Header = "Date",
                },
                new GridColumnMetaData()
                {
                    Name = "User",
                    Width = 100,
                    FieldRef = AuditHistoryTableMetadata.AuditUserNameFieldName,
                    Header = "User",
                },
                new GridColumnMetaData()
                {
                    Name = "Event Type",
                    Width = 100,
                    FieldRef = "[join:eventtypes]EnumString",
                    Header = "Event Type",
                },
                new GridColumnMetaData()
                {
                    Name = "Description",
                    Width = 600,
                    FieldRef = AuditHistoryTableMetadata.AuditEvendDescriptionFieldName,
                    Header = "Description",
                    WordWrap = true,
                    NotSortable = true,
                    NotGroupedBy = true,
                    HiddenExpression = null,
                    AllowTips = false,
                    LinkColumnConfig = null,
                }
            };

            // There is one inner join to the event-type lookup table, so audit rows whose event
            // type has no matching lookup row do not appear in the grid.
            grid.Joins = new List<JoinMetaData>()
            {
                new JoinMetaData()
                {
                    // The condition compares FieldRefs[0], the audit row's event-type field, with
                    // FieldRefs[1], the lookup table's integer value with the target prefix.
                    // Reordering that list would swap the sides of the comparison.
                    RightTableKey = AuditHistoryTableMetadata.AuditEventTypeJoinSuffix,
                    RightTableRef = AuditHistoryTableMetadata.AuditEventTypeTableName + DbTableMetadata.TableRefSuffix,
                    JoinKind = QueryJoinKind.Inner,
                    Condition = new ExpressionMetaData()
                    {
                        Tree = new BinaryNode()
                        {
                            Kind = NodeKind.Binary,
                            Op = BinaryOp.Equal,
                            Left = new FieldNode()
                            {
                                Kind = NodeKind.Field,
                                FieldIndex = 0, // Index in FieldRefs list
                            },
                            Right = new FieldNode()
                            {
                                Kind = NodeKind.Field,
                                FieldIndex = 1, // Index in FieldRefs list
                            }
                        },
                        FieldRefs = new List<string>()
                        {
                            AuditHistoryTableMetadata.AuditHistoryEventTypeFieldFlag,
                            Query.SideIndicatorTarget + AuditHistoryTableMetadata.EnumIntFieldFlag
                        }
                    }
                }
            };

            // Columns and Joins are set after the initializer. The grid is returned to the caller
            // without being stored anywhere here.
            return grid;
        }
    }
}
