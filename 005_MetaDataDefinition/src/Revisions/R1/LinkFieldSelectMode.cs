/*
 * Chooses between default link-field selection and advanced search.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public enum LinkFieldSelectMode
	{
		Default,
		AdvancedSearch
	}
}
