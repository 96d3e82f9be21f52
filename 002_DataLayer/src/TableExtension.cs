/*
 * Extension helpers that answer questions about table metadata: field lookup, type hierarchy
 * (group base and subtype, composite contract and contract), relationship search, composite-type
 * mapping, and index synchronisation with the database schema. Most lookups first check the
 * table's own dictionaries and then widen to base or derived types through GetBaseTypes and
 * GetDerivedTypes. Those two return null for tables outside the matching side of the hierarchy, so
 * callers guard with IsDerivedType or IsBaseType first. Methods that take an optional connection
 * open their own when none is passed and close only that one. Relationship keys have the form
 * "<tableRef>.<tag>" and are split and built by the string helpers near the end.
 */
using DataLayer.CompositeObjects;
using DataLayer.DbMaintenance;
using DataLayer.Exceptions;
using DataLayer.Extensions;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared.Collections.Extensions;
using ServiceManager.Logging;
using ServiceManager.Shared.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Logging;

namespace DataLayer
{
    /// <summary>
    /// Stateless static helpers, except for the shared logger, which FindRelationship uses for its
    /// heuristic-match warning. Group subtypes share the database table named by TableName with
    /// their group base, whose TableRef is TableName plus '#'.
    /// </summary>
    public static class TableExtension
    {
        private const string RELATIONSHIP_TAG_ERROR = "RelationshipTagError";
        public const string RecIdSuffix = "_RecID";
        public const string CategorySuffix = "_Category";
        public const string ValidSuffix = "_Valid";

        /// <summary>
        /// Writable-metadata overload. TryGetValue leaves the out variable at its default when the
        /// name is missing, so the result is null rather than an exception.
        /// </summary>
        public static FieldMetaData FindObjectField(this TableMetaData table, string name)
        {
            FieldMetaData field;
            table.Fields.TryGetValue(name, out field);
            return field;
        }

        /// <summary>
        /// Finds a field in the specified table metadata object by name.
        /// </summary>
        /// <param name="table">Table metadata object containing the field.</param>
        /// <param name="name">Name of the field to find.</param>
        /// <returns>FieldMetaData instance if the field is found; null otherwise.</returns>
        public static IFieldMetaData FindObjectField(this ITableMetaData table, string name)
        {
            // Uses the same TryGetValue pattern as the writable overload: an absent name yields
            // null.
            IFieldMetaData field;
            table.Fields.TryGetValue(name, out field);
            return field;
        }

        /// <summary>
        /// Tries to find a field matching <paramref name="fieldName"/> in <paramref name="tableMeta"/>
        /// or any of its member types.
        /// </summary>
        /// <param name="tableMeta"></param>
        /// <param name="fieldName"></param>
        /// <param name="foundInType">The table meta object containing the field, if found.</param>
        /// <returns>Table meta object containing the field if found</returns>
        public static bool TryFindFieldInTypeHierarchy(this ITableMetaData tableMeta, string fieldName,
            ISessionContext sessionContext, out ITableMetaData foundInType)
        {
            // The out value is cleared first so every early return leaves it null.
            foundInType = null;
            if (tableMeta == null || fieldName == null)
                return false;

            IFieldMetaData fieldMeta;
            // A direct hit ends the search. Simple and derived tables have no member types to
            // search, so a miss there also stops here with a null result.
            if (tableMeta.Fields.TryGetValue(fieldName, out fieldMeta)
                || tableMeta.ObjectType == ObjectType.Simple
                || tableMeta.IsDerivedType())
            {
                // fieldMeta is null only when the TryGetValue above failed, so a Simple or derived
                // table that lacks the field reports not found.
                foundInType = fieldMeta != null ? tableMeta : null;
            }
            else
            {
                // Search all member types
                foundInType = (tableMeta.GetDerivedTypes(sessionContext) ?? Enumerable.Empty<ITableMetaData>()).FirstOrDefault(t => t.Fields.TryGetValue(fieldName, out fieldMeta));
            }
            // True exactly when some table in the searched set holds the field.
            return foundInType != null;
        }

        /// <summary>
        /// Finds the field that has an annotation of type <paramref name="annotationKind"/> in the given table metadata.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="annotationKind"></param>
        /// <returns></returns>
        public static IFieldMetaData FindAnnotatedField(this ITableMetaData table, FieldAnnotationKind annotationKind)
        {
            // Annotation dictionaries are keyed by the enum member's name, so the kind is turned
            // into its string form once before the scan.
            string sKind = annotationKind.ToString();
            // Returns the first annotated field in the Fields dictionary's enumeration order. When
            // several fields carry the same annotation, that order decides which one wins.
            return
                (from f in table.Fields.Select(p => p.Value)
                 where f.Annotations != null && f.Annotations.ContainsKey(sKind)
                 select f).FirstOrDefault();
        }

        /// <summary>
        /// Returns the display field metadata for the given table. This is the field of the table that
        /// is used to display the record of the table (usually for selection from a drop lists or navigation windows).
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static IFieldMetaData GetDisplayField(this ITableMetaData table)
        {
            IFieldMetaData fld;

            // A null or empty DisplayFieldRef, or one that names no existing field, both yield
            // null rather than an exception.
            if (string.IsNullOrEmpty(table.DisplayFieldRef) || !table.Fields.TryGetValue(table.DisplayFieldRef, out fld))
                return null;

            return fld;
        }

        /// <summary>
        /// Returns the primary key field for the given table.
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static IFieldMetaData GetPrimaryKey(this ITableMetaData table)
        {
            IFieldMetaData fld;

            // Same rule as GetDisplayField: a missing or dangling PrimaryKeyFieldRef gives null.
            if (string.IsNullOrEmpty(table.PrimaryKeyFieldRef) || !table.Fields.TryGetValue(table.PrimaryKeyFieldRef, out fld))
                return null;

            return fld;
        }

