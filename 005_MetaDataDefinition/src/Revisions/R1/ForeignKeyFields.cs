/*
 * Names the primary-key field, the foreign-key field and the foreign-key category field.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class ForeignKeyFields : IForeignKeyFields
	{
		public string PKField { get; set; }
		public string FKField { get; set; }
		public string FKCategoryField { get; set; }
	}
}
