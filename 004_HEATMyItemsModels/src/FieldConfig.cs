/*
 * Plain holder pairing a field name with its display name and a type string.
 */
namespace HEAT.MyItems.Models
{
    public class FieldConfig
    {
        public string FieldName;
        public string DisplayName;
        public string Type;
    }
}
