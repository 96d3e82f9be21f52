/*
 * Writes a type's full name as its id and, on reading, looks that name up first with Type.GetType
 * and then in each assembly loaded into the current AppDomain, taking the first match. Null or
 * empty ids resolve to null.
 */
using System;
using System.Web.Script.Serialization;

namespace ExtJs
{
    public class TypeResolver : JavaScriptTypeResolver
    {
        public override Type ResolveType(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;

            var type = Type.GetType(id, false);
            if (type != null)
                return type;

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(id, false);
                if (type != null)
                    return type;
            }
            return null;
        }

        public override string ResolveTypeId(Type type)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            return type.FullName;
        }
    }
}
