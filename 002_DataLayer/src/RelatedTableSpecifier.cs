/*
 * Describes how one table is reached from another, in one of four forms: a version-2 relationship
 * name with an optional subtype, a relationship tag, a link field, or a join key. Factory methods
 * build each form, and TryMakeRel2 and CreateReverseRelatedTableSpecifier check them against table
 * metadata. MakeRelKey turns a specifier into a string key, Match compares two specifiers, and the
 * regex helpers parse keys of the form "Table#Sub.tag" or "link:field". MakeRelKey checks the
 * forms in the order rel2, tag, link field, join, whereas Match checks tag, link field, join,
 * rel2; an instance with none of them set makes both throw.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using DataLayer.Extensions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Logging;

namespace DataLayer
{
    public class RelatedTableSpecifier
    {
        private readonly ISessionContext _sessionContext;
        private ITableMetaData _tableMeta;

        public ITableMetaData TableMetadata
        {
            get
            {
                // Loaded lazily only when a session context was supplied; specifiers built by the
                // factory methods pass null, so for them this stays null. A null lookup result is
                // not cached and is retried on the next access.
                return _tableMeta ?? (_tableMeta = _sessionContext != null
                    ? Meta.Readonly.Get<ITableMetaData>(TableRef, _sessionContext, null)
                    : null);
            }
        }

        public string TableRef { get; protected set; }

        public string Rel2Subtype { get; protected set; }

        public string Rel2Name { get; protected set; }

        public string RelationshipTag { get; private set; }

        public string LinkFieldName { get; private set; }

        public string JoinKey { get; private set; }

        public RelatedTableSpecifier(ISessionContext sessionContext = null)
        {
            _sessionContext = sessionContext;
        }

        public static RelatedTableSpecifier MakeRel2(ITableMetaData startTable, string rel2Specifier)
        {
            var status = new SaaS.Shared.ParserStatus();
            RelatedTableSpecifier specifier = TryMakeRel2(startTable, rel2Specifier, status);
            if (!status.Ok())
            {
                throw new Exception(status.ComposeMessage());
            }
            return specifier;
        }

        public static RelatedTableSpecifier TryMakeRel2(ITableMetaData startTable, string rel2Name, SaaS.Shared.ParserStatus status)
        {
            // "Owner:Employee" gives name "Owner" and subtype "Employee"; any parts after the
            // second are ignored.
            string[] parts = rel2Name.Split(':');
            string name = parts[0];
            string subtype = parts.Length > 1 ? parts[1] : string.Empty;
            IRel2MetaData rel2;
            if (!startTable.Rel2.TryGetValue(name, out rel2))
            {
                status.AddError(S._S("Relationship v2 {0} from business object {2} does not exist.",
                    new object[] { rel2Name, name, startTable.TableRef }));
                return null;
            }
            // A target that does not end in '#' already names a specific group member, so a
            // further subtype is refused.
            if (!rel2.TableRefThere.EndsWith("#") && subtype != string.Empty)
            {
                status.AddError(S._S("Relationship v2 {0} already targets group member {2}; the alternate group member {1} cannot be specified.",
                    new object[] { rel2Name, subtype, rel2.TableRefThere }));
                return null;
            }
            // With a target of "Person#" and subtype "Employee", TableRef becomes
            // "Person#Employee"; with no subtype it stays "Person#".
            return new RelatedTableSpecifier(null)
            {
                TableRef = rel2.TableRefThere + subtype,
                Rel2Name = name,
                Rel2Subtype = subtype
            };
        }

        public static RelatedTableSpecifier MakeRel2Data(IRel2MetaData rel2, bool descend)
        {
            // The name is the far-side or near-side rel2 name plus ":LinkData", chosen by descend;
            // for example, ThereName "Children" with descend gives "Children:LinkData".
            return new RelatedTableSpecifier(null)
            {
                TableRef = rel2.LinkTable.LinkDataTableRef,
                Rel2Name = (descend ? rel2.ThereName : rel2.HereName) + ":LinkData",
                Rel2Subtype = string.Empty
            };
        }

        public bool IsRel2()
        {
            return Rel2Name != null;
        }

        public static RelatedTableSpecifier CreateRelatedTableSpecifier(string tableRef, string relationshipTag)
        {
            return new RelatedTableSpecifier(null) { TableRef = tableRef, RelationshipTag = relationshipTag };
        }

        /// <summary>
        /// tableRef is the table where the relationship starts and relSpecifier points away from
        /// it; the result points back at tableRef from the other side.
        /// </summary>
        internal static RelatedTableSpecifier CreateReverseRelatedTableSpecifier(ISessionContext sessionContext, string tableRef, RelatedTableSpecifier relSpecifier)
        {
            if (relSpecifier.RelationshipTag == null && relSpecifier.Rel2Name == null)
            {
                throw new ObjectQueryException(S._E("Reverse relationship determination is not supported for link fields and joins."));
            }

            ITableMetaData tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext, null);
            if (tableMeta == null)
            {
                throw new ObjectQueryException(S._E("Unable to find business object definition for {0}.", new object[] { tableRef }));
            }

            // Uses the specifier's cached metadata when it has any, and otherwise loads it by
            // TableRef.
            ITableMetaData otherTableMeta = relSpecifier.TableMetadata ?? Meta.Readonly.Get<ITableMetaData>(relSpecifier.TableRef, sessionContext, null);
            if (otherTableMeta == null)
            {
                throw new ObjectQueryException(S._E("Unable to find business object definition for {0}.", new object[] { relSpecifier.TableRef }));
            }

            if (relSpecifier.RelationshipTag != null)
            {
                string tag = relSpecifier.RelationshipTag;
                IRelationshipMetaData relationship = TableExtension.FindRelationship(tableMeta, sessionContext, otherTableMeta, tag, (IConnection)null);
                if (relationship == null)
                {
                    // When no relationship matches the tag, or it has no reverse, the result falls
                    // back to a specifier for tableRef with the same tag.
                    return new RelatedTableSpecifier(null) { TableRef = tableRef, RelationshipTag = relSpecifier.RelationshipTag };
                }
                RelatedTableSpecifier reverse = RelationshipExtension.GetReverseRelationshipSpecifier(relationship, tableMeta, sessionContext);
                if (reverse == null)
                {
                    reverse = new RelatedTableSpecifier(null) { TableRef = tableRef, RelationshipTag = relSpecifier.RelationshipTag };
                }
                return reverse;
            }

            if (relSpecifier.Rel2Name != null)
            {
                IRel2MetaData rel2;
                if (!tableMeta.Rel2.TryGetValue(relSpecifier.Rel2Name, out rel2))
                {
                    throw new ObjectQueryException(S._E("Unable to find relationship {0} in {1}.",
                        new object[] { relSpecifier.Rel2Name, tableMeta.DesignerName }));
                }
                IRel2MetaData reverseRel2;
                // The reverse rel2 is looked up on the far table under the name that the forward
                // rel2 gives for the far side.
                if (!otherTableMeta.Rel2.TryGetValue(rel2.ThereName, out reverseRel2))
                {
                    throw new ObjectQueryException(S._E("Unable to find relationship {0} in {1}.",
                        new object[] { rel2.ThereName, otherTableMeta.DesignerName }));
                }
                string subtype = string.Empty;
                string tableRefThere = reverseRel2.TableRefThere;
                // The reverse must lead back to this table: a group member sharing the database
                // table records its subtype, a composite listing that target among its contracts
                // is accepted, and anything else throws.
                if (tableRefThere != tableMeta.TableRef)
                {
                    if (tableMeta.ObjectType == ObjectType.GroupMember && TableExtension.IsSameDbTable(tableMeta, tableRefThere))
                    {
                        subtype = tableMeta.SubtypeName;
                    }
                    else if (tableMeta.ObjectType != ObjectType.Composite || !tableMeta.CompositeContracts.Contains(tableRefThere))
                    {
                        throw new ObjectQueryException(S._E("Unable to create reverse relationship {0} in business object {1}, it refers to a different business object {2} than one where it was initially found {3}.",
                            new object[] { rel2.ThereName, otherTableMeta.DesignerName, tableRefThere, tableMeta.TableRef }));
                    }
                }
                return new RelatedTableSpecifier(null)
                {
                    TableRef = tableMeta.TableRef,
                    Rel2Name = rel2.ThereName,
                    Rel2Subtype = subtype
                };
            }

            throw new ObjectQueryException(S._E("Reverse relationship determination is not supported for link fields and joins."));
        }

        public static RelatedTableSpecifier MakeJoin(string tableRef, string joinKey)
        {
            return new RelatedTableSpecifier(null) { TableRef = tableRef, JoinKey = joinKey };
        }

        public static RelatedTableSpecifier MakeLinkField(string tableRef, string linkFielfName)
        {
            return new RelatedTableSpecifier(null) { TableRef = tableRef, LinkFieldName = linkFielfName };
        }

        /// <summary>
        /// Copies all six relationship properties, so whichever form the source uses carries over
        /// unchanged.
        /// </summary>
        public void Assign(RelatedTableSpecifier source)
        {
            TableRef = source.TableRef;
            Rel2Name = source.Rel2Name;
            Rel2Subtype = source.Rel2Subtype;
            RelationshipTag = source.RelationshipTag;
            LinkFieldName = source.LinkFieldName;
            JoinKey = source.JoinKey;
        }

        public string MakeRelKey()
        {
            // Examples: rel2 "Owner" with subtype "Emp" gives "Owner:Emp->"; tag "Mgr" on
            // "Person#" gives "Person#.Mgr"; link field "OwnerId" gives "link:OwnerId".
            if (Rel2Name != null)
            {
                string key = Rel2Name;
                if (!string.IsNullOrEmpty(Rel2Subtype))
                {
                    key = key + ":" + Rel2Subtype;
                }
                key += "->";
                return key;
            }
            if (RelationshipTag != null)
            {
                return TableRef + "." + RelationshipTag;
            }
            if (LinkFieldName != null)
            {
                return "link:" + LinkFieldName;
            }
            if (JoinKey != null)
            {
                return "join:" + JoinKey;
            }
            throw new Exception(S._S("ObjectQuery: invalid RelationshipItem"));
        }

        internal bool Match(ISessionContext sessionContext, RelatedTableSpecifier r, ITableMetaData tableMeta = null, ITableMetaData otherTableMeta = null)
        {
            // Differing table refs are still accepted when otherTableMeta is a composite that
            // lists r's table among its contracts.
            if (TableRef != r.TableRef)
            {
                if (otherTableMeta == null
                    || otherTableMeta.ObjectType != ObjectType.Composite
                    || otherTableMeta.CompositeContracts.All(c => c != r.TableRef))
                {
                    return false;
                }
            }

            if (RelationshipTag != null)
            {
                if (RelationshipTag == r.RelationshipTag)
                {
                    return true;
                }
                // A tag can also match a link field on tableMeta. With a session, the first
                // relationship found for that foreign key must carry this tag; without one, the
                // link only has to target r's table.
                IFieldMetaData linkField;
                if (!string.IsNullOrEmpty(r.LinkFieldName) && tableMeta != null
                    && tableMeta.Fields.TryGetValue(r.LinkFieldName, out linkField) && linkField.Link != null)
                {
                    if (sessionContext != null)
                    {
                        IRelationshipMetaData relationship = TableExtension.FindRelationshipsByForeignKey(tableMeta, sessionContext,
                            linkField.Link.LinkTableRef, linkField.Link.LinkIdFieldRef, (IConnection)null).FirstOrDefault();
                        return relationship != null && relationship.Tag == RelationshipTag;
                    }
                    return linkField.Link.LinkTableRef == r.TableRef;
                }
                return false;
            }

            if (LinkFieldName != null)
            {
                if (LinkFieldName == r.LinkFieldName)
                {
                    return true;
                }
                IFieldMetaData linkField = null;
                // The link field must exist on tableMeta, point at r's table, and r must be a tag
                // specifier whose metadata can be loaded, which needs r to hold a session context.
                if (tableMeta == null || !tableMeta.Fields.TryGetValue(LinkFieldName, out linkField) || linkField.Link == null
                    || linkField.Link.LinkTableRef != r.TableRef || r.RelationshipTag == null || r.TableMetadata == null)
                {
                    return false;
                }
                return TableExtension.FindRelationshipsByForeignKey(tableMeta, sessionContext, r.TableMetadata,
                    linkField.Link.LinkIdFieldRef, (IConnection)null).Any(lr => lr.Tag == r.RelationshipTag);
            }

            if (JoinKey != null)
            {
                return JoinKey == r.JoinKey;
            }

            if (Rel2Name != null)
            {
                return Rel2Name == r.Rel2Name && Rel2Subtype == r.Rel2Subtype;
            }

            throw new Exception(S._S("ObjectQuery: invalid RelationshipItem"));
        }

        public bool IsRelationship()
        {
            return RelationshipTag != null;
        }

        public bool IsLinkField()
        {
            return LinkFieldName != null;
        }

        public static bool TryParseIdentifier(ref string identifier, out string relationIdentifier)
        {
            relationIdentifier = null;
            // "[Rel]Field" sets relationIdentifier to "Rel" and shortens identifier to "Field";
            // without a leading '[' or a closing ']' the identifier is left untouched.
            if (!identifier.StartsWith("["))
            {
                return false;
            }
            int closeIndex = identifier.IndexOf("]");
            if (closeIndex < 0)
            {
                return false;
            }
            relationIdentifier = identifier.Substring(1, closeIndex - 1);
            identifier = identifier.Substring(closeIndex + 1);
            return true;
        }

        public bool IsMatchingRelationshipKey(string relationshipKey)
        {
            Match match = _rexRelationshipKey.Match(relationshipKey);
            if (!match.Success)
            {
                return false;
            }
            // When either side involves a link field, only the link field names are compared.
            if (LinkFieldName != null || match.Groups["linkField"].Success)
            {
                return match.Groups["linkField"].Value == LinkFieldName;
            }
            if (match.Groups["tag"].Value != RelationshipTag || !match.Groups["tableRef"].Success)
            {
                return false;
            }
            string keyTableRef = match.Groups["tableRef"].Value;
            // Without a session, key "Person#Emp.Mgr" matches TableRef "Person#Emp" by full table
            // ref or "Person#" by base ref; with a session the metadata inheritance check is tried
            // in both directions.
            if (_sessionContext == null)
            {
                return keyTableRef == TableRef || match.Groups["baseRef"].Value == TableRef;
            }
            return TableExtension.Is(TableMetadata, keyTableRef)
                || TableExtension.Is(Meta.Readonly.Get<ITableMetaData>(keyTableRef, _sessionContext, null), TableRef);
        }

        public static bool ParseRelationshipKey(string relationshipKey, out string tableRef, out string relationshipTag)
        {
            if (relationshipKey == null)
            {
                throw new ArgumentNullException("relationshipKey");
            }
            Match match = _rexRelationshipKey.Match(relationshipKey);
            // A "link:" key has no tableRef capture, so it yields false with both outputs null.
            if (match.Success && match.Groups["tableRef"].Captures.Count > 0)
            {
                tableRef = match.Groups["tableRef"].Value;
                relationshipTag = match.Groups["tag"].Value;
                return true;
            }
            tableRef = null;
            relationshipTag = null;
            return false;
        }

        /// <summary>
        /// The first form needs a '#' in the table part: "Person#Emp.Mgr" captures baseRef
        /// "Person#", subType "Emp" and tag "Mgr".
        /// </summary>
        private static readonly Regex _rexRelationshipKey =
            new Regex(@"^((?<tableRef>(?<baseRef>\w+\#)(?<subType>\w*))\.(?<tag>\w*))|(link:(?<linkField>\w+))");

        private static readonly LogAccess _logger = new LogAccess();
    }
}
