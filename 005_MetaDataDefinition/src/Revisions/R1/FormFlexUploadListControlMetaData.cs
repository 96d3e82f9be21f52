/*
 * Control kind that adds no members; only its type sets it apart.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FormFlexUploadListControlMetaData : FormControlMetaData
	{
	}
}
