/*
 * Builds the data-layer query that reads one business object's records for a search source. It
 * selects RecId, LastModDateTime, every available field and the title and preview fields, all
 * under one table alias. When the table ref names a subtype, the query is limited to that subtype;
 * when an age in days applies, it is limited to recently modified rows. The names of localizable
 * fields go back through the out list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ObjectMatchingModels = HEAT.ObjectMatching.Models;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class ElasticSearchController
    {
        private const string SearchSourceAlias = "t";
        private const string KnowledgeTablePrefix = "Knowledge";

        private DataLayer.Query GetSearchQuery(ISessionContext context, ObjectMatchingModels.SearchSource target, IConnection connection,
            string targetTableRef, string titleField, string previewField, int age, int kbage, out List<string> localizedFields)
        {
            localizedFields = new List<string>();
            var table = Meta.Readonly.Get<ITableMetaData>(targetTableRef, context, connection);
            // An unknown table ref stops the build with an ArgumentException naming the target
            // parameter.
            if (table == null)
            {
                throw new ArgumentException(string.Format("Business object {0} was not found.", targetTableRef), "target");
            }

            var query = new DataLayer.Query { Connection = connection };
            query.AddTable(new QuerySyntax.Table(table.TableName, SearchSourceAlias));

            // The set ignores case, so a title or preview field already among the available fields
            // is selected only once, whatever its casing.
            var fields = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "RecId", "LastModDateTime" };
            foreach (var field in table.Fields.Where(f => IsFieldAvailable(f.Value)))
            {
                fields.Add(field.Key);
                if (field.Value.IsLocalizable)
                {
                    localizedFields.Add(field.Key);
                }
            }
            foreach (var field in new[] { titleField, previewField }.Where(f => !string.IsNullOrEmpty(f)))
            {
                fields.Add(field);
            }
            foreach (var field in fields)
            {
                query.AddField(SearchSourceAlias + "." + field);
            }

            // Text after the first '#' is the subtype; for example "Obj#Sub" gives "Sub". A ref
            // with no '#', or a table with no type selector field, adds no subtype filter.
            var hashIndex = targetTableRef.IndexOf('#');
            var subtype = hashIndex >= 0 ? targetTableRef.Substring(hashIndex + 1) : string.Empty;
            if (!string.IsNullOrEmpty(subtype) && !string.IsNullOrEmpty(table.TypeSelectorFieldRef))
            {
                var selector = SearchSourceAlias + "." + table.TypeSelectorFieldRef;
                query.AddWhere(r => r.tf[selector] == subtype);
            }

            // Refs that start with Knowledge, in any case, use kbage and all others use age. Zero
            // or negative days skip the date filter, while 30 keeps only rows modified within 30
            // days of the current UTC time.
            var days = targetTableRef.StartsWith(KnowledgeTablePrefix, StringComparison.OrdinalIgnoreCase) ? kbage : age;
            if (days > 0)
            {
                var since = DateTime.UtcNow.AddDays(-days);
                var lastModified = SearchSourceAlias + ".LastModDateTime";
                query.AddWhere(r => r.tf[lastModified] >= (DataValue)since);
            }

            return query;
        }
    }
}
