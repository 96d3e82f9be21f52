using MetaDataDefinition.Revisions.R1;

namespace DataLayer.DbMaintenance.DBMaintain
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
