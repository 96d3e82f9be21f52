/*
 * Defines attributes that mark setup classes and their fields or properties, plus reflection
 * helpers that read those attributes and get or set member values. The helpers treat fields and
 * properties the same way, so callers can work with a MemberInfo without checking its kind.
 * Attribute lookups return only the first match, or null when it is missing. DropDownComparer
 * sorts members that carry DropDownPropAttribute by their Order value.
 */
using System;
using System.Reflection;

namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SetupClassAttribute : Attribute
    {
        public String Title;
        public String TableRef;
        public String TableName;
        /// <summary>
        /// Defaults to the literal column name "RecId". It only changes when a class sets it in its
        /// attribute usage.
        /// </summary>
        public String RecId = "RecId";

        /// <summary>
        /// Title is required only when TableRef or TableName is set. A class with neither passes
        /// without a Title. T only supplies the type name for the error message.
        /// </summary>
        public void CheckValid<T>(T info) where T : SetupListItem
        {
            if (!String.IsNullOrEmpty(TableRef) || !String.IsNullOrEmpty(TableName))
            {
                if (String.IsNullOrEmpty(Title))
                {
                    throw new ApplicationException(
                        $"Definition for object {typeof(T).Name} is not correct - Title is null");
                }
            }
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class SetupPropAttribute : Attribute
    {
        public String FieldRef;
        public Object DefaultValue;
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ConstantWherePropAttribute : Attribute
    {
        public String FieldRef;
        public Object Value;
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class DropDownPropAttribute : Attribute
    {
        /// <summary>
        /// Defaults to true, so applying the attribute without naming this field marks the member
        /// as a drop-down member.
        /// </summary>
        public bool IsDropDownProp = true;
        /// <summary>
        /// Sort key used by DropDownComparer, in ascending order.
        /// </summary>
        public int Order;
    }

    public static class MemberInfoExtension
    {
        public static bool IsPublicField(this MemberInfo mi)
        {
            // The cast cannot fail because MemberType is checked first. Public properties return
            // false; only fields count.
            if (mi.MemberType == MemberTypes.Field && ((FieldInfo) mi).IsPublic)
                return true;
            return false;
        }

        public static Boolean IsSetupMember(this MemberInfo mi)
        {
            // Methods and other member kinds return false even if they carry the attribute.
            return (mi.MemberType == MemberTypes.Field || mi.MemberType == MemberTypes.Property) &&
                   mi.GetCustomAttributes(typeof(SetupPropAttribute), true).Length != 0;
        }

        public static Boolean IsDropDownMember(this MemberInfo mi)
        {
            return (mi.MemberType == MemberTypes.Field || mi.MemberType == MemberTypes.Property) &&
                   mi.GetCustomAttributes(typeof(DropDownPropAttribute), true).Length != 0;
        }

        public static Boolean IsConstantWhereMember(this MemberInfo mi)
        {
            return (mi.MemberType == MemberTypes.Field || mi.MemberType == MemberTypes.Property) &&
                   mi.GetCustomAttributes(typeof(ConstantWherePropAttribute), true).Length != 0;
        }

        public static SetupPropAttribute GetSetupPropAttribute(this MemberInfo mi)
        {
            // Returns only the first attribute found. It returns null for non-field, non-property
            // members and for members without the attribute, so callers must check for null.
            if (mi.MemberType == MemberTypes.Field || mi.MemberType == MemberTypes.Property)
            {
                var cas = mi.GetCustomAttributes(typeof(SetupPropAttribute), true);
                if (cas.Length != 0)
                    return (SetupPropAttribute) cas[0];
            }

            return null;
        }

        public static DropDownPropAttribute GetDropDownPropAttribute(this MemberInfo mi)
        {
            if (mi.MemberType == MemberTypes.Field || mi.MemberType == MemberTypes.Property)
            {
                var cas = mi.GetCustomAttributes(typeof(DropDownPropAttribute), true);
                if (cas.Length != 0)
                    return (DropDownPropAttribute) cas[0];
            }

            return null;
        }

        public static ConstantWherePropAttribute GetConstantWherePropAttribute(this MemberInfo mi)
        {
            if (mi.MemberType == MemberTypes.Field || mi.MemberType == MemberTypes.Property)
            {
                var cas = mi.GetCustomAttributes(typeof(ConstantWherePropAttribute), true);
                if (cas.Length != 0)
                    return (ConstantWherePropAttribute) cas[0];
            }

            return null;
        }

        /// <summary>
        /// The value must be assignable to the member's type, or reflection throws. Properties are
        /// set with a null index, which means a non-indexed property. Any other member kind throws
        /// ApplicationException.
        /// </summary>
        public static void SetupSetValue(this MemberInfo mi, Object instance, Object value)
        {
            switch (mi.MemberType)
            {
                case MemberTypes.Field:
                    ((FieldInfo) mi).SetValue(instance, value);
                    break;
                case MemberTypes.Property:
                    ((PropertyInfo) mi).SetValue(instance, value, null);
                    break;
                default:
                    throw new ApplicationException("Incorrect setup member");
            }
        }

        /// <summary>
        /// Mirrors SetupSetValue. Fields and non-indexed properties are read through reflection;
        /// any other member kind throws.
        /// </summary>
        public static Object SetupGetValue(this MemberInfo mi, Object instance)
        {
            switch (mi.MemberType)
            {
                case MemberTypes.Field:
                    return ((FieldInfo) mi).GetValue(instance);
                case MemberTypes.Property:
                    return ((PropertyInfo) mi).GetValue(instance, null);
                default:
                    throw new ApplicationException("Incorrect setup member");
            }
        }
    }

    /// <summary>
    /// Both members must carry DropDownPropAttribute, otherwise Compare throws. The result is the
    /// difference of their Order values: Order 1 against Order 3 gives -2, so x sorts first.
    /// </summary>
    internal class DropDownComparer : System.Collections.Generic.IComparer<MemberInfo>
    {
        public int Compare(MemberInfo x, MemberInfo y)
        {
            DropDownPropAttribute ddx = null;
            DropDownPropAttribute ddy = null;
            var cas = x.GetCustomAttributes(typeof(DropDownPropAttribute), true);
            if (cas.Length != 0)
                ddx = (DropDownPropAttribute) cas[0];
            cas = y.GetCustomAttributes(typeof(DropDownPropAttribute), true);
            if (cas.Length != 0)
                ddy = (DropDownPropAttribute) cas[0];
            if (ddx == null || ddy == null)
                throw new ApplicationException("Malformed SetupItemClass");
            return ddx.Order - ddy.Order;
        }
    }
}
