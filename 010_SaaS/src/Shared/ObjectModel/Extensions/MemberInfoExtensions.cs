/*
 * Shortcuts for reading one custom attribute from a member, with inherited attributes included by
 * default, and for getting the declared type of a field or property.
 */
using System;
using System.Reflection;

namespace SaaS.Shared.ObjectModel.Extensions
{
    public static class MemberInfoExtensions
    {
        public static T GetAttribute<T>(this MemberInfo member) where T : Attribute
        {
            return member.GetCustomAttribute<T>(true);
        }

        public static T GetAttribute<T>(this MemberInfo member, bool inherit) where T : Attribute
        {
            return member.GetCustomAttribute<T>(inherit);
        }

        public static Type GetFieldOrPropertyType(this MemberInfo member)
        {
            switch (member)
            {
                case FieldInfo field:
                    return field.FieldType;
                case PropertyInfo property:
                    return property.PropertyType;
                default:
                    // Methods, events and other members have no single value type, so null is
                    // returned for them.
                    return null;
            }
        }
    }
}
