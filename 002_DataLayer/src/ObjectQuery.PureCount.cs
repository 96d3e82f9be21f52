/*
 * Adds a public flag to ObjectQuery that starts as true on every instance.
 */
namespace DataLayer
{
    public partial class ObjectQuery
    {
        public bool UsePureObjectCount { get; set; } = true;
    }
}
