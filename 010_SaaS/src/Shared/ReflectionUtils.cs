/*
 * Reflection helpers: detecting Nullable<T> and list-like types along with their element type, and
 * listing an object's public instance fields and readable properties as name/value pairs. A name
 * comes from DataMemberAttribute when that gives one, and members marked IgnoreDataMember are left
 * out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace SaaS.Shared
{
    public static class ReflectionUtils
    {
        /// <summary>
        /// One member's name and the value read from the instance when the sequence was enumerated.
        /// </summary>
        public sealed class DataMemberValue
        {
            public DataMemberValue(string name, object value)
            {
                Name = name;
                Value = value;
            }

            public string Name { get; }

            public object Value { get; }
        }

        public static bool IsNullable(Type type, out Type underlyingType)
        {
            underlyingType = type == null ? null : Nullable.GetUnderlyingType(type);
            return underlyingType != null;
        }

        public static bool IsList(Type type, out Type elementType)
        {
            elementType = null;
            // String is never treated as a list of characters.
            if (type == null || type == typeof(string))
            {
                return false;
            }

            if (type.IsArray)
            {
                elementType = type.GetElementType();
                return true;
            }

            // A type that is itself IList<T> is checked first, because GetInterfaces on an
            // interface type does not include that interface itself.
            var listInterface = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>)
                ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>));
            if (listInterface != null)
            {
                elementType = listInterface.GetGenericArguments()[0];
                return true;
            }

            // Non-generic lists such as ArrayList fall back to object as their element type.
            if (typeof(IList).IsAssignableFrom(type))
            {
                elementType = typeof(object);
                return true;
            }

            return false;
        }

        public static IEnumerable<DataMemberValue> EnumerateDataMembers(object instance)
        {
            if (instance == null)
            {
                yield break;
            }

            var type = instance.GetType();
            // Fields are yielded before properties, and because the iterator is lazy, each value
            // is read only when the caller reaches it.
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (field.IsDefined(typeof(IgnoreDataMemberAttribute), true))
                {
                    continue;
                }

                yield return new DataMemberValue(GetMemberName(field), field.GetValue(instance));
            }

            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Indexers need arguments and write-only properties have no getter, so both are
                // skipped.
                if (!property.CanRead || property.GetIndexParameters().Length > 0 || property.IsDefined(typeof(IgnoreDataMemberAttribute), true))
                {
                    continue;
                }

                yield return new DataMemberValue(GetMemberName(property), property.GetValue(instance));
            }
        }

        private static string GetMemberName(MemberInfo member)
        {
            var dataMember = member.GetCustomAttribute<DataMemberAttribute>(true);
            // A missing or empty DataMember Name falls back to the member's own name; e.g.
            // [DataMember(Name = "id")] on Key yields id.
            return string.IsNullOrEmpty(dataMember?.Name) ? member.Name : dataMember.Name;
        }
    }
}