        /// <summary>
        /// Returns all the field metadata objects for the given group base table, with all the field metadata of all its group subtypes
        /// if the given table is a group base table.
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static Dictionary<string, IFieldMetaData> GetAllGroupFields(this ITableMetaData table, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // Copies the table's own fields into a new dictionary so that adding subtype fields
            // never touches the metadata's Fields collection.
            var result = table.Fields.ToDictionary((fld) => fld.Key, (fld) => fld.Value);
            // Only a group base gathers subtype fields; any other object type gets just a copy of
            // its own fields.
            if (table.IsGroupBase())
            {
                foreach (ITableMetaData subtype in table.GetDerivedTypes(sessionContext, outerConnection))
                {
                    foreach (var fld in subtype.Fields)
                    {
                        // The base's definition of a name wins over a subtype's. Among subtypes,
                        // the first one enumerated that defines a name supplies its metadata.
                        if (!result.ContainsKey(fld.Key))
                            result.Add(fld.Key, fld.Value);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a list of group member metadata that define the specified field
        /// </summary>
        /// <param name="table"></param>
        /// <param name="fieldName"></param>
        /// <param name="sessionContext"></param>
        /// <param name="outerConnection"></param>
        /// <returns></returns>
        public static List<string> GetGroupMembersForField(this ITableMetaData table,
            string fieldName, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // Non-group-base tables get an empty list rather than null, so callers can enumerate
            // the result directly.
            if (!table.IsGroupBase())
                return new List<string>();

            // Collects the SubtypeName, not the TableRef, of each member whose own Fields contain
            // the name. Members are those sharing the base's TableName.
            return
                (from sub in table.GetDerivedTypes(sessionContext, outerConnection)
                 where sub.Fields.ContainsKey(fieldName)
                 select sub.SubtypeName)
                .ToList();
        }

        /// <summary>
        /// Tries to find a relationship that connects the given table with the related table.
        /// </summary>
        /// <param name="tableMeta"></param>
        /// <param name="relatedTableMeta"></param>
        /// <param name="relationshipTag"></param>
        /// <returns></returns>
        public static IRelationshipMetaData FindRelationship(this ITableMetaData tableMeta,
            ISessionContext context, ITableMetaData relatedTableMeta, string relationshipTag,
            IConnection outerConnection = null)
        {
            IRelationshipMetaData result;
            // When no connection is supplied, one is opened here and closed in the finally block.
            // A caller-supplied connection is left open.
            IConnection connection = outerConnection ?? new Connection(context);

            try
            {
                // Search scope: a derived table may also look through its base types, and a base
                // table through its derived types. A table that is neither gets None and is only
                // checked directly.
                RelationshipSearchScope searchScope =
                    tableMeta.IsDerivedType() ? RelationshipSearchScope.BaseTypes :
                    (tableMeta.IsBaseType() ? RelationshipSearchScope.DerivedTypes : RelationshipSearchScope.None);
                // The related side adds its own direction. A related subtype or contract lets the
                // search try its base types, and a related base lets it try its derived types.
                if (relatedTableMeta.IsDerivedType())
                    searchScope |= RelationshipSearchScope.RelatedBaseTypes;
                else if (relatedTableMeta.IsBaseType())
                    searchScope |= RelationshipSearchScope.RelatedDerivedTypes;

                // First pass with the caller's tag. FindRelationshipInternal matches the key
                // "<relatedRef>.<tag>" ignoring case, then walks the scoped hierarchy.
                result = tableMeta.FindRelationshipInternal(context, relatedTableMeta, relationshipTag, searchScope, connection);
                if (result != null)
                    return result;

                // Try searching with the empty relationship tag
                result = tableMeta.FindRelationshipInternal(context, relatedTableMeta, string.Empty,
                    searchScope | RelationshipSearchScope.EmptyTagHeuristic, connection);
                // A heuristic hit is returned but logged as a warning naming both tags and both
                // tables, so a tag mismatch shows up in the logs.
                if (result != null)
                    _logger.LogWarn("DAT-LYR-001170", SubSystemID.DATALAYER, SessionLoggingContext.Get(context),
                        string.Format(
                            "Found a relationship with tag '{0}' and designer name {1} via tag heuristic "
                            + "when looking for a relationship from {2} to {3} with tag '{4}'.",
                            !String.IsNullOrEmpty(result.Tag) ? result.Tag : "<empty>",
                            result.DesignerName, tableMeta.DesignerName, relatedTableMeta.DesignerName,
                            !String.IsNullOrEmpty(relationshipTag) ? relationshipTag : "<empty>"), null);
            }
            finally
            {
                // Only the connection opened by this method is closed. Closing an outer connection
                // would break the caller's later use of it.
                if (outerConnection == null)
                    connection.Close();
            }
            return result;
        }

        public static IRelationshipMetaData FindRelationship(this ITableMetaData tableMeta,
            ISessionContext context, string relatedTableRef, IConnection outerConnection = null)
        {
            // Loads the related metadata by reference and delegates to the tag-less overload.
            ITableMetaData relatedTableMeta = Meta.Readonly.Get<ITableMetaData>(relatedTableRef, context, outerConnection);
            return tableMeta.FindRelationship(context, relatedTableMeta, outerConnection);
        }

        public static IRelationshipMetaData FindRelationship(this ITableMetaData tableMeta,
            ISessionContext context, ITableMetaData relatedTableMeta, IConnection outerConnection = null)
        {
            // Passes a null tag. The key prefix then becomes "<relatedRef>." because concatenating
            // null yields an empty string, and the empty-tag retry in FindRelationshipMatches is
            // allowed.
            var matches = tableMeta.FindRelationshipMatches(context, relatedTableMeta, null, outerConnection);
            // Only the first match is used. With several candidates the winner is whichever the
            // ordered search yields first: the direct key before the heuristic, then related
            // bases, own bases, related derived and own derived types.
            if (matches.Any())
                return matches.First().RelationshipMeta;

            return null;
        }

        internal static IList<RelationshipMatchResult> FindRelationshipMatches(this ITableMetaData tableMeta,
            ISessionContext context, ITableMetaData relatedTableMeta, string relationshipTag,
            IConnection outerConnection = null)
        {
            // Same scope rules as FindRelationship, but applied to the iterator-based search that
            // can return more than one match.
            RelationshipSearchScope searchScope =
                tableMeta.IsDerivedType() ? RelationshipSearchScope.BaseTypes :
                (tableMeta.IsBaseType() ? RelationshipSearchScope.DerivedTypes : RelationshipSearchScope.None);
            if (relatedTableMeta.IsDerivedType())
                searchScope |= RelationshipSearchScope.RelatedBaseTypes;
            else if (relatedTableMeta.IsBaseType())
                searchScope |= RelationshipSearchScope.RelatedDerivedTypes;

            // ToList drains the lazy iterator, so the hierarchy walk and its metadata loads all
            // happen here.
            var result = tableMeta.FindRelationshipMatchesInternal(context, relatedTableMeta,
                relationshipTag, searchScope, outerConnection).ToList();

            // Try using the empty relationship tag if allowed
            if (result.IsNullOrEmpty() && string.IsNullOrEmpty(relationshipTag))
                result = tableMeta.FindRelationshipMatchesInternal(context, relatedTableMeta,
                    string.Empty, searchScope | RelationshipSearchScope.EmptyTagHeuristic, outerConnection).ToList();

            return result;
        }

        /// <summary>
        /// Returns a list of all the relationships from the specified table having foreign key fkField.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="context"></param>
        /// <param name="relatedObjectTableRef"></param>
        /// <param name="fkField"></param>
        /// <param name="outerConnection"></param>
        /// <returns></returns>
        public static List<IRelationshipMetaData> FindRelationshipsByForeignKey(this ITableMetaData table,
            ISessionContext context, string relatedObjectTableRef, string fkField, IConnection outerConnection = null)
        {
            // Resolves the related table by reference and forwards to the metadata overload with
            // the same connection.
            ITableMetaData relatedObject = Meta.Readonly.Get<ITableMetaData>(relatedObjectTableRef, context, outerConnection);
            return table.FindRelationshipsByForeignKey(context, relatedObject, fkField, outerConnection);
        }

        /// <summary>
        /// Returns the relationship using field <paramref name="fkField"/> from table <paramref name="tableMeta"/>
        /// to table <paramref name="relatedObjectTableRef"/> if any; null otherwise.
        /// </summary>
        /// <param name="tableMeta"></param>
        /// <param name="context"></param>
        /// <param name="relatedObjectTableRef"></param>
        /// <param name="fkField"></param>
        /// <param name="outerConnection"></param>
        /// <returns></returns>
        public static IRelationshipMetaData FindRelationshipByForeignKey(this ITableMetaData tableMeta,
            ISessionContext context, string relatedObjectTableRef, string fkField, IConnection outerConnection = null)
        {
            // Resolves the related table by reference and forwards to the metadata overload, so
            // both overloads use the same matching rule.
            var relatedObject = Meta.Readonly.Get<ITableMetaData>(relatedObjectTableRef, context, outerConnection);
            return tableMeta.FindRelationshipByForeignKey(context, relatedObject, fkField, outerConnection);
        }

        /// <summary>
        /// Returns the relationship using field <paramref name="fkField"/> from table <paramref name="tableMeta"/>
        /// to table <paramref name="relatedTableMeta"/> if any; null otherwise.
        /// </summary>
        /// <param name="tableMeta"></param>
        /// <param name="context"></param>
        /// <param name="relatedTableMeta"></param>
        /// <param name="fkField"></param>
        /// <param name="outerConnection"></param>
        /// <returns></returns>
        public static IRelationshipMetaData FindRelationshipByForeignKey(this ITableMetaData tableMeta,
            ISessionContext context, ITableMetaData relatedTableMeta, string fkField, IConnection outerConnection = null)
        {
            // A relationship matches when it has a foreign key on exactly fkField and its key's
            // table part refers to the related table. Is allows a group base to match its
            // subtypes' references and a contract to match its composite contracts.
            bool MatchesWith(KeyValuePair<string, IRelationshipMetaData> r)
            {
                return
                    r.Value.ForeignKey != null
                    && r.Value.ForeignKey.FKField == fkField
                    && relatedTableMeta.Is(TableRefFromRelationshipKey(r.Key));
            }

            // Searches own relationships first, then those inherited through
            // GetFirstMatchingRelationship, and returns the first match or null.
            return tableMeta.GetFirstMatchingRelationship(context, MatchesWith, outerConnection);
        }

        /// <summary>
        /// Returns a list of all the relationships involving the specified table and using field fkField.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="context"></param>
        /// <param name="relatedObject"></param>
        /// <param name="fkField"></param>
        /// <param name="outerConnection"></param>
        /// <returns></returns>
        public static List<IRelationshipMetaData> FindRelationshipsByForeignKey(this ITableMetaData table,
            ISessionContext context, ITableMetaData relatedObject, string fkField, IConnection outerConnection = null)
        {
            // Context is checked up front because GetAllRelationships needs it to load base,
            // contract or implementor metadata.
            if (context == null)
                throw new ArgumentNullException("context");

            // Uses GetAllRelationships, so inherited relationships are included. The second branch
            // covers self-referencing relationships. When this table is the related one, a foreign
            // key written as "(other)Parent" matches fkField "Parent" once the "(other)" marker is
            // removed.
            var relationships =
                from r in table.GetAllRelationships(context, outerConnection)
                where
                    r.Value.ForeignKey != null
                    && ((r.Value.ForeignKey.FKField == fkField && relatedObject.Is(TableRefFromRelationshipKey(r.Key)))
                    || (table.Is(relatedObject.TableRef) && r.Value.ForeignKey.FKField.Replace("(other)", "") == fkField))
                select r.Value;

            return relationships.ToList();
        }


        public static bool FindRelationshipByDesignerName(this ISessionContext sessionContext,
            string tableRef, string designerName, out string relatedTableRef, out string relationshipTag)
        {
            // The table must exist. An unknown reference throws DataLayerException instead of
            // returning false.
            ITableMetaData tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            if (tableMeta == null)
                throw new DataLayerException(S._E("Business object definition '{0}' is not found.", tableRef));

            // Both outputs start as null so the false return leaves them defined.
            relatedTableRef = null;
            relationshipTag = null;
            string relationshipKey;
            if (tableMeta.FindRelationshipByDesignerName(sessionContext, designerName, out relationshipKey) == null)
                return false;

            // Splits the found key. For "CAT#Dog.Owner" the table ref is "CAT#Dog" and the tag is
            // "Owner".
            relatedTableRef = relationshipKey.TableRefFromRelationshipKey();
            relationshipTag = relationshipKey.RelationshipTagFromRelationshipKey();
            return true;
        }

        /// <summary>
        /// Non-extension variant that returns the relationship object itself and takes an optional
        /// connection, which it passes on to the metadata lookups.
        /// </summary>
        public static bool FindRelationshipByDesignerName(ISessionContext sessionContext,
            string tableRef, string designerName, out string relatedTableRef, out IRelationshipMetaData relationship,
            IConnection outerConnection = null)
        {
            ITableMetaData tableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext, outerConnection);
            if (tableMeta == null)
                throw new DataLayerException(S._E("Business object definition '{0}' is not found.", tableRef));

            // Cleared before the search so a false return leaves no stale value.
            relatedTableRef = null;
            string relationshipKey;
            relationship = tableMeta.FindRelationshipByDesignerName(sessionContext, designerName, out relationshipKey, outerConnection);
            if (relationship == null)
                return false;

            // The related table ref is the part of the found key before the first '.'.
            relatedTableRef = relationshipKey.TableRefFromRelationshipKey();
            return true;
        }

        public static IRelationshipMetaData FindRelationshipByDesignerName(this ITableMetaData tableMeta,
            ISessionContext context, string designerName, out string relKey,
            IConnection outerConnection = null)
        {
            // Designer names are compared ignoring case. The first matching key in dictionary
            // order is taken.
            relKey = tableMeta.Relationships.Where(p => string.Equals(p.Value.DesignerName, designerName, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Key)
                .FirstOrDefault();

            // relKey, when set, is a key of this table's own Relationships, so the indexer cannot
            // miss.
            if (relKey != null)
                return tableMeta.Relationships[relKey];
            else
            {
                // Only subtypes and contracts inherit relationships. Base types are tried in
                // GetBaseTypes order, and relKey then names the key in the base table that held
                // the match.
                if (tableMeta.IsDerivedType())
                {
                    foreach (var baseTableMeta in tableMeta.GetBaseTypes(context, outerConnection))
                    {
                        relKey = baseTableMeta.Relationships.Where(p => string.Equals(p.Value.DesignerName, designerName, StringComparison.OrdinalIgnoreCase))
                            .Select(p => p.Key)
                            .FirstOrDefault();
                        if (relKey != null)
                            return baseTableMeta.Relationships[relKey];
                    }
                }
            }
            // When nothing matches, relKey is null, being either the first FirstOrDefault result
            // or the last base-type result.
            return null;
        }

        public static IRelationshipMetaData FindRelationshipByRelatedFieldReference(this ITableMetaData tableMeta,
            ISessionContext context, RelatedFieldReference relatedFieldRef, out string relKey)
        {
            // relKey stays null on every path that finds nothing.
            relKey = null;
            // Already loaded metadata on the reference is preferred. Otherwise it is fetched by
            // TableRef.
            var relatedMeta = relatedFieldRef.TableMetadata ?? Meta.Readonly.Get<ITableMetaData>(relatedFieldRef.TableRef, context);
            // Two strategies are used. A link field name picks the relationship through its
            // foreign key field. Without one, a relationship tag is looked up through
            // FindRelationship.
            if (relatedFieldRef.LinkFieldName != null)
            {
                // Find relationship via link field
                IFieldMetaData fieldMeta;
                // The link field must exist on this table, carry Link data, and point at the
                // related table, otherwise no search runs and null is returned.
                if (tableMeta.Fields.TryGetValue(relatedFieldRef.LinkFieldName, out fieldMeta)
                    && fieldMeta.Link != null && relatedMeta.Is(fieldMeta.Link.LinkTableRef))
                {
                    // A candidate relationship must target the related table and have a foreign
                    // key. Its FK field must either be a field whose complex field name is the
                    // link field, or be the id or category component of that link field. For
                    // example, an FK field equal to a link's LinkIdFieldRef is traced by
                    // TryFindLinkField back to that link field's name.
                    relKey = tableMeta.Relationships.Where(r => relatedMeta.Is(r.Key.TableRefFromRelationshipKey()) && r.Value.ForeignKey != null
                        && ((tableMeta.Fields.TryGetValue(r.Value.ForeignKey.FKField, out fieldMeta) && fieldMeta.ComplexFieldName() == relatedFieldRef.LinkFieldName)
                            || (TryFindLinkField(tableMeta, r.Value.ForeignKey.FKField, out fieldMeta) && fieldMeta.FieldName == relatedFieldRef.LinkFieldName)))
                        .Select(r => r.Key)
                        .FirstOrDefault();
                    // A hit in this table's own relationships returns at once. Otherwise derived
                    // tables retry the same test against each base type's relationships and
                    // fields.
                    if (relKey != null)
                        return tableMeta.Relationships[relKey];
                    else
                    {
                        if (tableMeta.IsDerivedType())
                        {
                            foreach (var baseMeta in tableMeta.GetBaseTypes(context))
                            {
                                // Same predicate as above, but both the relationship list and the
                                // field lookups use the base table, since the FK field is defined
                                // there.
                                relKey = baseMeta.Relationships.Where(r => relatedMeta.Is(r.Key.TableRefFromRelationshipKey()) && r.Value.ForeignKey != null
                                    && ((baseMeta.Fields.TryGetValue(r.Value.ForeignKey.FKField, out fieldMeta) && fieldMeta.ComplexFieldName() == relatedFieldRef.LinkFieldName)
                                        || (TryFindLinkField(baseMeta, r.Value.ForeignKey.FKField, out fieldMeta) && fieldMeta.FieldName == relatedFieldRef.LinkFieldName)))
                                    .Select(r => r.Key)
                                    .FirstOrDefault();
                                if (relKey != null)
                                    return baseMeta.Relationships[relKey];
                            }
                        }
                    }
                }
            }
            else if (relatedFieldRef.RelationshipTag != null)
            {
                //If related field reference has no link field but relationship tag, search for a relationship with the specified tag
                var rel = tableMeta.FindRelationship(context, relatedMeta, relatedFieldRef.RelationshipTag);
                // The key is built from the reference's TableRef and tag, not read from the
                // Relationships dictionary.
                if (rel != null)
                    relKey = relatedFieldRef.TableRef + "." + relatedFieldRef.RelationshipTag;
                return rel;
            }

            return null;
        }

        private static bool TryFindLinkField(this ITableMetaData tableMeta, string componentFieldName, out IFieldMetaData linkFieldMeta)
        {
            // Finds the link field whose id or category component is the given field, so a
            // relationship's foreign key can be traced to the link field it belongs to.
            linkFieldMeta = tableMeta.Fields.Values.FirstOrDefault(
                f => f.Link != null && ((f.Link.LinkIdFieldRef == componentFieldName) || (f.Link.LinkCategoryFieldRef == componentFieldName)));
            return linkFieldMeta != null;
        }

        /// <summary>
        /// Returns the relationship from <paramref name="table"/> to its child or grand child <paramref name="childOrGrandChildTableRef"/>.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="childOrGrandChildTableRef"></param>
        /// <param name="childRelationshipTag"></param>
        /// <returns></returns>
        public static IRelationshipMetaData FindChildRelationship(this ITableMetaData table, string childOrGrandChildTableRef,
            string childRelationshipTag, ISessionContext sessionContext)
        {
            // By default the relationship is searched from this table. A qualified child reference
            // moves the search to another table.
            ITableMetaData parentMeta = table;
            string parentRelationshipKey;
            // TryParseIdentifier may rewrite childOrGrandChildTableRef through ref, leaving only
            // the child part, and hands back a relationship key of this table that leads to the
            // intermediate table.
            if (RelatedTableSpecifier.TryParseIdentifier(ref childOrGrandChildTableRef, out parentRelationshipKey))
            {
                // The intermediate relationship must be one of this table's own relationships.
                // Inherited relationships are not considered here.
                if (!table.Relationships.ContainsKey(parentRelationshipKey))
                    throw new ArgumentException("Relation '" + parentRelationshipKey + "' not found.");

                // The table part of that relationship key becomes the table the final relationship
                // is searched from.
                string grandparentTableRef = TableRefFromRelationshipKey(parentRelationshipKey);
                parentMeta = Meta.Readonly.Get<ITableMetaData>(grandparentTableRef, sessionContext);
            }
            // A missing child table throws instead of returning null.
            var childMeta = Meta.Readonly.Get<ITableMetaData>(childOrGrandChildTableRef, sessionContext);
            if (childMeta == null)
                throw new Exception(S._S("TableRef {0} was not found.", childOrGrandChildTableRef));
            // The tag is passed as given, so FindRelationship's empty-tag heuristic fallback also
            // applies here.
            return parentMeta.FindRelationship(sessionContext, childMeta, childRelationshipTag);
        }

        public static IReadOnlyDictionary<string, IRelationshipMetaData> GetAllRelationships(this ITableMetaData tableMeta,
            ISessionContext context, IConnection outerConnection = null)
        {
            // Derived tables merge inherited relationships into a copy of their own. Own entries
            // take precedence because inherited ones are added only for keys not yet present.
            if (tableMeta.IsDerivedType())
            {
                //start with this tables relationships
                Dictionary<string, IRelationshipMetaData> relationships = new ReadOnlyDictionary<string, IRelationshipMetaData>(tableMeta.Relationships.ToDictionary(
                    p => p.Key,
                    p => p.Value));

                switch (tableMeta.ObjectType)
                {
                    // A group subtype inherits from its group base, addressed by TableName plus
                    // '#'.
                    case ObjectType.GroupSubType:
                        //add the base type relationships
                        var baseType = Meta.Readonly.Get<ITableMetaData>(tableMeta.GetRootTableRef(), context, outerConnection);
                        foreach (var r in baseType.Relationships.Where(kvp => !relationships.ContainsKey(kvp.Key)))
                            relationships.Add(r.Key, r.Value);
                        break;
                    // The ContainsKey filter runs lazily while entries are added. A key present in
                    // several contracts is therefore taken from the first contract listed, and
                    // later duplicates are skipped instead of making Add throw.
                    case ObjectType.Contract:
                        //add ancestor relationships as defined by contracts
                        foreach (var r in tableMeta.CompositeContracts.SelectMany(ct => Meta.Readonly.Get<ITableMetaData>(ct, context, outerConnection).Relationships.Where(kvp => !relationships.ContainsKey(kvp.Key))))
                            relationships.Add(r.Key, r.Value);
                        break;
                }
                return relationships;
            }
            // base record, composite contract
            if (tableMeta.ObjectType == ObjectType.CompositeContract)
            {
                //start with this tables relationships
                Dictionary<string, IRelationshipMetaData> relationships = new ReadOnlyDictionary<string, IRelationshipMetaData>(tableMeta.Relationships.ToDictionary(
                    p => p.Key,
                    p => p.Value));

                //add contract metadata
                var compositeContractTableRefs = tableMeta.GetCompositeContractImplementorTableRefs(context);
                //add contract relationships
                foreach (var r in compositeContractTableRefs.SelectMany(ct => Meta.Readonly.Get<ITableMetaData>(ct, context, outerConnection).Relationships.Where(kvp => !relationships.ContainsKey(kvp.Key))))
                    relationships.Add(r.Key, r.Value);

                return relationships;
            }

            // Other object types, including group bases, get their own Relationships instance
            // returned directly rather than copied.
            return tableMeta.Relationships;
        }

        public static IRelationshipMetaData GetFirstMatchingRelationship(this ITableMetaData tableMeta,
            ISessionContext context, Func<KeyValuePair<string, IRelationshipMetaData>, bool> predicateExpression,
            IConnection outerConnection = null)
        {
            // A KeyValuePair is a struct, so FirstOrDefault returns one with a null Key when
            // nothing matches. The null Key check is how a miss is detected.
            var r = tableMeta.Relationships.FirstOrDefault(predicateExpression);
            if (r.Key != null)
                return r.Value;
            else
            {
                // The fallback order follows GetAllRelationships. A group subtype looks in its
                // group base. A contract looks in each composite contract in list order. A
                // composite contract looks in each implementor. A group base or Simple table
                // returns null after its own miss.
                if (tableMeta.IsDerivedType())
                {
                    if (tableMeta.ObjectType == ObjectType.GroupSubType)
                    {
                        //add the base type relationships
                        var baseType = Meta.Readonly.Get<ITableMetaData>(tableMeta.GetRootTableRef(), context, outerConnection);
                        r = baseType.Relationships.FirstOrDefault(predicateExpression);
                        if (r.Key != null)
                            return r.Value;
                    }
                    else if (tableMeta.ObjectType == ObjectType.Contract)
                    {
                        //add ancestor relationships as defined by contracts
                        foreach (var contracttableMeta in tableMeta.CompositeContracts
                            .Select(tableRef => Meta.Readonly.Get<ITableMetaData>(tableRef, context, outerConnection)))
                        {

                            r = contracttableMeta.Relationships.FirstOrDefault(predicateExpression);
                            if (r.Key != null)
                                return r.Value;
                        }
                    }
                }
                else
                {
                    if (tableMeta.ObjectType == ObjectType.CompositeContract)
                    {
                        //add contract metadata
                        var compositeContracttableMetas = tableMeta.GetCompositeContractImplementorTableRefs(context)
                            .Select(tableRef => Meta.Readonly.Get<ITableMetaData>(tableRef, context, outerConnection));

                        //add contract relationships
                        foreach (var contracttableMeta in compositeContracttableMetas)
                        {
                            r = contracttableMeta.Relationships.FirstOrDefault(predicateExpression);
                            if (r.Key != null)
                                return r.Value;
                        }

                    }
                }
            }
            // Reached only when neither the table nor the related metadata searched for its object
            // type has a matching relationship.
            return null;
        }

        /// <summary>
        /// Returns the base table name ending with a '#' for the specified group subtype.
        /// Throws if the specified table is not a group subtype.
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static string GroupBaseTableRef(this TableMetaData table)
        {
            // Forwards to the interface overload so both share the subtype check.
            return GroupBaseTableRef((ITableMetaData)table);
        }

        /// <summary>
        /// Returns the base table name ending with a '#' for the specified group subtype.
        /// Throws if the specified table is not a group subtype.
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static string GroupBaseTableRef(this ITableMetaData table)
        {
            // The suffix rule only holds for group subtypes. Any other object type throws.
            if (table.ObjectType != ObjectType.GroupSubType)
                throw new ArgumentException(S._S("TableMetaData {0} is not a GroupSubType", table.TableRef));
            // For TableName "CAT" the group base reference is "CAT#".
            return table.TableName + "#";
        }

        /// <summary>
        /// Returns all the table references that the specified table belongs to. For example, a group
        /// subtype CAT belongs to table reference CAT and CAT#. Therefore, 'AllTableRefs' will return
        /// both CAT and CAT# for group subtype CAT. Similarly, for a composite contract RefApprovalBase
        /// (which belongs only to itself), AllTableRef will return RefApprovalBase#. The table references
        /// are ordered from most to least derived.
        /// </summary>
        /// <param name="tableMeta"></param>
        /// <returns></returns>
        public static IEnumerable<string> AllTableRefs(this ITableMetaData tableMeta)
        {
            // The order is the base references first and the table's own reference last. A group
            // subtype gives [base, own], and a contract gives its composite contracts followed by
            // its own reference.
            switch (tableMeta.ObjectType)
            {
                case ObjectType.Simple:
                case ObjectType.GroupBase:
                case ObjectType.CompositeContract:
                case ObjectType.CompositeView:
                    return new string[] { tableMeta.TableRef };

                case ObjectType.GroupSubType:
                    return new List<string>() { tableMeta.GroupBaseTableRef(), tableMeta.TableRef };

                case ObjectType.Contract:
                    // The collection initializer appends the own TableRef after copying the
                    // CompositeContracts list.
                    return new List<string>(tableMeta.CompositeContracts) { tableMeta.TableRef };

                default:
                    // Unlisted object types throw, so a new ObjectType must be added here before
                    // use.
                    throw new NotSupportedException("ObjectType." + tableMeta.ObjectType.ToString());
            }
        }

        /// <summary>
        /// Contracts and group subtypes are the inheriting kinds. Simple and CompositeView tables
        /// are neither derived nor base.
        /// </summary>
        public static bool IsDerivedType(this ITableMetaData tableMeta)
        {
            return tableMeta.ObjectType == ObjectType.Contract || tableMeta.ObjectType == ObjectType.GroupSubType;
        }

        /// <summary>
        /// Composite contracts and group bases are the kinds that have members. GetDerivedTypes
        /// returns members only for these.
        /// </summary>
        public static bool IsBaseType(this ITableMetaData tableMeta)
        {
            return tableMeta.ObjectType == ObjectType.CompositeContract
                || tableMeta.ObjectType == ObjectType.GroupBase;
        }

        [Obsolete("Use GetGroupBaseType or GetBaseTypes instead.")]
        public static ITableMetaData GetParentTable(this ITableMetaData table, ISessionContext context, IConnection connection = null)
        {
            // Non-subtypes get null rather than the exception GroupBaseTableRef would throw.
            if (table.ObjectType != ObjectType.GroupSubType)
                return null;

            return Meta.Readonly.Get<ITableMetaData>(table.GroupBaseTableRef(), context, connection);
        }

        public static ITableMetaData GetGroupBaseType(this ITableMetaData groupSubtypeTableMeta,
            ISessionContext context, IConnection connection = null)
        {
            // Returns null for non-subtypes, which GetAllRelatedTableInfo and
            // FieldIsInFullTextIndex rely on only after checking the object type themselves.
            if (groupSubtypeTableMeta.ObjectType != ObjectType.GroupSubType)
                return null;

            return Meta.Readonly.Get<ITableMetaData>(groupSubtypeTableMeta.GroupBaseTableRef(), context, connection);
        }

        public static TableMetaData GetGroupBaseTypeWritable(this ITableMetaData groupSubtypeTableMeta,
            ISessionContext context, IConnection connection = null)
        {
            // Same as GetGroupBaseType but loads writable metadata. GetOwnFieldsWritable uses this
            // to get the base fields to exclude.
            if (groupSubtypeTableMeta.ObjectType != ObjectType.GroupSubType)
                return null;

            return Meta.Writable.Get<TableMetaData>(groupSubtypeTableMeta.GroupBaseTableRef(), context, connection);
        }

        public static IEnumerable<ITableMetaData> GetBaseTypes(this ITableMetaData tableMeta, ISessionContext context, IConnection outerConnection = null)
        {
            // Returns null rather than an empty sequence for non-derived tables, so callers must
            // check IsDerivedType first.
            if (!tableMeta.IsDerivedType())
                return null;
            else if (tableMeta.ObjectType == ObjectType.GroupSubType)
            {
                IEnumerable<ITableMetaData> result = new ITableMetaData[] { Meta.Readonly.Get<ITableMetaData>(tableMeta.GroupBaseTableRef(), context, outerConnection) };
                return result;
            }
            // For contracts the sequence is lazy: each enumeration loads metadata for every
            // composite contract reference again.
            return tableMeta.CompositeContracts.Select(c => Meta.Readonly.Get<ITableMetaData>(c, context, outerConnection));
        }

        public static IEnumerable<string> GetBaseTableRefs(this ITableMetaData tableMeta)
        {
            // Same null contract as GetBaseTypes, but returns references without loading metadata.
            if (!tableMeta.IsDerivedType())
                return null;
            else if (tableMeta.ObjectType == ObjectType.GroupSubType)
            {
                IReadOnlyList<string> result = new string[] { tableMeta.GroupBaseTableRef() };
                return result;
            }
            return tableMeta.CompositeContracts;
        }

        public static IEnumerable<ITableMetaData> GetDerivedTypes(this ITableMetaData tableMeta,
            ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // Returns null for anything other than GroupBase or CompositeContract.
            // TryFindFieldInTypeHierarchy and FilterSchemaIndexes guard against this.
            if (!tableMeta.IsBaseType())
                return null;

            if (tableMeta.ObjectType == ObjectType.GroupBase)
            {
                //GroupBase Type
                return Meta.Readonly.GetAll<ITableMetaData>(sessionContext, r =>
                    r.tf["t.TableName"] == tableMeta.TableName
                    && r.tf["t.TableRef"] != tableMeta.TableRef,
                    outerConnection);
            }
            // Composite contract members are its contract views, each loaded as read-only
            // metadata.
            return DataLayer.CompositeObjects.CompositeContractController.GetContractViews(tableMeta.TableRef, sessionContext, outerConnection).Select(v => Meta.Readonly.Get<ITableMetaData>(v, sessionContext, outerConnection));
        }

        public static ITableMetaData GetCompositeViewTableMetaByCompositeType(this ITableMetaData contractMeta, string compositeType, ISessionContext sessionContext)
        {
            // The result depends only on compositeType. For "Incident" this loads the metadata for
            // "Incident#".
            return Meta.Readonly.Get<ITableMetaData>(string.Concat(compositeType, "#"), sessionContext);
        }

        public static List<string> GetCompositeContractImplementorTableRefs(this ITableMetaData contractMeta, ISessionContext sessionContext)
        {
            return CompositeContractController.GetContractViews(contractMeta.TableRef, sessionContext);
        }

        public static ITableMetaData GetCompositeViewTableMetaByCompositeRecId(this ITableMetaData contractMeta, string recId, ISessionContext sessionContext)
        {
            // a table without the CompositeType column is no composite contract: its records have no composite view
            if (!contractMeta.Fields.ContainsKey("CompositeType"))
                return null;

            // Opens and disposes its own connection. No outer connection can be passed.
            using (var conn = new Connection(sessionContext))
            using (var query = new Query { Connection = conn })
            {
                query.AddTable(new QuerySyntax.Table(contractMeta.TableName, "c"));
                // The join maps the record's CompositeType value to the composite view reference
                // stored in the mapping table.
                query.AddJoin("c", new QuerySyntax.Table("Bradalin_CompositeContract_Mapping", "m"), r => r.tf["c.CompositeType"] == r.tf["m.CompositeType"]);
                // Top 1 limits the result to at most one row.
                query.Top = 1;

                query.AddField("m.CompositeViewRef");
                query.AddWhere(r => r.tf["c.RecId"] == recId);

                var type = query.Select(r => r.tf["m.CompositeViewRef"].FetchString()).SingleOrDefault();

                // No matching record or mapping yields null. Otherwise the view reference is
                // resolved to its metadata.
                return type != null ? Meta.Readonly.Get<ITableMetaData>(type, sessionContext) : null;
            }
        }

        public static string GetCompositeViewTypeByRecId(this ITableMetaData contractMeta, string recId, ISessionContext sessionContext)
        {
            // Reads the record's CompositeType column. A value "Incident" becomes the view
            // reference "Incident#".
            var compositeType = contractMeta.GetCompositeTypeByRecId(recId, sessionContext);
            // A missing record or an empty CompositeType gives null, not a lone "#".
            if (!string.IsNullOrEmpty(compositeType))
            {
                return compositeType + "#";
            }
            return null;
        }

        public static string GetCompositeTypeByRecId(this ITableMetaData contractMeta, string recId, ISessionContext sessionContext)
        {
            using (var conn = new Connection(sessionContext))
            using (var query = new Query { Connection = conn })
            {
                // Opens and disposes its own connection and queries the contract table's
                // CompositeType column by RecId.
                query.AddTable(new QuerySyntax.Table(contractMeta.TableName));

                query.AddField("CompositeType");
                query.AddWhere(r => r.tf["RecId"] == recId);

                return query.Select(r => r.tf["CompositeType"].FetchString()).SingleOrDefault();
            }
        }

        public static string GetGroupSubtypeByRecId(this ITableMetaData tableMeta, string recId, ISessionContext sessionContext)
        {
            // Opens and disposes its own connection. The subtype is read from the type selector
            // column of the shared table.
            using (var conn = new Connection(sessionContext))
            using (var query = new Query { Connection = conn })
            {
                query.AddTable(tableMeta.TableName);

                query.AddField(tableMeta.TypeSelectorFieldRef);
                // The record is located through the table's primary key column, compared with
                // recId.
                query.AddWhere(r => r.tf[tableMeta.PrimaryKeyFieldRef] == recId);

                // Appends the selector value to the base reference. For TableRef "CAT#" and
                // selector value "Dog" this gives "CAT#Dog". When no row is found, concatenating
                // null leaves just "CAT#".
                return tableMeta.TableRef + query.Select(r => r.tf[tableMeta.TypeSelectorFieldRef].FetchString()).SingleOrDefault();
            }
        }

        public static string GetConcreteTypeByRecId(this ITableMetaData baseMeta, string recId, ISessionContext sessionContext)
        {
            // Non-base tables are already concrete. Otherwise the record's stored type decides the
            // subtype or composite view.
            if (!baseMeta.IsBaseType())
            {
                return baseMeta.TableRef;
            }
            else if (baseMeta.ObjectType == ObjectType.CompositeContract)
            {
                return baseMeta.GetCompositeViewTypeByRecId(recId, sessionContext);
            }
            else
            {
                return baseMeta.GetGroupSubtypeByRecId(recId, sessionContext);
            }
        }

        public static List<string> GetCompositeConcreteTypeFieldNames(this ITableMetaData concreteMeta, IEnumerable<string> fieldNames, ITableMetaData contractMeta,
            out Dictionary<string, string> fieldAliasMap, out List<string> missingFields)
        {
            // Output lists and maps are created only when needed. Callers must expect null for
            // fieldAliasMap and missingFields when nothing was aliased or missing.
            List<string> concreteFieldNames = new List<string>();
            missingFields = null;
            fieldAliasMap = null;
            foreach (string fieldName in fieldNames)
            {
                IFieldMetaData fieldMeta;
                // Alias lookup runs only when the concrete type lacks the name and the contract
                // defines it. A name neither defines ends up in missingFields.
                if (!concreteMeta.Fields.TryGetValue(fieldName, out fieldMeta)
                    && contractMeta.Fields.ContainsKey(fieldName))
                {
                    //if field alias name is different then source field name then there is no direct mapping
                    fieldMeta = concreteMeta.Fields.Values.SingleOrDefault(
                        f => f.SourceFieldName == fieldName && f.SourceTableRef == contractMeta.TableRef);
                    // Records contract name to concrete name. For contract field "Status" mapped
                    // to concrete field "IncStatus" the entry is Status→IncStatus. A repeated name
                    // in fieldNames that needs an alias makes Dictionary.Add throw.
                    if (fieldMeta != null)
                        (fieldAliasMap ?? (fieldAliasMap = new Dictionary<string, string>())).Add(fieldName, fieldMeta.FieldName);
                }

                //keep track of missing fields when fieldmeta is not found even after SourceFieldName check
                if (fieldMeta != null)
                {
                    // Direct matches and aliased fields both contribute the concrete field name,
                    // keeping the order of fieldNames.
                    concreteFieldNames.Add(fieldMeta.FieldName);
                }
                else
                {
                    (missingFields ?? (missingFields = new List<string>())).Add(fieldName);
                }
            }
            return concreteFieldNames;
        }

        public static Dictionary<string, string> GetCompositeConcreteTypeMatchedFieldNamesPair(this ITableMetaData concreteMeta, IEnumerable<string> fieldNames, ITableMetaData contractMeta)
        {
            // Like GetCompositeConcreteTypeFieldNames, but returns requested-name to concrete-name
            // pairs, with direct matches mapping a name to itself. Names with no match are left
            // out instead of being reported.
            var fieldNamesPairs = new Dictionary<string, string>();
            foreach (string fieldName in fieldNames)
            {
                IFieldMetaData fieldMeta;
                if (!concreteMeta.Fields.TryGetValue(fieldName, out fieldMeta)
                    && contractMeta.Fields.ContainsKey(fieldName))
                {
                    //if field alias name is different then source field name then there is no direct mapping
                    fieldMeta = concreteMeta.Fields.Values.SingleOrDefault(
                        f => f.SourceFieldName == fieldName && f.SourceTableRef == contractMeta.TableRef);
                }

                if (fieldMeta != null)
                {
                    // Add throws if fieldNames repeats a name that resolved, since each requested
                    // name becomes a key.
                    fieldNamesPairs.Add(fieldName, fieldMeta.FieldName);
                }
            }
            return fieldNamesPairs;
        }

        public static string GetCompositeConcreteTypeFieldName(this ITableMetaData concreteMeta, string fieldName, ITableMetaData contractMeta)
        {
            // Direct match by FieldName first. Otherwise the name is resolved through
            // SourceFieldName only if the contract defines it.
            string cFieldName = concreteMeta.Fields.Values.Where(
                f => f.FieldName == fieldName).Select(f => f.FieldName).SingleOrDefault();
            if (cFieldName == null)
            {
                // Not a contract field either, so there is no mapping to follow.
                if (!contractMeta.Fields.ContainsKey(fieldName))
                    return null;
                else
                {
                    cFieldName = concreteMeta.Fields.Values.Where(
                        f => f.SourceFieldName == fieldName && f.SourceTableRef == contractMeta.TableRef)
                        .Select(f => f.FieldName)
                        .SingleOrDefault();
                }
            }
            // Returns null when no concrete field was sourced from the contract field.
            return cFieldName;
        }

        public static ITableMetaData GetCompositeTableMetaByFieldName(this ITableMetaData contractMeta, string fieldName, ISessionContext sessionContext)
        {
            // The contract's own fields are checked first. A miss on a composite contract moves to
            // its implementors, and a miss on any other type returns null.
            if (!contractMeta.Fields.ContainsKey(fieldName))
            {
                if (contractMeta.ObjectType != ObjectType.CompositeContract)
                    return null;

                //field could not be our of the contract cache then check all the composite types for the matching field
                return contractMeta.GetCompositeContractImplementorTableRefs(sessionContext)
                    .Select(t => Meta.Readonly.Get<ITableMetaData>(t, sessionContext)).FirstOrDefault<ITableMetaData>(m => m.Fields.ContainsKey(fieldName));
            }
            else
                return contractMeta;
        }

        public static List<string> GetRelatedFieldCompositeTypes(this ITableMetaData table, RelatedTableSpecifier relTableSpec, ISessionContext sessionContext)
        {
            string relationshipTag = relTableSpec.RelationshipTag;
            // With a link field, the tag comes from the foreign key relationship on that field
            // rather than from the specifier.
            if (relTableSpec.LinkFieldName != null)
            {
                IFieldMetaData linkFieldMeta;
                // An unknown link field throws instead of falling back to the specifier's tag.
                if (!table.Fields.TryGetValue(relTableSpec.LinkFieldName, out linkFieldMeta))
                    throw new ObjectQueryFieldNotFoundException(S._E(
                        "Link field {0} was not found in {1}.", relTableSpec.LinkFieldName, table.TableName));

                var foreignKeyRelationship = table.FindRelationshipsByForeignKey(
                    sessionContext, relTableSpec.TableMetadata, relTableSpec.LinkFieldName).FirstOrDefault();
                // The first relationship's tag is used. With none, the tag is empty so
                // FindRelationship's empty-tag heuristic can still match.
                relationshipTag = foreignKeyRelationship?.Tag ?? string.Empty;
            }
            var relatedTableMeta = Meta.Readonly.Get<ITableMetaData>(relTableSpec.TableRef, sessionContext);

            // The relationship found for the related table is asked for the composite types
            // reachable through it.
            return table.FindRelationship(sessionContext,
                relatedTableMeta, relationshipTag)
                .GetCompositeTypes(relTableSpec.TableRef, sessionContext);
        }

        public static Dictionary<string, string> GetRelatedTableRefs(this ITableMetaData table)
        {
            // Maps each relationship key to its table part. For "CAT#Dog.Owner" the value is
            // "CAT#Dog".
            return table.Relationships.Keys.ToDictionary(k => k, k => k.Split('.')[0]);
        }

        public static Dictionary<string, string> GetAllRelatedTableRefs(this ITableMetaData table, ISessionContext sessionContext)
        {
            var result = table.GetRelatedTableRefs();

            // Group subtypes add their base's entries, recursively through GetAllRelatedTableRefs.
            // Keys already present keep this table's value.
            if (table.ObjectType == ObjectType.GroupSubType)
            {
                var baseType = table.GetGroupBaseType(sessionContext);
                foreach (var kvp in baseType.GetAllRelatedTableRefs(sessionContext).Where(kvp => !result.ContainsKey(kvp.Key)))
                {
                    result.Add(kvp.Key, kvp.Value);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns information about all related (child, parent, grandchild, grand parent etc.) tables
        /// of given table, based on tables relationships.
        /// </summary>
        /// <param name="table"></param>
        /// <param name="sessionContext"></param>
        /// <returns></returns>
        public static List<RelatedTableInfo> GetAllRelatedTableInfo(this ITableMetaData table, ISessionContext sessionContext)
        {
            List<RelatedTableInfo> result = new List<RelatedTableInfo>();

            // Remembers the own relationship keys so the base's relationships with the same keys
            // are not listed twice.
            HashSet<string> visitedRelKeys = new HashSet<string>();
            foreach (var kvp in table.Relationships)
            {
                // Every key must contain '.'. The table part is everything before the first one.
                var periodIndex = kvp.Key.IndexOf('.');
                if (periodIndex == -1)
                    throw new Exception(S._S("malformed relationship key: table {0} relationship {1}", new[] { table.TableRef, kvp.Key }));
                var relatedTableRef = kvp.Key.Substring(0, periodIndex);
                // Each related table must resolve. A missing one throws with the table and key in
                // the message.
                var relatedTableMeta = Meta.Readonly.Get<ITableMetaData>(relatedTableRef, sessionContext);
                if (relatedTableMeta == null)
                    throw new Exception(S._S("related table {0} is not found. Table {1} relationship {2}", new[] { relatedTableRef, table.TableRef, kvp.Key }));
                visitedRelKeys.Add(kvp.Key);
                result.Add(new RelatedTableInfo { Table = relatedTableMeta, RelationshipTag = kvp.Value.Tag, RelationshipDisplayName = kvp.Value.DesignerName });
            }

            // Only group subtypes add inherited relationships. Contracts and composite contracts
            // get only their own.
            if (table.ObjectType == ObjectType.GroupSubType)
            {
                var baseType = GetGroupBaseType(table, sessionContext);
                foreach (var kvp in baseType.Relationships.Where(r => !visitedRelKeys.Contains(r.Key)))
                {
                    var periodIndex = kvp.Key.IndexOf('.');
                    if (periodIndex == -1)
                        throw new Exception(S._S("malformed relationship key: table {0} relationship {1}", new[] { table.TableRef, kvp.Key }));
                    var relatedTableRef = kvp.Key.Substring(0, periodIndex);
                    var relatedTableMeta = Meta.Readonly.Get<ITableMetaData>(relatedTableRef, sessionContext);
                    if (relatedTableMeta == null)
                        throw new Exception(S._S("related table {0} is not found. Table {1} relationship {2}", new[] { relatedTableRef, table.TableRef, kvp.Key }));
                    result.Add(new RelatedTableInfo { Table = relatedTableMeta, RelationshipTag = kvp.Value.Tag, RelationshipDisplayName = kvp.Value.DesignerName });
                }
            }
            return result;
        }

        public static bool ChildTableIsAuditingTable(this ITableMetaData table, ITableMetaData childTable)
        {
            // A child counts as the audit table when it has the Audit annotation or its TableName
            // equals the audit table name derived from this table's name.
            return (childTable.Annotations != null && childTable.Annotations.ContainsKey(TableAnnotationKind.Audit.ToString()))
                || AuditHistoryTableMetadata.GetAuditTableName(table.TableName) == childTable.TableName;
        }

        public static bool HasAnnotation(this ITableMetaData table, TableAnnotationKind kind)
        {
            // Annotations are keyed by the enum member's name, and a null Annotations dictionary
            // means no annotations.
            return table.Annotations != null && table.Annotations.ContainsKey(kind.ToString());
        }

        [Obsolete("Use either GetGroupBaseTableRef or GetRootTableRef.")]
        public static string GetGroupTableRef(this TableMetaData table)
        {
            // Obsolete alias that builds the group reference as TableName plus '#', the same rule
            // as GetRootTableRef.
            return table.TableName + "#";
        }

        [Obsolete("Use either GetGroupBaseTableRef or GetRootTableRef.")]
        public static string GetGroupTableRef(this ITableMetaData table)
        {
            return table.TableName + "#";
        }

        [Obsolete("Use either GetGroupBaseTableRef or GetRootTableRef.")]
        public static string GetGroupTableRef(this ITableMetaDataBrief table)
        {
            return table.TableName + "#";
        }

        public static string GetRootTableRef(this ITableMetaData table)
        {
            // Appends '#' regardless of object type, so for a Simple table the result need not
            // name existing metadata.
            return table.TableName + "#";
        }

        public static string GetRootTableRef(this TableMetaData table)
        {
            return table.TableName + "#";
        }

        public static ITableMetaData GetRootType(this ITableMetaData tableMeta, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // Loads metadata for TableName plus '#'. No object type check is made first.
            return Meta.Readonly.Get<ITableMetaData>(tableMeta.GetRootTableRef(), sessionContext, outerConnection);
        }

        /// <summary>
        /// Translates a Category to a table ref
        /// </summary>
        /// <param name="category">The category that should be translated.</param>
        /// <returns>The corresponding table ref, or null if category was null.</returns>
        public static string TableRefFromCategory(this string category)
        {
            if (category == null) return null;
            // Every '.' becomes '#', otherwise '#' is appended. "Incident.Change" becomes
            // "Incident#Change" and "Incident" becomes "Incident#".
            return (category.Contains(".") ? category.Replace('.', '#') : category + "#");
        }

        public static string TableRefFromRelationshipKey(this string relKey)
        {
            // Returns the text before the first '.'. A string without '.' is returned unchanged.
            return relKey.Split('.')[0];
        }

        public static bool IsRelationshipKey(this string relKey)
        {
            // A relationship key needs a '#' after position 0 and a '.' somewhere after it.
            // "CAT#Dog.Owner" qualifies, while "CAT.Owner" and "#Dog.Owner" do not.
            var p = relKey.IndexOf('#');
            return (p > 0 && relKey.Substring(p + 1).Any(c => c == '.'));
        }

        public static string RelationshipTagFromRelationshipKey(this string relKey)
        {
            // Returns the text after the first '.'. Without a '.', IndexOf gives -1, so the whole
            // string is returned.
            return relKey.Substring(relKey.IndexOf('.') + 1);
        }

        public static string MakeRelationshipKey(this ITableMetaData table, string tableRef, string relationshipTag)
        {
            // Builds "<tableRef>.<tag>". The table argument is not used in the result.
            return string.Format("{0}.{1}", tableRef, relationshipTag);
        }

        /// <summary>
        /// Returns true if tableMeta and otherTableMeta are same record types.
        /// </summary>
        /// <param name="tableMeta"></param>
        /// <param name="otherTableMeta" />
        /// <returns></returns>
        public static bool IsSameType(this ITableMetaData tableMeta, ITableMetaData otherTableMeta)
        {
            // Either argument null gives false rather than throwing.
            if ((tableMeta == null) || (otherTableMeta == null))
                return false;
            else
                return tableMeta.TableRef == otherTableMeta.TableRef
                    || (tableMeta.TableName == otherTableMeta.TableName
                        && (tableMeta.IsGroupBase() || otherTableMeta.IsGroupBase()))
                    || (tableMeta.ObjectType == ObjectType.Contract
                        && otherTableMeta.ObjectType == ObjectType.CompositeContract
                        && DataLayer.CompositeObjects.CompositeContractController
                            .GetCompositeContracts(tableMeta).Any(c => c == otherTableMeta.TableRef))
                    || (otherTableMeta.ObjectType == ObjectType.Contract
                        && tableMeta.ObjectType == ObjectType.CompositeContract
                        && DataLayer.CompositeObjects.CompositeContractController
                            .GetCompositeContracts(otherTableMeta).Any(c => c == tableMeta.TableRef));
        }

        /// <summary>
        /// Returns true if table is base tableRef
        /// </summary>
        /// <param name="tableMeta"></param>
        /// <param name="baseTableRef"></param>
        /// <returns></returns>
        public static bool Is(this ITableMetaData tableMeta, string baseTableRef)
        {
            // A null table is never of any type.
            if (tableMeta == null)
                return false;
            else
                return tableMeta.TableRef.Equals(baseTableRef, StringComparison.OrdinalIgnoreCase) ||
                        (tableMeta.ObjectType == ObjectType.GroupSubType && tableMeta.GetRootTableRef().Equals(baseTableRef, StringComparison.OrdinalIgnoreCase)) ||
                        (tableMeta.ObjectType == ObjectType.GroupBase && baseTableRef.StartsWith(tableMeta.GetRootTableRef(), StringComparison.OrdinalIgnoreCase)) ||
                        (tableMeta.ObjectType == ObjectType.Contract && (DataLayer.CompositeObjects.CompositeContractController.GetCompositeContracts(tableMeta).Any(c => c.Equals(baseTableRef, StringComparison.OrdinalIgnoreCase))));
        }

        /// <summary>
        /// Returns true if table is base group table
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static bool IsGroupBase(this TableMetaData table)
        {
            // Writable-metadata variant of the interface check below.
            return table.ObjectType == ObjectType.GroupBase;
        }

        /// <summary>
        /// Returns true if table is base group table
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static bool IsGroupBase(this ITableMetaData table)
        {
            return table.ObjectType == ObjectType.GroupBase;
        }

        /// <summary>
        /// Returns true if table is a group member table
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static bool IsGroupMember(this TableMetaData table)
        {
            // Writable-metadata variant of the interface check below.
            return table.ObjectType == ObjectType.GroupSubType;
        }

        /// <summary>
        /// Returns true if table is a group member table
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static bool IsGroupMember(this ITableMetaData table)
        {
            return table.ObjectType == ObjectType.GroupSubType;
        }

        /// <summary>
        /// Returns true if objects in the table are auditable
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static bool IsAuditable(ITableMetaData table)
        {
            // Not an extension method: call it as TableExtension.IsAuditable(table). Composite
            // contracts and audit history tables themselves are not audited.
            return table.ObjectType != ObjectType.CompositeContract && !AuditHistoryTableMetadata.IsAuditTableName(table.TableRef);
        }

        public static bool IsSameDbTable(this ITableMetaData table, string otherTableRefOrName)
        {
            // Matches when the other string starts with this TableName and either ends there or
            // continues with '#'. For TableName "CAT", "CAT" and "CAT#Dog" match, while "CATX"
            // does not.
            return string.Compare(table.TableName, 0, otherTableRefOrName, 0, table.TableName.Length) == 0
                && (otherTableRefOrName.Length == table.TableName.Length || otherTableRefOrName[table.TableName.Length] == '#');
        }

        /// <summary>
        /// Mirrors a Rel2 relationship from the point of view of <paramref name="tableRefHere"/>
        /// Assumes that <paramref name="rel"/> represents view from table whose TableRef is other than the <paramref name="tableRefHere"/>
        /// </summary>
        /// <param name="tableRefHere"></param>
        /// <param name="rel"></param>
        /// <returns></returns>
        public static Rel2MetaData MirrorRel2(this string tableRefHere, Rel2MetaData rel)
        {
            // The mirror swaps the here and there names, cardinalities and required flags, and
            // inverts MasterHere. The table it points back to becomes tableRefHere. Designer name,
            // binding, tag and link table are kept as they are.
            Rel2MetaData mirrorRel = new Rel2MetaData
            {
                HereName = rel.ThereName,
                ThereName = rel.HereName,
                MasterHere = !rel.MasterHere,
                TableRefThere = tableRefHere,
                DesignerName = rel.DesignerName,
                System = rel.System,
                Binding = rel.Binding,
                R148RelTag = rel.R148RelTag,
                HereCardinality = rel.ThereCardinality,
                ThereCardinality = rel.HereCardinality,
                HereRequired = rel.ThereRequired,
                ThereRequired = rel.HereRequired,
                JoinCondition = rel.JoinCondition,
                LinkTable = rel.LinkTable,
                UpdateFields = rel.UpdateFields,
                IncludeObjectsFromFields = rel.IncludeObjectsFromFields
            };

            // Join condition field refs are rewritten so that plain refs gain the "(other)" prefix
            // and prefixed ones lose it, keeping them valid from the other side.
            if (mirrorRel.JoinCondition != null
                && mirrorRel.JoinCondition.Condition != null && mirrorRel.JoinCondition.Condition.FieldRefs != null)
            {
                //Mirror field refs for join condition
                var fieldRefs = mirrorRel.JoinCondition.Condition.FieldRefs
                    .Select(f => MirrorFieldRef(f))
                    .ToList();
                mirrorRel.JoinCondition.Condition.FieldRefs = fieldRefs;
            }

            if (mirrorRel.UpdateFields != null)
            {
                //Mirror field refs for update fields
                var clonedUpdateFields = rel.UpdateFields
                    .Select(u => new RelationshipUpdateFields
                    {
                        LeftField = MirrorFieldRef(u.LeftField),
                        RightField = MirrorFieldRef(u.RightField),
                        RightValue = u.RightValue,
                        PushValueOnlyWhenTargetEmpty = u.PushValueOnlyWhenTargetEmpty,
                        PreserveUserEdits = u.PreserveUserEdits
                    })
                    .ToList();
                mirrorRel.UpdateFields = clonedUpdateFields;
            }

            if (mirrorRel.IncludeObjectsFromFields != null)
            {
                //Mirror field refs for import fields
                var clonedImportFields = rel.IncludeObjectsFromFields
                    .Select(i => new IncludeObjectsFromField
                    {
                        Field = MirrorFieldRef(i.Field)
                    })
                    .ToList();
                mirrorRel.IncludeObjectsFromFields = clonedImportFields;
            }

            return mirrorRel;
        }

        public static IIndexMetaData FindObjectIndex(this ITableMetaData table, string name)
        {
            IIndexMetaData idx;
            // An absent index name leaves idx at its default, so the result is null.
            table.Indexes.TryGetValue(name, out idx);
            return idx;
        }

        public static Dictionary<string, IndexMetaData> GetIndexesFromDatabaseSchema(this ITableMetaData tableMeta,
            ISessionContext sessionContext, bool includeConstraints = true, bool filterBaseAndOtherMembersIndexes = true,
            IConnection outerConnection = null)
        {
            // A connection opened here is closed in the finally block. An outer one stays open for
            // the caller.
            IConnection connection = outerConnection ?? new Connection(sessionContext);
            try
            {
                var schemaIndexes = SchemaQuery.GetTableIndexes(connection, tableMeta.TableName, includeConstraints);
                // Group base and member tables share one database table, so filtering drops
                // indexes that metadata assigns to the base or to other members.
                if (filterBaseAndOtherMembersIndexes)
                    schemaIndexes = tableMeta.FilterSchemaIndexes(schemaIndexes, sessionContext, connection);

                // Each schema index is converted into metadata through DBMaintainOperations, keyed
                // by the schema's index name.
                return schemaIndexes
                    .ToDictionary(
                        i => i.Key,
                        i => DBMaintainOperations.CreateIndexMetaDataFromSchema(i.Value));
            }
            finally
            {
                if (outerConnection == null)
                    connection.Close();
            }
        }

        public static IEnumerable<IIndexMetaData> GetOwnIndexes(this ITableMetaData tableMeta, ISessionContext sessionContext)
        {
            switch (tableMeta.ObjectType)
            {
                case ObjectType.GroupBase:
                    // For a group base, an index belongs to it only if every field it uses is one
                    // of the base's own fields.
                    return tableMeta.Indexes.Values.Where(i =>
                        i.Fields.All(f => tableMeta.Fields.ContainsKey(f.FieldRef)));
                case ObjectType.GroupSubType:
                    // For a subtype, indexes also declared on the group base are inherited and
                    // excluded. The rest must use only fields the subtype defines.
                    var derivedIndexes = new HashSet<string>(tableMeta.GetGroupBaseType(sessionContext).Indexes.Keys);
                    return tableMeta.Indexes
                        .Where(p => !derivedIndexes.Contains(p.Key) && p.Value.Fields.All(f => tableMeta.Fields.ContainsKey(f.FieldRef)))
                        .Select(p => p.Value);
            }
            // Other object types own all their indexes.
            return tableMeta.Indexes.Values;
        }

        public static IEnumerable<SchemaIndexInfo> GetOwnSchemaIndexes(this ITableMetaData tableMeta, IEnumerable<SchemaIndexInfo> schemaIndexes, ISessionContext sessionContext)
        {
            switch (tableMeta.ObjectType)
            {
                case ObjectType.GroupBase:
                    // Mirrors GetOwnIndexes, but works on schema indexes, checking column names
                    // against the table's fields.
                    return schemaIndexes.Where(i =>
                        i.Columns.All(c => tableMeta.Fields.ContainsKey(c.Name)));
                case ObjectType.GroupSubType:
                    var derivedIndexes = new HashSet<string>(tableMeta.GetGroupBaseType(sessionContext).Indexes.Keys);
                    return schemaIndexes
                        .Where(i =>
                            !derivedIndexes.Contains(i.Name)
                            && i.Columns.All(c => tableMeta.Fields.ContainsKey(c.Name)));
            }
            return schemaIndexes;
        }

        public static Dictionary<string, FieldMetaData> GetOwnFieldsWritable(this TableMetaData tableMeta,
            ISessionContext sessionContext, IConnection outerConnection = null)
        {
            //get group base type and its contract fields
            TableMetaData baseMeta = tableMeta.GetGroupBaseTypeWritable(sessionContext, outerConnection);
            var baseFields = baseMeta != null ? baseMeta.Fields : new Dictionary<string, FieldMetaData>();
            var contractFields = new Dictionary<string, FieldMetaData>();
            // Fields of every composite contract are gathered, with keys deduplicated ignoring
            // case by the comparer below. A contract that cannot be loaded is skipped.
            foreach (string t in tableMeta.CompositeContracts ?? new List<string>())
            {
                TableMetaData contractMeta = Meta.Readonly.Get<TableMetaData>(t, sessionContext);
                if (contractMeta != null)
                    contractFields.AddRange(contractMeta.Fields.Except(contractFields, new InternalFieldMetaDataEqualityComparer()));
            }

            // A field is kept only if the group base does not declare it and it was not sourced
            // from a contract field, so the result holds the fields this table adds itself.
            return tableMeta.Fields
                .Where(f => !baseFields.ContainsKey(f.Key))
                .Where(f => f.Value.SourceFieldName == null || !contractFields.ContainsKey(f.Value.SourceFieldName))
                .ToDictionary(f => f.Key, f => f.Value);
        }

        /// <summary>
        /// Treats two field entries as equal when their keys match ignoring case, with a matching
        /// case-insensitive hash so Except groups them correctly.
        /// </summary>
        private class InternalFieldMetaDataEqualityComparer : IEqualityComparer<KeyValuePair<string, FieldMetaData>>
        {
            public bool Equals(KeyValuePair<string, FieldMetaData> x, KeyValuePair<string, FieldMetaData> y)
            {
                if (x.Equals(y))
                    return true;
                else
                    return string.Compare(x.Key, y.Key, StringComparison.OrdinalIgnoreCase) == 0;
            }

            public int GetHashCode(KeyValuePair<string, FieldMetaData> obj)
            {
                // A null key hashes to 0. Otherwise the hash uses the same ignore-case comparer as
                // Equals.
                return obj.Key == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Key);
            }
        }

        public static void SyncMetaWithSchemaIndexes(this ITableMetaData tableMeta, ISessionContext sessionContext,
            bool removeExtraIndexes = false, IConnection outerConnection = null)
        {
            // The cast requires the instance to be a writable TableMetaData. Any other
            // ITableMetaData implementation throws InvalidCastException.
            SyncMetaWithSchemaIndexes((TableMetaData)tableMeta, sessionContext, removeExtraIndexes, outerConnection);
        }

        public static void SyncMetaWithSchemaIndexes(this TableMetaData tableMeta, ISessionContext sessionContext,
            bool removeExtraIndexes = false, IConnection outerConnection = null)
        {
            // Compares three sources: the live schema, the metadata being edited, and the
            // previously stored metadata (oldMeta).
            var indexes = tableMeta.GetIndexesFromDatabaseSchema(sessionContext, outerConnection: outerConnection);
            var oldMeta = Meta.Readonly.Get<ITableMetaData>(tableMeta.TableRef, sessionContext);
            // Indexes present in both the schema and the edited metadata but differing from the
            // schema are overwritten with the schema version.
            foreach (string name in indexes.Keys.Where(k => tableMeta.Indexes.ContainsKey(k) && !indexes[k].Equals(tableMeta.Indexes[k])))
            {
                tableMeta.Indexes[name] = indexes[name];
            }

            if (oldMeta != null)
            {
                // A schema index is added only if neither the edited nor the stored metadata knows
                // it. An index in stored metadata but removed from the edited metadata is not
                // brought back.
                foreach (string name in indexes.Keys.Where(k => !tableMeta.Indexes.ContainsKey(k) && !oldMeta.Indexes.ContainsKey(k)))
                {
                    tableMeta.Indexes.Add(name, indexes[name]);
                }
            }
            else
            {
                // With no stored metadata, every schema index missing from the edited metadata is
                // added.
                foreach (string name in indexes.Keys.Where(k => !tableMeta.Indexes.ContainsKey(k)))
                {
                    tableMeta.Indexes.Add(name, indexes[name]);
                }
            }

            //remove extra indexes
            if (removeExtraIndexes && oldMeta != null)
            {
                // ToList copies the keys so that Remove can run during the loop. Only indexes the
                // stored metadata had that are gone from the schema are dropped. Indexes newly
                // added to the edited metadata survive.
                foreach (string index in tableMeta.Indexes.Keys.ToList<string>())
                {
                    if (oldMeta.Indexes.ContainsKey(index) && !indexes.ContainsKey(index))
                        tableMeta.Indexes.Remove(index);
                }
            }
        }

        public static void IncludeSchemaIndexes(this TableMetaData tableMeta, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // Same add rules as SyncMetaWithSchemaIndexes, without updating changed indexes or
            // removing any.
            var indexes = tableMeta.GetIndexesFromDatabaseSchema(sessionContext, outerConnection: outerConnection);
            var oldMeta = Meta.Readonly.Get<ITableMetaData>(tableMeta.TableRef, sessionContext);
            if (oldMeta != null)
            {
                foreach (string name in indexes.Keys.Where(k => !tableMeta.Indexes.ContainsKey(k) && !oldMeta.Indexes.ContainsKey(k)))
                {
                    tableMeta.Indexes.Add(name, indexes[name]);
                }
            }
            else
            {
                foreach (string name in indexes.Keys.Where(k => !tableMeta.Indexes.ContainsKey(k)))
                {
                    tableMeta.Indexes.Add(name, indexes[name]);
                }
            }
        }

        public static bool FieldIsInFullTextIndex(this ITableMetaData table, string fieldRef, ISessionContext sessionContext)
        {
            // The table's own full-text index is checked first. A group member also counts fields
            // covered by its group base's full-text index.
            if ((table.FullTextSearchIndex != null) && table.FullTextSearchIndex.Fields.ContainsKey(fieldRef))
                return true;
            if (table.IsGroupMember())
            {
                var groupBase = table.GetGroupBaseType(sessionContext);
                return groupBase != null && groupBase.FullTextSearchIndex != null && groupBase.FullTextSearchIndex.Fields.ContainsKey(fieldRef);
            }
            return false;
        }

        public static int GetIndexKeySize(this ITableMetaData tableMeta, string indexName, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // Uses the same connection ownership rule as GetIndexesFromDatabaseSchema: close only
            // what was opened here.
            IConnection connection = outerConnection ?? new Connection(sessionContext);
            try
            {
                return SchemaQuery.GetIndexKeySize(connection, indexName, tableMeta.TableName);
            }
            finally
            {
                if (outerConnection == null)
                    connection.Close();
            }
        }

        public static bool IsLinkField(this ITableMetaData tableMeta, string fieldName)
        {
            IFieldMetaData fieldMeta = null;
            // An unknown field name gives false rather than throwing.
            return tableMeta.Fields.TryGetValue(fieldName, out fieldMeta) && fieldMeta.IsLinkField();
        }

        public static bool IsComplexLinkField(this ITableMetaData table, string fieldName)
        {
            IFieldMetaData fieldMeta;
            return table.Fields.TryGetValue(fieldName, out fieldMeta) && IsComplexLinkField(fieldMeta);
        }

        public static bool IsComplexLinkField(this IFieldMetaData fieldMeta)
        {
            // Complex link fields are those whose FieldType is Link. IsLinkField, which is defined
            // elsewhere, is a separate test.
            return fieldMeta.FieldType == global::MetaDataDefinition.Revisions.R1.FieldType.Link;
        }

        public static IFieldMetaData GetLinkIdFieldMeta(this ITableMetaData tableMeta, string linkFieldName)
        {
            IFieldMetaData fieldMeta;
            // The name must resolve to a field that IsLinkField accepts. Otherwise the result is
            // null.
            if (!tableMeta.Fields.TryGetValue(linkFieldName, out fieldMeta) || fieldMeta == null || !fieldMeta.IsLinkField())
                return null;

            // If the named field is not itself the id part, its component fields are searched for
            // the first one that is a link id field.
            if (!fieldMeta.IsLinkIdField())
            {
                return fieldMeta.ComponentFieldNames()
                    .Where(f => tableMeta.Fields.TryGetValue(f, out fieldMeta) && fieldMeta.IsLinkIdField())
                    .Select(f => tableMeta.Fields[f])
                    .FirstOrDefault();
            }
            return fieldMeta;
        }

        public static string CardinalityToString(this IRelationshipMetaData rel)
        {
            char manyChar = 'N';
            // manyChar is shared by reference so the two sides get distinct letters. If both sides
            // are Many, the first gets 'N' and the second 'M'. For Here = Many and required, There
            // = Many and optional, the result is "N : 0...M".
            return string.Format("{0} : {1}", HalfCardinalityToString(rel.HereCardinality, rel.HereRequired, ref manyChar),
                HalfCardinalityToString(rel.ThereCardinality, rel.ThereRequired, ref manyChar));
        }

        private static Dictionary<string, SchemaIndexInfo> FilterSchemaIndexes(this ITableMetaData tableMeta,
            Dictionary<string, SchemaIndexInfo> schemaIndexes, ISessionContext sessionContext, IConnection connection)
        {
            // A null schema result passes through, and Simple or composite tables are returned
            // unfiltered.
            if (schemaIndexes == null)
                return null;

            var result = schemaIndexes;
            if (tableMeta.IsGroupBase())
            {
                // Members share the base's database table. An index named in any member's metadata
                // is treated as that member's and removed from the base's view.
                var memberTablesMeta = tableMeta.GetDerivedTypes(sessionContext, connection);
                result = schemaIndexes
                    .Where(i => !memberTablesMeta.Any(tm => tm.Indexes.ContainsKey(i.Key)))
                    .ToDictionary(i => i.Key, i => i.Value);
            }
            else if (tableMeta.IsGroupMember())
            {
                // A member excludes indexes the group base declares as well as those declared by
                // any other member. Its own reference is compared ignoring case.
                var baseTableMeta = tableMeta.GetGroupBaseType(sessionContext, connection);
                if (baseTableMeta != null && baseTableMeta.IsBaseType())
                {
                    var otherMemberTablesMeta = baseTableMeta.GetDerivedTypes(sessionContext, connection)
                        .Where(tm => !string.Equals(tm.TableRef, tableMeta.TableRef, StringComparison.OrdinalIgnoreCase));
                    result = schemaIndexes
                        .Where(i => !baseTableMeta.Indexes.ContainsKey(i.Key)
                            && !otherMemberTablesMeta.Any(tm => tm.Indexes.ContainsKey(i.Key)))
                        .ToDictionary(i => i.Key, i => i.Value);
                }

            }
            return result;
        }

        private static IRelationshipMetaData FindRelationshipInternal(this ITableMetaData tableMeta,
            ISessionContext context, ITableMetaData relatedTableMeta, string relationshipTag,
            RelationshipSearchScope searchScope, IConnection outerConnection = null)
        {
            // Keys compare ignoring case. With tag "Owner" and related ref "CAT#" the key is
            // "CAT#.Owner".
            var relationshipKey = relatedTableMeta.TableRef + "." + relationshipTag;
            var upRelationshipKey = relationshipKey.ToLowerInvariant();
            foreach (var kvp in tableMeta.Relationships)
            {
                if (kvp.Key.ToLowerInvariant() == upRelationshipKey)
                    return kvp.Value;
            }

            // Try only with the specified table ref (i.e. ignore the tag)
            if ((searchScope & RelationshipSearchScope.EmptyTagHeuristic) == RelationshipSearchScope.EmptyTagHeuristic)
            {
                var rels = tableMeta.Relationships.Where(r => r.Key.StartsWith(relationshipKey))
                    .Select(r => r.Value)
                    .ToList();
                if (rels.Count == 1)
                    return rels.First();
            }

            // Each hierarchy step recurses with its own flag cleared, so the same direction is not
            // walked again from the new table. Other flags stay set, letting the search combine
            // directions.
            if ((searchScope & RelationshipSearchScope.RelatedBaseTypes) == RelationshipSearchScope.RelatedBaseTypes
                && relatedTableMeta.IsDerivedType())
            {
                var rels = relatedTableMeta.GetBaseTypes(context, outerConnection)
                    .Select(t => tableMeta.FindRelationshipInternal(context, t, relationshipTag,
                        searchScope & ~RelationshipSearchScope.RelatedBaseTypes, outerConnection))
                        .Where(r => r != null)
                    .ToList();
                // A step succeeds only with exactly one match. Several matches across bases count
                // as ambiguous and the next step is tried.
                if (rels.Count == 1)
                    return rels.First();
            }

            // Tries this table's base types against the same related table.
            if ((searchScope & RelationshipSearchScope.BaseTypes) == RelationshipSearchScope.BaseTypes && tableMeta.IsDerivedType())
            {
                var rels = tableMeta.GetBaseTypes(context, outerConnection)
                    .Select(t => t.FindRelationshipInternal(context, relatedTableMeta, relationshipTag,
                        searchScope & ~RelationshipSearchScope.BaseTypes, outerConnection))
                        .Where(r => r != null)
                    .ToList();
                if (rels.Count == 1)
                    return rels.First();
            }

            // Tries each member of the related base type.
            if ((searchScope & RelationshipSearchScope.RelatedDerivedTypes) == RelationshipSearchScope.RelatedDerivedTypes
                && relatedTableMeta.IsBaseType())
            {
                var rels = relatedTableMeta.GetDerivedTypes(context, outerConnection)
                    .Select(t => tableMeta.FindRelationshipInternal(context, t, relationshipTag,
                        searchScope & ~RelationshipSearchScope.RelatedDerivedTypes, outerConnection))
                        .Where(r => r != null)
                    .ToList();
                if (rels.Count == 1)
                    return rels.First();
            }

            // Tries each member of this base type. It comes last, after the three other
            // directions.
            if ((searchScope & RelationshipSearchScope.DerivedTypes) == RelationshipSearchScope.DerivedTypes && tableMeta.IsBaseType())
            {
                var rels = tableMeta.GetDerivedTypes(context, outerConnection)
                    .Select(t => t.FindRelationshipInternal(context, relatedTableMeta, relationshipTag,
                        searchScope & ~RelationshipSearchScope.DerivedTypes, outerConnection))
                        .Where(r => r != null)
                    .ToList();
                if (rels.Count == 1)
                    return rels.First();
            }

            // No direct key, unique heuristic match or unique hierarchy match was found.
            return null;
        }

        /// <summary>
        /// One relationship match together with the tables that were being compared when it was
        /// found. After a hierarchy step these may be a base or derived type rather than the
        /// original tables.
        /// </summary>
        internal struct RelationshipMatchResult
        {
            public ITableMetaData SourceTableMeta;
            public ITableMetaData RelatedTableMeta;
            public IRelationshipMetaData RelationshipMeta;
            /// <summary>
            /// True when the match came from the prefix heuristic rather than an exact key.
            /// </summary>
            public bool MatchedEmptyTag;

            public RelationshipMatchResult(ITableMetaData source, ITableMetaData related, IRelationshipMetaData relationship, bool matchedEmptyTag = false)
            {
                SourceTableMeta = source;
                RelatedTableMeta = related;
                RelationshipMeta = relationship;
                MatchedEmptyTag = matchedEmptyTag;
            }
        }

        private static IEnumerable<RelationshipMatchResult> FindRelationshipMatchesInternal(this ITableMetaData tableMeta,
            ISessionContext context, ITableMetaData relatedTableMeta, string relationshipTag,
            RelationshipSearchScope searchScope, IConnection outerConnection = null)
        {
            // isEmpty stops later strategies once an earlier one has yielded. It is updated only
            // as the caller pulls items, which the ToList in FindRelationshipMatches does.
            var isEmpty = true;

            var relationshipKey = relatedTableMeta.TableRef + "." + relationshipTag;
            IRelationshipMetaData relationship;
            // Exact lookup uses the Relationships dictionary's own key comparison, not the
            // ignore-case loop that FindRelationshipInternal uses.
            if (tableMeta.Relationships.TryGetValue(relationshipKey, out relationship))
            {
                yield return new RelationshipMatchResult(tableMeta, relatedTableMeta, relationship);
                isEmpty = false;
            }

            // Try only with the specified table ref (i.e. ignore the tag)
            if (isEmpty && (searchScope & RelationshipSearchScope.EmptyTagHeuristic) == RelationshipSearchScope.EmptyTagHeuristic)
            {
                // Unlike FindRelationshipInternal, every relationship starting with the prefix is
                // yielded, each flagged as a heuristic match, instead of requiring exactly one.
                foreach (var relMatch in tableMeta.Relationships.Where(r => r.Key.StartsWith(relationshipKey)).Select(r => r.Value))
                {
                    yield return new RelationshipMatchResult(tableMeta, relatedTableMeta, relMatch, true);
                    isEmpty = false;
                }
            }

            if (isEmpty && (searchScope & RelationshipSearchScope.RelatedBaseTypes) == RelationshipSearchScope.RelatedBaseTypes
                && relatedTableMeta.IsDerivedType())
            {
                // All matches from all related base types are yielded, not only a single
                // unambiguous one. The cleared flag stops the recursion from revisiting the same
                // direction.
                foreach (RelationshipMatchResult r in relatedTableMeta.GetBaseTypes(context, outerConnection)
                    .SelectMany(t => tableMeta.FindRelationshipMatchesInternal(context, t, relationshipTag,
                        searchScope & ~RelationshipSearchScope.RelatedBaseTypes, outerConnection)))
                {
                    yield return r;
                    isEmpty = false;
                }
            }

            if (isEmpty && (searchScope & RelationshipSearchScope.BaseTypes) == RelationshipSearchScope.BaseTypes && tableMeta.IsDerivedType())
            {
                // Tries this table's base types against the related table.
                foreach (RelationshipMatchResult r in tableMeta.GetBaseTypes(context, outerConnection)
                    .SelectMany(t => t.FindRelationshipMatchesInternal(context, relatedTableMeta, relationshipTag,
                        searchScope & ~RelationshipSearchScope.BaseTypes, outerConnection)))
                {
                    yield return r;
                    isEmpty = false;
                }
            }

            if (isEmpty && (searchScope & RelationshipSearchScope.RelatedDerivedTypes) == RelationshipSearchScope.RelatedDerivedTypes
                && relatedTableMeta.IsBaseType())
            {
                // Tries every member of the related base type.
                foreach (RelationshipMatchResult r in relatedTableMeta.GetDerivedTypes(context, outerConnection)
                    .SelectMany(t => tableMeta.FindRelationshipMatchesInternal(context, t, relationshipTag,
                        searchScope & ~RelationshipSearchScope.RelatedDerivedTypes, outerConnection)))
                {
                    yield return r;
                    isEmpty = false;
                }
            }

            if (isEmpty && (searchScope & RelationshipSearchScope.DerivedTypes) == RelationshipSearchScope.DerivedTypes && tableMeta.IsBaseType())
            {
                // Tries every member of this base type. This step runs only if all earlier
                // strategies yielded nothing.
                foreach (RelationshipMatchResult r in tableMeta.GetDerivedTypes(context, outerConnection)
                    .SelectMany(t => t.FindRelationshipMatchesInternal(context, relatedTableMeta, relationshipTag,
                        searchScope & ~RelationshipSearchScope.DerivedTypes, outerConnection)))
                {
                    yield return r;
                    isEmpty = false;
                }
            }
        }

        /// <summary>
        /// Bit flags combined with | and tested with &amp;. Recursive calls clear single bits with
        /// &amp; ~flag.
        /// </summary>
        [Flags]
        internal enum RelationshipSearchScope : short
        {
            None = 0,
            BaseTypes = 1,
            DerivedTypes = 2,
            RelatedBaseTypes = 4,
            RelatedDerivedTypes = 8,
            FullTypeHierarchy = BaseTypes | DerivedTypes | RelatedBaseTypes | RelatedDerivedTypes,
            EmptyTagHeuristic = 16   // When relationship tag is empty, look for relationships whose key starts with the '<tableref>.' prefix
        }

        public static string MirrorFieldRef(this string f)
        {
            // Null or empty refs are returned unchanged. Otherwise the "(other)" marker is
            // toggled: "(other)Owner" becomes "Owner" and "Owner" becomes "(other)Owner".
            if (string.IsNullOrEmpty(f))
                return f;
            else if (f.StartsWith("(other)"))
                return f.Substring("(other)".Length);

            return "(other)" + f;
        }

        /// <summary>
        /// Returns the designer cardinality representation for one-half of a relationship.
        /// </summary>
        /// <param name="card"></param>
        /// <param name="req"></param>
        /// <returns></returns>
        private static string HalfCardinalityToString(RelationshipCardinality card, bool req, ref char manyChar)
        {
            // Post-decrement: the current letter is used and manyChar moves one letter back for
            // the next side.
            char c = (card != RelationshipCardinality.Many ? '1' : manyChar--);
            // A required side shows just the bound, and an optional one shows "0..." before it,
            // e.g. "1" or "0...1".
            return (req ? string.Format("{0}", c) : string.Format("0...{0}", c));
        }

        /// <summary>
        /// Shared across calls. FindRelationship uses it to log relationships found through the
        /// empty-tag heuristic.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();
    }
}
