/*
 * Holds the "#" tag key constant for the S class.
 */
namespace DataLayer
{
    public partial class S
    {
        public const string TagKey = "#";
    }
}
