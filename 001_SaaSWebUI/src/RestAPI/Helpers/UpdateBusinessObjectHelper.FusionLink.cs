using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public partial class UpdateBusinessObjectHelper
    {
        private const string FusionLinkTable = "FusionLink";

        /// <summary>
        /// The record ids linked to the record through the many-to-many relationship: the targets of the record, or its sources when the relationship is reverse.
        /// </summary>
        public static List<string> GetFusionLinkObjectQuery(ISessionContext sessionContext, string relationshipName, string recId, bool isReverse)
        {
            var result = new List<string>();
            string ownField = isReverse ? "TargetID" : "SourceID";
            string otherField = isReverse ? "SourceID" : "TargetID";
            using (var connection = new Connection(sessionContext))
            using (var query = new Query() { Connection = connection })
            {
                query.AddTable(FusionLinkTable);
                query.AddField(otherField);
                query.AddWhere(r => r.tf[ownField] == recId);
                query.AddWhere(r => r.tf["RelationshipName"] == relationshipName);
                foreach (Record r in query)
                {
                    result.Add(r.tf[otherField].FetchString());
                }
            }
            return result;
        }
    }
}
