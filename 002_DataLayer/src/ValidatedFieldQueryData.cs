/*
 * Validated field metadata extended with a SearchPattern string.
 */
namespace DataLayer
{
    public class ValidatedFieldQueryData : MetaDataDefinition.Revisions.R1.ValidatedFieldMetaData
    {
        public string SearchPattern;
    }
}
