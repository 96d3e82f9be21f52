/*
 * Carries one full-text search change for a named table, with its kind.
 */
namespace DataLayer.DbMaintenance
{
    public class FtsDeltaOp
    {
        public string TableName;
        public FtsOpKind Kind;
        public FTSDelta Delta;
    }
}
