/*
 * Gives converters a reflection-based way to turn any object into a name-to-value dictionary for
 * JavaScriptSerializer.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Web.Script.Serialization;

namespace SaaS.WebUI.JavaScriptConverters
{
    public abstract class JavaScriptConverterBase : JavaScriptConverter
    {
        /// <summary>
        /// Collects public instance fields first, then public instance properties with a public
        /// parameterless getter. It skips members marked ScriptIgnore, including marks that are
        /// inherited. A name already present is not overwritten, so a field wins over a property
        /// with the same name. A null obj throws NullReferenceException at GetType, and an
        /// exception thrown by a getter surfaces wrapped in TargetInvocationException.
        /// </summary>
        public virtual IDictionary<string, object> SerializeToDictionary(object obj)
        {
            var result = new Dictionary<string, object>();
            var type = obj.GetType();
            foreach (var fieldInfo in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!fieldInfo.IsDefined(typeof(ScriptIgnoreAttribute), true) && !result.ContainsKey(fieldInfo.Name))
                {
                    result[fieldInfo.Name] = fieldInfo.GetValue(obj);
                }
            }
            foreach (var propertyInfo in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty))
            {
                if (!propertyInfo.IsDefined(typeof(ScriptIgnoreAttribute), true))
                {
                    var getMethodInfo = propertyInfo.GetGetMethod();
                    // The parameter-count check excludes indexers, whose getters need arguments.
                    if (getMethodInfo != null && getMethodInfo.GetParameters().Length == 0 && !result.ContainsKey(propertyInfo.Name))
                    {
                        result[propertyInfo.Name] = getMethodInfo.Invoke(obj, null);
                    }
                }
            }
            return result;
        }
    }
}
