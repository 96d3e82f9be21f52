/*
 * Extends SyncResult with table definition text, base table definition, table settings, a
 * record-id length and a system-editing flag.
 */
using MetaDataDefinition.Revisions.R1;
using SyncResult = DataLayer.DbMaintenance.DBMaintain.SyncResult;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public class DDLResult : SyncResult
    {
        public bool SystemEditingAllowed;
        public string TableDef;
        public string BaseTableDef;
        public TableMetaDataSettings TableSettings;
        public int RecIdLength;
    }
}
