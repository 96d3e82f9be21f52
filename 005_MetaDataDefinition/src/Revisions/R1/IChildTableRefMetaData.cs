/*
 * Exposes the child table reference shared by several quick action classes.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public interface IChildTableRefMetaData
	{
		string ChildTableRef { get; }
	}
}
