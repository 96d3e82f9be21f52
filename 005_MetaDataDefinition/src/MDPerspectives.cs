/*
 * Holds the name "(Base)" as the constant Base.
 */
namespace MetaDataDefinition
{
	public static class MDPerspectives
	{
		public const string Base = "(Base)";
	}
}
