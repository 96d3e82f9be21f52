/*
 * A settable type column and language term, offered read-only through IFullTextSearchIndexField.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FullTextSearchIndexField : IFullTextSearchIndexField
	{
		public string TypeColumn { get; set; }
		public string LanguageTerm { get; set; }
	}
}
