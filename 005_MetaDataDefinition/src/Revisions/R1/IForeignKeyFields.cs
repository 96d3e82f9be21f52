/*
 * Names a primary key field, a foreign key field and a category field.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public interface IForeignKeyFields
	{
		string PKField { get; }
		string FKField { get; }
		string FKCategoryField { get; }
	}
}
