/*
 * Read-only help link: a name, its URL and a flag that enables it.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IHelpLink
	{
		string Name { get; }
		string URL { get; }
		bool HelpEnable { get; }
	}
}
