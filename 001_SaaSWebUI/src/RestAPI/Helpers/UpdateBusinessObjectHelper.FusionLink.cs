using System.Collections.Generic;
using DataLayer;
using SaaS.WebUI.ServiceAPI;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public partial class UpdateBusinessObjectHelper
    {
        private const string FusionLinkTable = "FusionLink";

        /// <summary>
        /// The record ids linked to the record through the many-to-many relationship, read from the relationship's own link table
        /// (FusionLink under the relationship's name where it has none), as ObjectTransaction.InsertLinkTable writes it: the targets
        /// of the record, or its sources when the relationship is reverse; both where the relationship relates the table to itself,
        /// as a link of it is written from either end (ObjectTransaction.DeleteLinkRecord removes it so too).
        /// </summary>
        public static List<string> GetFusionLinkObjectQuery(ISessionContext sessionContext, string relationshipName, string objectId, string recId, bool isReverse)
        {
            var result = new List<string>();
            var tableMetaData = DataLayer.Meta.Readonly.Get<ITableMetaData>(ObjectDSPMetadataProvider.FixTableName(objectId), sessionContext);
            string relationshipKey = null;
            var relationship = tableMetaData?.FindRelationshipByDesignerName(sessionContext, relationshipName, out relationshipKey);
            string linkTable = string.IsNullOrEmpty(relationship?.LinkTableName) ? FusionLinkTable : relationship.LinkTableName;
            bool isSelf = relationshipKey != null && tableMetaData.Is(relationshipKey.TableRefFromRelationshipKey());
            string ownField = isReverse ? "TargetID" : "SourceID";
            string otherField = isReverse ? "SourceID" : "TargetID";
            // a link table that names a column for each end (LinkTableFieldMapping), as InsertLinkTableImpl writes it
            string mappedOwn, mappedOther;
            if (linkTable != FusionLinkTable && !isSelf && MetadataUtils.IsCustomLinkRelationship(tableMetaData,
                    DataLayer.Meta.Readonly.Get<ITableMetaData>(relationshipKey.TableRefFromRelationshipKey(), sessionContext), relationship.LinkTableFieldMapping, out mappedOwn, out mappedOther))
            {
                ownField = mappedOwn;
                otherField = mappedOther;
            }
            using (var connection = new Connection(sessionContext))
            using (var query = new Query() { Connection = connection })
            {
                query.AddTable(linkTable);
                query.AddField(otherField);
                query.AddField(ownField);
                if (isSelf)
                    query.AddWhere(r => r.tf[ownField] == recId || r.tf[otherField] == recId);
                else
                    query.AddWhere(r => r.tf[ownField] == recId);
                if (linkTable == FusionLinkTable)
                    query.AddWhere(r => r.tf["RelationshipName"] == relationshipName);
                foreach (Record r in query)
                {
                    string other = r.tf[otherField].FetchString();
                    result.Add(string.Equals(other, recId, System.StringComparison.OrdinalIgnoreCase) ? r.tf[ownField].FetchString() : other);
                }
            }
            return result;
        }
    }
}
