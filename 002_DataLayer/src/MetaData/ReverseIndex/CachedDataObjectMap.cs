/*
 * Reads every row of one named table into memory, filling one instance of a caller-chosen type per
 * row by reflection. The connection is opened for the session held in the HttpContext.Current
 * items, so BuildQuery needs a current request that carries that session.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.MetaData.ReverseIndex
{
    public class CachedDataObjectMap
    {
        public CachedDataObjectMap(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; }

        // the table's rows for the tenant of the current request's session, one T each whose (text) properties are
        // the fields of the same names
        public IQueryable<T> BuildQuery<T>() where T : class
        {
            var session = (ISessionContext)System.Web.HttpContext.Current.Items[SaaS.WebUI.ContextConst.SessionContext];
            // Only writable properties are mapped, and each property name is requested as a field
            // of the table.
            var properties = typeof(T).GetProperties().Where(p => p.CanWrite).ToArray();
            var rows = new List<T>();
            using (var connection = new Connection(session))
            using (var query = new Query())
            {
                query.Connection = connection;
                query.AddTable(TableName);
                query.AddFields(properties.Select(p => p.Name));
                foreach (var r in query)
                {
                    var row = Activator.CreateInstance<T>();
                    foreach (var p in properties)
                        p.SetValue(row, (string)r.tf[p.Name]);
                    rows.Add(row);
                }
            }
            // Every call re-reads the table; LINQ applied to the returned IQueryable runs in
            // memory over the list.
            return rows.AsQueryable();
        }
    }
}
