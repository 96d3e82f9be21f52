/*
 * Holds a field definition alongside the definition that replaces it.
 */
using MetaDataDefinition.Revisions.R1;
namespace DataLayer.DbMaintenance
{
	internal class CommonFieldsStore
	{
		public FieldMetaData CurrentField { get; set; }
		public FieldMetaData NewField { get; set; }
	}
}
