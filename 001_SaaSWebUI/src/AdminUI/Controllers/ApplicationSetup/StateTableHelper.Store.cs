/*
 * Stores object state as rows in one table, one row per property of an object named by class and
 * instance id. A type tag on each row says which typed column holds the value. Reads filter by
 * class and, when given, by instance and property. Writes delete the matching rows and then insert
 * fresh ones, so saving an object replaces its whole property set. Everything runs on the caller's
 * connection, inside whatever transaction the caller holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.AdminUI.Controllers.ApplicationSetup
{
    internal static partial class StateTableHelper
    {
        private const string ClassField = "ObjectClass";
        private const string InstanceField = "ObjectId";
        private const string PropertyField = "PropertyName";

        /// <summary>
        /// Returns the first matching row's value. It returns null when nothing matches and also
        /// when the stored type tag is not recognised.
        /// </summary>
        public static object GetValue(IConnection conn, string cls, string instance, string property)
        {
            foreach (var row in ReadRows(conn, cls, instance, property))
            {
                return row.Value;
            }
            return null;
        }

        /// <summary>
        /// The property is replaced by a delete followed by an insert, not updated in place.
        /// </summary>
        public static void SetValue(IConnection conn, string cls, string instance, string property, object value)
        {
            DeleteRows(conn, cls, instance, property);
            InsertRow(conn, cls, instance, property, value);
        }

        public static StateObject GetObject(IConnection conn, string cls, string instance)
        {
            // Returns null when the instance has no rows. An object saved with no properties
            // therefore reads back as missing.
            return ToStateObjects(cls, ReadRows(conn, cls, instance, null)).FirstOrDefault();
        }

        public static List<StateObject> GetObjects(IConnection conn, string cls)
        {
            return ToStateObjects(cls, ReadRows(conn, cls, null, null));
        }

        /// <summary>
        /// All existing rows of the object are removed first, so properties missing from state
        /// disappear from the store.
        /// </summary>
        public static void SaveObject(IConnection conn, StateObject state)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }
            DeleteRows(conn, state.Class, state.Id, null);
            foreach (var property in state)
            {
                InsertRow(conn, state.Class, state.Id, property.Key, property.Value);
            }
        }

        public static void DeleteObject(IConnection conn, string cls, string instance)
        {
            DeleteRows(conn, cls, instance, null);
        }

        public static void DeleteAllObjects(IConnection conn, string cls)
        {
            DeleteRows(conn, cls, null, null);
        }

        /// <summary>
        /// Groups rows into objects by instance, in first-seen order. A repeated property on the
        /// same instance keeps the last row's value.
        /// </summary>
        private static List<StateObject> ToStateObjects(string cls, IEnumerable<StateRow> rows)
        {
            var result = new List<StateObject>();
            var byId = new Dictionary<string, StateObject>();
            foreach (var row in rows)
            {
                StateObject state;
                if (!byId.TryGetValue(row.Instance, out state))
                {
                    state = new StateObject { Id = row.Instance, Class = cls };
                    byId.Add(row.Instance, state);
                    result.Add(state);
                }
                state[row.Property] = row.Value;
            }
            return result;
        }

        private static List<StateRow> ReadRows(IConnection conn, string cls, string instance, string property)
        {
            var q = new Query(null) { Connection = conn };
            q.AddTables(AppStateTable);
            // The class column is not fetched, since every returned row has the requested class.
            q.AddFields(InstanceField, PropertyField, "PropertyType", "BooleanValue", "TextValue", "IntegerValue", "DecimalValue", "DateValue");
            q.AddWhere(r => r.tf[ClassField] == cls);
            if (instance != null)
            {
                q.AddWhere(r => r.tf[InstanceField] == instance);
            }
            if (property != null)
            {
                q.AddWhere(r => r.tf[PropertyField] == property);
            }

            var rows = new List<StateRow>();
            foreach (Record r in q)
            {
                rows.Add(new StateRow
                {
                    Instance = r.tf[InstanceField].FetchString(),
                    Property = r.tf[PropertyField].FetchString(),
                    Value = ReadValue(r)
                });
            }
            return rows;
        }

        /// <summary>
        /// Maps the type tag to its value column; an integer 5 saved as "integer" reads back from
        /// IntegerValue. Unknown tags, including "null" written for null values, read back as null.
        /// </summary>
        private static object ReadValue(Record r)
        {
            switch (r.tf["PropertyType"].FetchString())
            {
                case "boolean":
                    return GetRecordValueOrDefault(r, "BooleanValue", typeof(bool), false);
                case "text":
                    return GetRecordValueOrDefault(r, "TextValue", typeof(string), null);
                case "integer":
                    return GetRecordValueOrDefault(r, "IntegerValue", typeof(int), 0);
                case "float":
                    return GetRecordValueOrDefault(r, "DecimalValue", typeof(decimal), 0m);
                case "date":
                case "time":
                case "datetime":
                    // Reads accept three date tags, but GetPropertyType only ever writes
                    // "datetime".
                    return GetRecordValueOrDefault(r, "DateValue", typeof(DateTime), null);
                default:
                    return null;
            }
        }

        private static void InsertRow(IConnection conn, string cls, string instance, string property, object value)
        {
            var insert = new Insert(AppStateTable) { Connection = conn };
            // Every property row gets its own new RecId.
            insert.SetValue("RecId", ODB.NewGuid(conn.ApplicationID));
            insert.SetValue(ClassField, cls);
            insert.SetValue(InstanceField, instance);
            insert.SetValue(PropertyField, property);
            // The overload that takes the insert writes the value into the column that matches the
            // tag.
            SetValue(insert, GetPropertyType(value), value);
            insert.Execute();
        }

        /// <summary>
        /// A null instance or property widens the delete, and both null removes every row of the
        /// class.
        /// </summary>
        private static void DeleteRows(IConnection conn, string cls, string instance, string property)
        {
            var delete = new Delete(AppStateTable) { Connection = conn };
            delete.AddWhere(r => r.tf[ClassField] == cls);
            if (instance != null)
            {
                delete.AddWhere(r => r.tf[InstanceField] == instance);
            }
            if (property != null)
            {
                delete.AddWhere(r => r.tf[PropertyField] == property);
            }
            delete.Execute();
        }

        /// <summary>
        /// Whole-number types and enums are tagged integer, and double and float are tagged float.
        /// Anything else, strings included, is tagged text, so an enum reads back from the integer
        /// column rather than as the enum type.
        /// </summary>
        private static string GetPropertyType(object value)
        {
            if (value == null)
            {
                return "null";
            }
            if (value is bool)
            {
                return "boolean";
            }
            if (value is int || value is long || value is short || value is byte || value is Enum)
            {
                return "integer";
            }
            if (value is decimal || value is double || value is float)
            {
                return "float";
            }
            if (value is DateTime)
            {
                return "datetime";
            }
            return "text";
        }

        /// <summary>
        /// One stored property, without its class, which the caller already knows.
        /// </summary>
        private class StateRow
        {
            public string Instance { get; set; }

            public string Property { get; set; }

            public object Value { get; set; }
        }
    }
}
