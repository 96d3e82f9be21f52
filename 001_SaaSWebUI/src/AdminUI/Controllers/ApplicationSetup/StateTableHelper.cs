/*
 * Reads and writes setup state records keyed by a class name and an instance id.
 * LoadListItemFromState copies the title, parent and out-of-box flag of a stored record into a new
 * list item, then copies stored values into its public and non-public fields that carry
 * SetupPropAttribute, matching them by member name. The out-of-box flag counts as true unless a
 * false value has been stored, so only false is ever written. StateObject is the dictionary form
 * of a record and exposes the title, out-of-box and parent keys as typed properties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Web;
using DataLayer;

namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
    internal static partial class StateTableHelper
    {
        private const string AppStateTable = "Bradalin_app_setup_state";
        private const string TitleField = "bradalin_title";
        private const string OutOfBoxField = "bradalin_out_of_box";
        private const string ForeingKeyField = "bradalin_fk";

        /// <summary>
        /// Returns null when no record exists for the type's full name and this instance. A member
        /// with SetupPropAttribute but no matching key keeps its default. A matching key on a
        /// property or other non-field member throws.
        /// </summary>
        public static T LoadListItemFromState<T>(IConnection conn, string instance)
            where T : SetupListItem, new()
        {
            var cls = typeof(T).FullName;
            var rec = GetObject(conn, cls, instance);
            if (rec == null)
            {
                return null;
            }

            var ret = new T
            {
                id = instance,
                parentId = rec.ParentId,
                title = rec.Title,
                selected = false,
                standard = rec.IsOutOfBox
            };
            foreach (var m in typeof(T).GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object[] pattributes = m.GetCustomAttributes(typeof(SetupPropAttribute), true);
                if (pattributes.Length == 0)
                {
                    continue;
                }

                var prop = ((SetupPropAttribute) pattributes[0]);

                if (rec.ContainsKey(m.Name))
                {
                    if (m.MemberType == MemberTypes.Field)
                    {
                        ((FieldInfo) m).SetValue(ret, rec[m.Name]);
                    }
                    else
                    {
                        throw new ApplicationException(string.Format("Problems with '{0}' field", m.Name));
                    }
                }
            }

            return ret;
        }

        public static bool IsOutOfBox(IConnection conn, string cls, string recId)
        {
            var outOfBox = GetValue(conn, cls, recId, OutOfBoxField);
            // A missing or non-bool value counts as out of box. Only a stored false gives false.
            return !(outOfBox is bool) || (bool) outOfBox;
        }

        public static void SaveOutOfBoxValue(IConnection conn, string cls, string recId, bool value)
        {
            // True is never written, since a missing value already reads as true through
            // IsOutOfBox.
            if (!value)
            {
                SetValue(conn, cls, recId, OutOfBoxField, value);
            }
        }

        /// <summary>
        /// Stores the value in the column that matches its property type, e.g. "float" goes to
        /// DecimalValue and "date", "time" and "datetime" share DateValue. "null" records only the
        /// type. Any other type name throws NotSupportedException.
        /// </summary>
        private static void SetValue(InsertUpdate iu, string propertyType, object value)
        {
            iu.SetValue("PropertyType", propertyType);
            switch (propertyType)
            {
                case "boolean":
                    iu.SetValue("BooleanValue", value);
                    break;
                case "text":
                    iu.SetValue("TextValue", value);
                    break;
                case "integer":
                    iu.SetValue("IntegerValue", value);
                    break;
                case "float":
                    iu.SetValue("DecimalValue", value);
                    break;
                case "date":
                case "time":
                case "datetime":
                    iu.SetValue("DateValue", value);
                    break;
                case "null":
                    break;
                default:
                    throw new NotSupportedException(string.Format("Type {0} is not supported.", propertyType));
            }
        }

        /// <summary>
        /// Returns df when the field is null; otherwise converts the value to type t with
        /// Convert.ChangeType, which throws on incompatible values.
        /// </summary>
        private static object GetRecordValueOrDefault(Record r, string field, Type t, object df)
        {
            var val = r.tf[field];
            return val.IsNull() ? df : Convert.ChangeType(val.GetValue(), t);
        }
    }

    internal class StateObject : Dictionary<string, object>
    {
        private const string TitleField = "bradalin_title";
        private const string OutOfBoxField = "bradalin_out_of_box";
        private const string ForeingKeyField = "bradalin_fk";

        public string Id { get; set; }
        public string Class { get; set; }

        public string Title
        {
            // Returns null when the key is missing or holds null; otherwise returns the stored
            // value's string form.
            get { return ContainsKey(TitleField) && this[TitleField] != null ? this[TitleField].ToString() : null; }
            set { this[TitleField] = value; }
        }

        public bool IsOutOfBox
        {
            // Defaults to true when the key is missing. A stored non-bool value makes the cast
            // throw.
            get { return ContainsKey(OutOfBoxField) ? (bool) this[OutOfBoxField] : true; }
            set { this[OutOfBoxField] = value; }
        }

        public string ParentId
        {
            get { return ContainsKey(ForeingKeyField) && this[ForeingKeyField] != null ? this[ForeingKeyField].ToString() : null; }
            set
            {
                // Assigning null removes the key rather than storing null, so ContainsKey reports
                // no parent afterwards.
                if (value == null)
                {
                    Remove(ForeingKeyField);
                    return;
                }
                this[ForeingKeyField] = value;
            }
        }
    }
}
