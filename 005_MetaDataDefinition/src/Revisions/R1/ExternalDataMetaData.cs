/*
 * Settings that tie data to an external table: connection name, table name, primary-key index name
 * and a synchronization flag.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class ExternalDataMetaData
	{
		public bool IsSynchronized { get; set; }
		public string ExternalPrimaryKeyIndexName { get; set; }
		public string ConnectionName { get; set; }
		public string ExternalTableName { get; set; }
	}
}
