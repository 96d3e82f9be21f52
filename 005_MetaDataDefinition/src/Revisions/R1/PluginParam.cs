/*
 * A name/value string pair; child panels list these as PluginParams.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class PluginParam : IPluginParam
	{
		public string Name { get; set; }
		public string Value { get; set; }
	}
}
