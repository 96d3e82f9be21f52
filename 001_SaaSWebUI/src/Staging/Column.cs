/*
 * Fixed set of column names of the staging history table, exposed as shared instances so callers
 * refer to a column object rather than spelling its name. The private constructor allows no
 * others.
 */
namespace SaaS.WebUI.Staging
{
    public sealed class Column
    {
        /// <summary>
        /// The property name differs from the field name it holds, which is "RecId".
        /// </summary>
        public static readonly Column HistoryRecId = new Column("RecId");
        public static readonly Column TimeBackupTaken = new Column("TimeBackupTaken");
        public static readonly Column CreateStagingUserId = new Column("CreateStagingUserId");
        public static readonly Column TimeRestoreToProductionCompleted = new Column("TimeRestoreToProductionCompleted");
        public static readonly Column PushToProductionUserId = new Column("PushToProductionUserId");

        private Column(string fieldName)
        {
            FieldName = fieldName;
        }

        public string FieldName { get; }

        /// <summary>
        /// Returning the field name lets an instance be used directly where text is formatted.
        /// </summary>
        public override string ToString()
        {
            return FieldName;
        }
    }
}
