/*
 * Holds the '#' table-reference suffix as both a char and a string.
 */
namespace DataLayer
{
    public static class DbTableMetadata
    {
        public const char TableRefSuffixChar = '#';
        public const string TableRefSuffix = "#";
    }
}
