/*
 * Loads one configuration item by record id into a CIItem. It reads the subtype column only when
 * the table's metadata declares it, and returns null for an empty id or when no record matches.
 */
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.CIMap {
    public partial class ServiceMapController {

        private const string CISubtypeField = "dallelix_AssetSubtype";

        public static CIItem GetCIById(string recId, IConnection conn, ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(recId))
            {
                return null;
            }

            // Metadata is looked up by the table name plus "#". If it is missing or lacks the
            // field, Subtype stays null.
            ITableMetaData ciMeta = Meta.Readonly.Get<ITableMetaData>(CITable + "#", sessionContext);
            bool hasSubtype = ciMeta != null && ciMeta.Fields != null && ciMeta.Fields.ContainsKey(CISubtypeField);

            var qry = new DataLayer.Query
            {
                Connection = conn
            };
            qry.AddTable(new DataLayer.QuerySyntax.Table(CITable, "t"));
            qry.AddFields("t.RecId", "t.CIType", "t.Name", "t.Description");
            if (hasSubtype)
            {
                // The subtype column is requested only when it exists, so the query never names a
                // column the table lacks.
                qry.AddFields("t." + CISubtypeField);
            }
            qry.AddWhere(r => r.tf["t.RecId"] == recId);

            // Only the first matching record is used.
            foreach (Record rec in qry)
            {
                var ci = new CIItem();
                ci.RecId = rec.tf["t.RecId"].GetString();
                ci.Name = rec.tf["t.Name"].GetString();
                ci.Type = rec.tf["t.CIType"].GetString();
                ci.Description = rec.tf["t.Description"].GetString();
                ci.Subtype = hasSubtype ? rec.tf["t." + CISubtypeField].GetString() : null;
                // DisplayName is the plain Name, with no other formatting.
                ci.DisplayName = ci.Name;
                return ci;
            }
            return null;
        }
    }
}
