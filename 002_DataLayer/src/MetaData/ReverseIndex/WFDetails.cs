/*
 * Plain holder pairing a display name with an object type string.
 */
namespace DataLayer.MetaData.ReverseIndex
{
    public class WFDetails
    {
        public string DisplayName { get; set; }
        public string ObjectType { get; set; }
    }
}
