/*
 * Builds an object of type T from a JSON string. It reads the JSON into a dictionary and copies
 * each entry whose key equals a public property name onto that property. Properties with no
 * matching key keep the value that the parameterless constructor gave them.
 */
using System.Linq;
using System.Web;

namespace SaaS.WebUI.BusinessValueDashboard
{
    public static class BVDJsonSerializer
    {
        public static T ToObject<T>(string /* create model from the json*/ json) where T : new()
        {
            T obj = new T();
            // Only keys that match a property name are read; other keys in the JSON are ignored.
            var dict = JsonReadWrite.JsonObject.JsonToDictionary(json);

            // set properties of object
            foreach (var oProperty in obj.GetType().GetProperties())
            {
                object value;
                if (dict.TryGetValue(oProperty.Name, out value))
                    oProperty.SetValue(obj, value);
            }

            return obj;
        }
    }
}
