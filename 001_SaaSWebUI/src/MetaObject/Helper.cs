/*
 * Wraps the data layer for web UI code. Insert, Update and Delete hand the work to ObjectSave,
 * while the Select overloads build an ObjectQuery, run it on a Connection and flatten each Record
 * into a dictionary keyed by field name, or into a JSDataTable of column names and rows. Each
 * Select opens and disposes its own connection, except the overload that takes an IConnection,
 * which runs on the caller's connection. XmlAttributeDictionary maps a string dictionary onto the
 * attributes of a single XML element for XmlSerializer. GetFilteredObjectsList returns name and
 * display-name pairs for tables the session may view, filtered by a name prefix and sorted.
 */
using AppServer;
using DataLayer;
using minSDK;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceHelpers;
using SaaS.WebUI.Action;
using SaaS.WebUI.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Web;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using AppServer.Settings;
using DataLayer.Security;

namespace SaaS.WebUI.MetaObject {
    /// <summary>
    /// Each entry is stored as one attribute of the element, so any child content of the element is
    /// read past and discarded, never kept.
    /// </summary>
    [Serializable]
    public class XmlAttributeDictionary : Dictionary<string, string>, System.Xml.Serialization.IXmlSerializable {
        public System.Xml.Schema.XmlSchema GetSchema() { return null; }
        public void ReadXml(System.Xml.XmlReader reader) {
            // With no attributes, Skip still moves the reader past the element, leaving it on the
            // next node as XmlSerializer expects after ReadXml.
            if (!reader.HasAttributes) {
                reader.Skip();
                return;
            }
            if (reader.MoveToFirstAttribute()) {
                do {
                    // Add throws on a key already present, so reading into a dictionary that
                    // already holds one of these attribute names fails.
                    Add(reader.Name, reader.Value);
                } while (reader.MoveToNextAttribute());
            }
            // The reader is sitting on the last attribute here; it must return to the element so
            // that Skip passes over the whole element and its children.
            reader.MoveToElement();
            reader.Skip();
        }
        public void WriteXml(System.Xml.XmlWriter writer) {
            // Only attributes are written, with no namespace; XmlSerializer writes the enclosing
            // element itself.
            foreach (string key in Keys) {
                writer.WriteAttributeString(key, this[key]);
            }
        }
    }
    public class Helper {

        public static SaveAndActionResponse Insert(string tableRef, Dictionary<string, object> values, ISessionContext context) {
            // Each save call gets a new ExecuteAction, so no action state is shared between calls.
            return ObjectSave.InsertObject(context, tableRef, values, new ExecuteAction());
        }

        public static SaveAndActionResponse Update(string tableRef, string id, Dictionary<string, object> values, ISessionContext context) {
            return ObjectSave.UpdateObject(context, tableRef, id, values, new ExecuteAction());
        }

        public static void Delete(string tableRef, string id, ISessionContext context) {
            ObjectSave.DeleteObject(context, tableRef, id, new ExecuteAction());
        }

        public static List<Dictionary<string, object>> Select(string tableRef, WhereList where, ISessionContext context) {
            // The results are copied into a list before return, so the rows stay usable after the
            // connection is disposed.
            using (Connection conn = new Connection(context)) {
                return Select(tableRef, where, context, conn);
            }
        }

        public static List<Dictionary<string, object>> Select(XElement query, ISessionContext context) {
            return Select(query, null, context);
        }

        public static List<Dictionary<string, object>> Select(XElement query, IDictionary<string, object> queryParams, ISessionContext context) {
            List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
            using (Connection conn = new Connection(context)) {
                XmlQuery parser = new XmlQuery(context, query, queryParams);
                // When parsing reports errors, an empty list is returned with no exception, which
                // looks the same as a query that matched no rows.
                if (parser.Errors.Count == 0) {
                    ObjectQuery objectQuery = parser.GetQuery();
                    objectQuery.Connection = conn;
                    foreach (Record rec in objectQuery) {
                        var values = new Dictionary<string, object>();
                        foreach (ObjectTable objectTable in objectQuery.Tables) {
                            foreach (var kvp in objectTable.Fields) {
                                // Keys from every table go into one dictionary, so if two tables
                                // share a field key, the later table's value overwrites the
                                // earlier one.
                                values[kvp.Key] = rec.of[kvp.Value].GetValue();
                            }
                        }
                        results.Add(values);
                    }
                }
                return results;
            }
        }

        public static List<Dictionary<string, object>> Select(ObjectQueryDefinition query, ISessionContext context) {
            return Select(query, null, context);
        }

