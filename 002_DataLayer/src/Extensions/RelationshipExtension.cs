using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.Extensions
{
    public static class RelationshipExtension
    {
        public static bool IsCompositeContractRelationship(this IRelationshipMetaData relMeta)
        {
            return relMeta.CompositeTypeFilter != null;
        }

        public static List<string> GetCompositeTypes(this IRelationshipMetaData relMeta, string contractTableRef, ISessionContext sessionContext)
        {
            if (relMeta.CompositeTypeFilter == null || relMeta.CompositeTypeFilter.Count <= 0)
            {
                return DataLayer.CompositeObjects.CompositeContractController.GetContractImplementors(contractTableRef, sessionContext);
            }
            else
            {
                return new List<string>(relMeta.CompositeTypeFilter);
            }
        }

        public static ITableMetaData GetTableMetaDataByFieldName(this IRelationshipMetaData relMeta, ITableMetaData tableMeta, string fieldName, ISessionContext sessionContext)
        {
            if (tableMeta.Fields.ContainsKey(fieldName))
            {
                return tableMeta;
            }
            else if (tableMeta.ObjectType == ObjectType.CompositeContract)
            {
                return GetCompositeTypes(relMeta, tableMeta.TableRef, sessionContext)
                   .Select(t => Meta.Readonly.Get<ITableMetaData>($"{t}#", sessionContext))
                   .FirstOrDefault(m => m.Fields.ContainsKey(fieldName));
            }
            return null;
        }

        /// <summary>
		/// Determines if the relationship links the table to itself. Only applies to forward relationships
		/// </summary>
		public static bool IsSelfRelationship(this IRelationshipMetaData relationshipMeta, ITableMetaData tableMeta)
		{
			if (relationshipMeta.ForeignKey == null)   // AssociationDefinition is not a FK relationship, so cannot be a self ref
				return false;
			// Using the Relationship Key as the primary lookup can return wrong results
			// because the same designer name may appear on multiple tables, including the same table but 
			// (in Oracle) another schema.
			var relKey = tableMeta.Relationships.Where(p => p.Value.DesignerName == relationshipMeta.DesignerName).Select(p => p.Key).SingleOrDefault();
			return relKey != null && tableMeta.Is(TableExtension.TableRefFromRelationshipKey(relKey));
		}


		/// <summary>
		/// Gets the relationship metadata for the relationship that is the reverse of the specified relationship.
		/// Only applies to forward relationships.
		/// </summary>
		/// <param name="relationshipMeta">A relationship defined in the specified table.</param>
		/// <param name="tableMeta">Table that owns the specified relationship.</param>
		/// <param name="sessionContext"></param>
		/// <returns>
		/// Returns the relationship that looks from the other side in the foreign key direction only.
		/// </returns>
		/// <remarks>
		/// Notes on why it only works with forward relationships:
		///	Forward relationships represent a foreign key field in the same table as the relationship.
		/// Forward relationship keys are formed as [TableRef].[RelationshipName]
		///	Reverse relationship keys are formed as [TableRefOfForeignTable].[RelationshipName]_Rev
		/// There is only one forward relationship per foreign key, but there can be more than one
		/// reverse relationship.
		/// As a result, reverse relationships have their IAssociationDefinition.ForeignKey == null and
		///		their ToTable == null.
		///	- Forward relationship keys match regex: "[TableRef].[RelationshipName];", where
		///	  [TableRef] contains 2 digital alpha prefix, such as "ua.abc.abc".
		///	- Reverse relationship keys match regex: "[TableRef].[RelationshipName]_Rev;", where
		///	  [TableRef] contains 2 digital alpha prefix, such as "ua.abc.abc".
		///	  Where "[RelationshipName]" contains the forward relationship the reverse relationship is coming from,
		///	  Either "[TableRef].[RelationshipName]" or "(other)[TableRef].[RelationshipName]".
		/// This goes from tableMetaOfForeignKeyDeclaration -> tableMetaOfOtherEnd. It uses the foreign key
		/// to determine the related table, and then looks through the related table for relationship targets
		/// that reference the original table. The relationship to connect it back is also a forward reference
		/// with the "(other)" mark, which is how we figure it is the reverse relationship.
		/// SAAS-4560:	Must not confuse (other) back relationship with (other) literal constraint.
		/// </remarks>
		public static IRelationshipMetaData FindReverseSelfRelationship(this IRelationshipMetaData relationshipMeta, MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMeta, ISessionContext sessionContext)
		{
			if (relationshipMeta.ForeignKey == null)   // AssociationDefinition is not a FK relationship, so cannot be a self ref
				return null;

			string matchRelationshipKey;
			tableMeta.FindRelationshipByDesignerName(sessionContext, relationshipMeta.DesignerName, out matchRelationshipKey);
			if (matchRelationshipKey == null || !tableMeta.Is(TableExtension.TableRefFromRelationshipKey(matchRelationshipKey)))
				return null;

			var foreignKey = relationshipMeta.ForeignKey.FKField.StartsWith("(other)") ?
				relationshipMeta.ForeignKey.FKField.Substring("(other)".Length) : relationshipMeta.ForeignKey.FKField;

			return tableMeta.Relationships.Where(p => p.Value.ForeignKey != null && p.Value.ForeignKey.FKField.EndsWith(foreignKey)
				&& p.Value.Tag != relationshipMeta.Tag && tableMeta.Is(TableExtension.TableRefFromRelationshipKey(p.Key))).Select(p => p.Value).FirstOrDefault();
		}
		
		public static IRelationshipMetaData FindReverseRelationship(this IRelationshipMetaData relationshipMeta, ITableMetaData tableMeta, ISessionContext sessionContext)
        {
            //SAAS-13779 Handling the self relationships for generating UI in 360 modal to view roles of common SBI.
            if (relationshipMeta.IsSelfRelationship(tableMeta))
                return relationshipMeta.FindReverseSelfRelationship(tableMeta, sessionContext);

            //First we need to find the related metadata 
            string key;
            var relationshipInTable = tableMeta.FindRelationshipByDesignerName(sessionContext, relationshipMeta.DesignerName, out key);

            if (relationshipInTable == null) { return null; }
            string tableRef;
            string tableRelationshipName;

            if (!RelatedTableSpecifier.ParseRelationshipKey(key, out tableRef, out tableRelationshipName))
                return null;
            var tableMetaData = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);

            if (tableMetaData == null) { return null; }

            return tableMetaData.FindRelationship(sessionContext, tableMeta, tableRelationshipName);
        }

        public static RelatedTableSpecifier GetReverseRelationshipSpecifier(this IRelationshipMetaData relationshipMeta, MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData tableMeta, ISessionContext sessionContext)
		{
			string key;
			var relationshipInTable = tableMeta.FindRelationshipByDesignerName(sessionContext, relationshipMeta.DesignerName, out key);

			if (relationshipInTable == null)
			{ return null; }
	
			string tableRef;
			string tableRelationshipName;

			if (!RelatedTableSpecifier.ParseRelationshipKey(key, out tableRef, out tableRelationshipName))
				return null;

			if (tableMeta.Is(tableRef))
			{
				var RelForReverse = FindReverseSelfRelationship(relationshipMeta, tableMeta, sessionContext);
				if (RelForReverse == null)
					return null;
				return RelatedTableSpecifier.CreateRelatedTableSpecifier(tableMeta.TableRef, RelForReverse.Tag);
			}
			return RelatedTableSpecifier.CreateRelatedTableSpecifier(tableMeta.TableRef, tableRelationshipName);
		}

		/// <summary>
		/// For WCF only.
		/// Identify the relationship's direction. Either the normal direction that can be specified in SQL with a simple join,
		/// or in reverse which would need to be performed by an outer join and could return many records.
		/// This function will detect the case where one record could be accessed normally, iterated forwards, iterated backwards,
		/// or if direction doesn't matter.
		/// Relationship must not be composite type, because a composite can never use a simple join.
		/// </summary>
		/// <param name="relationshipMeta"></param>
		/// <returns></returns>
		public static bool IsNormalDirection(this IRelationshipMetaData relationshipMeta)
		{
			return (relationshipMeta.Implementation == RelationshipImplementation.ForeignKey &&
					relationshipMeta.ForeignKey != null && !relationshipMeta.ForeignKey.PKField.StartsWith("(other)")) ||
					(relationshipMeta.Implementation == RelationshipImplementation.InheritanceMapping &&
					 relationshipMeta.Direction == RelationshipDirection.Normal);
		}
	}
}
