/*
 * A plugin parameter as a read-only name and value pair.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public interface IPluginParam
	{
		string Name { get; }
		string Value { get; }
	}
}
