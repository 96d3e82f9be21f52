/*
 * Sets a field value unless replace is false and the map already holds a value under that field
 * name, which is then kept.
 */
namespace DataLayer
{
    public static class ObjectTableMapSetValueExtensions
    {
        public static void SetValue(this ObjectTableMap map, string fieldName, object value, string culture, bool replace)
        {
            if (!replace && map.Values.ContainsKey(fieldName))
                return;
            map.SetValue(fieldName, value, culture);
        }
    }
}
