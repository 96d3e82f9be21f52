/*
 * Empty marker interface implemented by the grid, layout and Gantt chart classes.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public interface IMetaData
	{
	}
}
