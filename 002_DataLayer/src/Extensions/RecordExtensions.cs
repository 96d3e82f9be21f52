/*
 * Copies a record's named field values onto the writable properties and public fields of a model,
 * using reflection. Both public entry points share one mapper and differ only in how missing
 * values are handled: by default an absent value fails or stays null, while the other option falls
 * back to type defaults or empty values. A field name is looked up first in the mapping, then in a
 * Column attribute, then as the member name. Private MemberInfo helpers let fields and properties
 * share one code path.
 */
using MetaDataDefinition.Revisions.R1;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Reflection;

namespace DataLayer.Extensions
{
    public static class RecordExtensions
    {
        /// <summary>
        /// Converts FreeTextField to POCO model.
        /// </summary>
        /// <typeparam name="TModel"></typeparam>
        /// <param name="record"></param>
        /// <param name="model"></param>
        /// <param name="mappingValues"></param>
        /// <returns></returns>
        public static TModel MapToModel<TModel>(this Record record, TModel model = null, IDictionary<string, string> mappingValues = null) where TModel : class, new()
        {
            return MapRecordToModel(record, model, mappingValues);
        }


        /// <summary>
        /// Converts FreeTextField values to POCO object and set values to default values type if it does not exist.
        /// </summary>
        /// <typeparam name="TModel"></typeparam>
        /// <param name="record"></param>
        /// <param name="model"></param>
        /// <param name="mappingValues"></param>
        /// <returns></returns>
        public static TModel MapToModelWithDefaults<TModel>(this Record record, TModel model = null, IDictionary<string, string> mappingValues = null) where TModel : class, new()
        {
            return MapRecordToModel(record, model, mappingValues, true);
        }

        /// <summary>
        /// Converts FreeTextField to POCO object.
        /// </summary>
        /// <typeparam name="TModel"></typeparam>
        /// <param name="record"></param>
        /// <param name="model"></param>
        /// <param name="mappingValues"></param>
        /// <param name="useDefaultValues"></param>
        /// <returns></returns>
        private static TModel MapRecordToModel<TModel>(this Record record, TModel model = null, IDictionary<string, string> mappingValues = null, bool useDefaultValues = false) where TModel : class, new()
        {
            // Only a model supplied by the caller has values worth protecting; a newly created one
            // is filled without checks.
            bool modelIsInitialized = model != null;
            model = model ?? new TModel();
           
            // Read-only properties are filtered out so SetValue is never called on them; public
            // fields follow the properties.
            foreach (MemberInfo property in typeof(TModel).GetProperties().Where(prop => prop.CanWrite).Concat<MemberInfo>(typeof(TModel).GetFields()))
            {
                var propertyDataType = property.GetMemberType();
                // The type's default (0 for int, false for bool, null for reference types) serves
                // both to detect unset members and as the fallback value.
                object typeDefault = propertyDataType.IsValueType ? Activator.CreateInstance(propertyDataType) : null;

                //check if value is already set so that we prevent overriding with defaults
                if (modelIsInitialized)
                {
                    // A member counts as already set when it is non-null and differs from its
                    // default. For example, an int holding 5 is kept, while an int holding 0 is
                    // overwritten.
                    var existingValue = property.GetValue(model);
                    if (existingValue != null && !existingValue.Equals(typeDefault))
                        continue;
                }

                string dataFieldName = null;

                // TryGetValue leaves dataFieldName null when the mapping has no entry, so the
                // later fallbacks still apply.
                if (mappingValues != null)
                    mappingValues.TryGetValue(property.Name, out dataFieldName);

                // For example, a property CustomerId marked [Column("CustId")] and absent from the
                // mapping reads the record field CustId.
                dataFieldName = dataFieldName 
                    ?? property.GetCustomAttribute<ColumnAttribute>()?.Name 
                    ?? property.Name;

                // use case-insensitive comparison when comparing object's field key string
                if (record.tf.FieldNames.Contains(dataFieldName, StringComparer.OrdinalIgnoreCase))
                {
                    // Members whose field name the record lacks are left as they were, not reset.
                    object value = FetchValueForDataType(record.tf[dataFieldName], propertyDataType, typeDefault, useDefaultValues);
                    property.SetValue(model, value);
                }
            }
            return model;
        }

        /// <summary>
        /// For the listed primitive types, string and byte[], the typed fetchers are used. With
        /// useDefaultValues, a null result becomes the type default, an empty array or an empty
        /// string. Without it, .Value on an empty nullable throws InvalidOperationException, while
        /// byte[] and string may be set to null.
        /// </summary>
        private static object FetchValueForDataType(DataValue data, Type type, object typeDefault, bool useDefaultValues)
        {
            if (type != null)
            {
                if (type == typeof(bool))
                    return useDefaultValues ? data.FetchBool() ?? default : data.FetchBool().Value;
                else if (type == typeof(DateTime))
                    return useDefaultValues ? data.FetchDateTime() ?? default : data.FetchDateTime().Value;
                else if (type == typeof(byte))
                    return useDefaultValues ? data.FetchByte() ?? default : data.FetchByte().Value;
                else if (type == typeof(short))
                    return useDefaultValues ? data.FetchShort() ?? default : data.FetchShort().Value;
                else if (type == typeof(int))
                    return useDefaultValues ? data.FetchInt() ?? default : data.FetchInt().Value;
                else if (type == typeof(long))
                    return useDefaultValues ? data.FetchLong() ?? default : data.FetchLong().Value;
                else if (type == typeof(decimal))
                    return useDefaultValues ? data.FetchDecimal() ?? default : data.FetchDecimal().Value;
                else if (type == typeof(byte[]))
                    return useDefaultValues ? data.FetchByteArray() ?? new byte[] { } : data.FetchByteArray();
                else if (type == typeof(string))
                    return useDefaultValues ? data.FetchString() ?? string.Empty : data.FetchString();
            }

            // For any other type, the raw value is used only when it can be assigned to the member
            // type; otherwise the type default is used. A null value gives a null valueType, and
            // IsAssignableFrom(null) is false, so null also becomes the default.
            var value = data.GetValue();
            var valueType = value?.GetType();

            return type.IsAssignableFrom(valueType) ? value : typeDefault;
        }

        /// <summary>
        /// The loop passes only properties and fields, so the NotSupportedException branches here
        /// and in the helpers below are reached only for other member kinds.
        /// </summary>
        private static Type GetMemberType(this MemberInfo member)
        {
            switch (member.MemberType)
            {
                case MemberTypes.Field:
                    return ((FieldInfo)member).FieldType;
                case MemberTypes.Property:
                    return ((PropertyInfo)member).PropertyType;
            }
            throw new NotSupportedException();
        }

        private static object GetValue(this MemberInfo member, object obj)
        {
            switch (member.MemberType)
            {
                case MemberTypes.Field:
                    return ((FieldInfo)member).GetValue(obj);
                case MemberTypes.Property:
                    return ((PropertyInfo)member).GetValue(obj);
            }
            throw new NotSupportedException();
        }

        private static void SetValue(this MemberInfo member, object obj, object value)
        {
            switch (member.MemberType)
            {
                case MemberTypes.Field:
                    ((FieldInfo)member).SetValue(obj, value);
                    break;
                case MemberTypes.Property:
                    ((PropertyInfo)member).SetValue(obj, value);
                    break;
                default:
                    throw new NotSupportedException();
            }
        }
    }
}
