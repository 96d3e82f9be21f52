/*
 * Import formats with explicit values, 1 for generic and 2 for CDW, so the default value 0 matches
 * no member.
 */
namespace DataLayer.ImportType
{
    public enum ImportType
    {
        GenericFormat = 1,
        CDW = 2
    }
}