        public static List<Dictionary<string, object>> Select(ObjectQueryDefinition query, IDictionary<string, object> queryParams, ISessionContext context) {
            List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
            using (Connection conn = new Connection(context)) {
                // Same flow as the XElement overload, except that the query comes from an
                // ObjectQueryDefinition read by ObjectQueryReader.
                ObjectQueryReader parser = new ObjectQueryReader(context, query, queryParams);
                if (parser.Errors.Count == 0) {
                    ObjectQuery objectQuery = parser.GetQuery();
                    objectQuery.Connection = conn;
                    foreach (Record rec in objectQuery) {
                        var values = new Dictionary<string, object>();
                        foreach (ObjectTable objectTable in objectQuery.Tables) {
                            foreach (var kvp in objectTable.Fields) {
                                values[kvp.Key] = rec.of[kvp.Value].GetValue();
                            }
                        }
                        results.Add(values);
                    }
                }
                return results;
            }
        }

        public static JSDataTable SelectJSTable(ObjectQueryDefinition query, ISessionContext context) {
            return SelectJSTable(query, null, context);
        }

        public static JSDataTable SelectJSTable(ObjectQueryDefinition query, IDictionary<string, object> QueryParams, ISessionContext context) {
            JSDataTable results = new JSDataTable();
            using (Connection conn = new Connection(context)) {
                ObjectQueryReader parser = new ObjectQueryReader(context, query, QueryParams);
                if (parser.Errors.Count == 0) {
                    List<string> fields = new List<string>();
                    ObjectQuery objectQuery = parser.GetQuery();
                    objectQuery.Connection = conn;
                    foreach (Record rec in objectQuery) {
                        var rown = new List<object>();
                        foreach (ObjectTable objectTable in objectQuery.Tables) {
                            foreach (var kvp in objectTable.Fields) {
                                rown.Add(rec.of[kvp.Value].GetValue());
                                // Column names are gathered only while results.Fields is still
                                // empty, which holds during the first row, so names and row values
                                // follow the same table and field order.
                                if (results.Fields.Count == 0)
                                    fields.Add(kvp.Key);
                            }
                        }
                        // Fields is set once, after the first row; with no rows, Fields keeps
                        // whatever JSDataTable starts with.
                        if (results.Fields.Count == 0)
                            results.Fields = fields;
                        results.addRow(rown);
                    }
                }
                return results;
            }
        }


        public static List<Dictionary<string, object>> Select(string tableRef, WhereList where, ISessionContext context, IConnection conn) {
            List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
            // Password fields are masked rather than returned in clear.
            ObjectQuery objectQuery = new ObjectQuery(context, false, PasswordFieldBehavior.Mask, null);
            objectQuery.Connection = conn;
            var refInfo = objectQuery.AddTable(tableRef);
            foreach (var iField in refInfo.Table.Fields) {
                // A field is added only if the session has view access to it, so fields the user
                // may not see are not selected.
                objectQuery.AddFieldIfHasViewAccess(refInfo.TableKey, iField.Value.FieldName);
            }
            if (where != null) {
                // A null where list means no filter; otherwise each expression is added to the
                // query in list order.
                foreach (Expression<Func<Record, bool>> exp in where) {
                    objectQuery.AddWhere(exp);
                }
            }

            foreach (Record rec in objectQuery) {
                var values = new Dictionary<string, object>();
                foreach (var kvp in refInfo.Fields) {
                    values[kvp.Key] = rec.of[kvp.Value].GetValue();
                }
                results.Add(values);
            }
            return results;
        }

        /// <summary>
        /// name is a case-insensitive prefix filter; a null or empty name keeps every table the
        /// session can view.
        /// </summary>
        public static List<Array> GetFilteredObjectsList(string name, SessionContext context) {
            List<System.Array> filteredObjectsList = new List<System.Array>();
            List<NameDisplayPair> result = new List<NameDisplayPair>(MetadataUtils.GetAllTableDisplayNames(context));

            foreach (var item in result) {
                bool removeFromFilteredObjectsList = false;
                if(!string.IsNullOrEmpty(name))
                    removeFromFilteredObjectsList = !item.Name.ToLowerInvariant().StartsWith(name.ToLowerInvariant());
                // The view right is checked for each table, so the list holds only tables the
                // session may view.
                if (DataLayer.Security.Authorization.HasObjectRight(context, item.Name, SecurityRight.View) && !removeFromFilteredObjectsList) {
                    filteredObjectsList.Add(new string[] { item.Name, item.DisplayName });
                }
            }
            // Each entry is {Name, DisplayName}; sorting compares element 0, the table name, with
            // string.CompareTo, which uses the current culture.
            filteredObjectsList.Sort((x, y) => ((string)x.GetValue(0)).CompareTo(y.GetValue(0)));

            return filteredObjectsList;
        }
    }
}
