/*
 * Read-only view of one full-text index field's type column and language term.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public interface IFullTextSearchIndexField
	{
		string TypeColumn { get; }
		string LanguageTerm { get; }
	}
}
