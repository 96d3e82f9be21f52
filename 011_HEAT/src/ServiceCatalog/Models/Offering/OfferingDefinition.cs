/*
 * Loads a request offering (its template row, parameters, categories and fulfillment plans) into
 * an OfferingDefinitionZipData snapshot, and can write such a snapshot back as a new offering.
 * Template and parameter rows are read through metadata-driven object queries. Category and plan
 * rows are read through plain queries filtered on the template link. SaveCopy inserts the template
 * under a fresh id and a new name, then re-parents every parameter, category and plan row onto
 * that id. An instance either loads on construction or wraps an existing snapshot, such as one
 * returned by GetOfferingDefinitionZipData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DataLayer;
using HEAT.ObjectMatching.Localization;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace HEAT.ServiceCatalog.Models.Offering
{
    public class OfferingDefinition
    {
        /// <summary>
        /// Object table references carry a trailing '#'; SaveCopy trims it when it stores the
        /// parent category of copied parameters.
        /// </summary>
        private const string TemplateTableRef = "ServiceReqTemplate#";
        private const string ParameterTableRef = "ServiceReqTemplateParam#";
        /// <summary>
        /// Parameter rows point to their template through this link together with a category field
        /// that holds the template table name.
        /// </summary>
        private const string ParentLinkField = "ParentLink_RecID";
        private const string ParentCategoryField = "ParentLink_Category";
        private const string NameField = "Name";
        /// <summary>
        /// Link column through which category and plan rows point at their offering; it is the
        /// query filter, not one of the fields read.
        /// </summary>
        private const string TemplateLinkField = "ServiceReqTemplateLink_RecID";
        private const string CategoryTable = "ServiceReqTemplateCategory";
        private const string PlanTable = "ServiceReqFulfillmentPlan";
        /// <summary>
        /// Only these columns of the category and plan tables are read and later copied, so any
        /// other columns of those rows are not carried into a copy.
        /// </summary>
        private static readonly string[] CategoryFields = { "ServiceReqCategoryLink_RecID" };
        private static readonly string[] PlanFields = { "FulfillmentPlanType", "WorkflowId", "QuickActionId", "EmailTo", "EmailSubject", "EmailBody" };

        /// <summary>
        /// Fields skipped when copying rows, so a copy does not take the source's key or its
        /// creation and modification values; matching ignores case, like the field maps Load
        /// builds.
        /// </summary>
        private static readonly HashSet<string> SystemFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RecId", "CreatedBy", "CreatedDateTime", "LastModBy", "LastModDateTime"
        };

        /// <summary>
        /// Snapshot this instance reads and copies from; each constructor either sets it or throws,
        /// so it is never null after construction.
        /// </summary>
        private readonly OfferingDefinitionZipData data;

        /// <summary>
        /// Opens its own connection just for the load and disposes it before returning; a missing
        /// offering makes Load throw here.
        /// </summary>
        public OfferingDefinition(string offeringId, ISessionContext sessionContext, ILocalizationController localization,
            Func<string, ISessionContext, string> exportWorkflow)
        {
            using (var connection = new Connection(sessionContext))
            {
                data = Load(offeringId, sessionContext, connection, localization);
            }
        }

        /// <summary>
        /// Loads over the caller's connection, which is not disposed here and remains the caller's
        /// to manage.
        /// </summary>
        public OfferingDefinition(string offeringId, ISessionContext sessionContext, ILocalizationController localization,
            Func<string, ISessionContext, string> exportWorkflow, IConnection connection, bool forExport)
        {
            data = Load(offeringId, sessionContext, connection, localization);
        }

        public OfferingDefinition(OfferingDefinitionZipData data, ISessionContext sessionContext)
        {
            // Rejects null so that the name properties and SaveCopy can dereference the snapshot
            // directly.
            this.data = data ?? throw new ArgumentNullException(nameof(data));
        }

        /// <summary>
        /// Comes from the template's Name field at load, or from the Name attribute when
        /// deserialized; it can be null.
        /// </summary>
        public string TempateName
        {
            get { return data.TemplateData.Name; }
        }

        /// <summary>
        /// Load copies Name into this unchanged, so for a loaded offering both properties return
        /// the same value.
        /// </summary>
        public string LocalizedTemplateName
        {
            get { return data.TemplateData.LocalizedName; }
        }

        /// <summary>
        /// Returns the held snapshot itself, not a copy, without touching the database; changes
        /// made to it also affect later SaveCopy calls.
        /// </summary>
        public OfferingDefinitionZipData GetOfferingData(ISessionContext sessionContext, IConnection connection)
        {
            return data;
        }

        /// <summary>
        /// Loads one snapshot per id, and a null id array means every offering in the template
        /// table. Because Load throws on an unknown id, one bad id fails the whole call. A null
        /// offeringContext passes no localization.
        /// </summary>
        public static OfferingDefinitionZipData[] GetOfferingData(ISessionContext sessionContext, IConnection connection, OfferingContext offeringContext,
            Func<string, ISessionContext, string> exportWorkflow, string[] offeringIds)
        {
            IEnumerable<string> ids = offeringIds ?? ReadIds(sessionContext, connection);
            return ids.Select(id => Load(id, sessionContext, connection, offeringContext == null ? null : offeringContext.Localization)).ToArray();
        }

        public static OfferingDefinitionZipData GetOfferingDefinitionZipData(Stream stream)
        {
            XElement root = XElement.Load(stream);
            // Accepts either a single Offering root or a wrapper whose children are offerings; for
            // a wrapper only the first Offering child is returned, and null when none matches.
            IEnumerable<XElement> offerings = root.Name.LocalName == "Offering" ? new[] { root } : root.Elements();
            return OfferingDefinitionSerializer.Deserialize(offerings).FirstOrDefault();
        }

        /// <summary>
        /// Writes the snapshot back as a new offering named newName over one new connection and
        /// returns the new template id.
        /// </summary>
        public string SaveCopy(ILocalizationController localization, string newName, Func<IExecuteAction> createAction,
            Func<string, ISessionContext, ExpressionMetaData> parseExpression, Action<string, IConnection, ISessionContext> updateWorkflowTrigger,
            Func<ISessionContext, IConnection, string, string, string, string, string> updateWorkflow, ISessionContext sessionContext,
            Microsoft.AspNetCore.Http.HttpContext httpContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                // The id is generated before any insert because every parameter, category and plan
                // row links to it.
                string newId = ODB.NewGuid(sessionContext.ApplicationID());
                var insert = new ObjectInsert(sessionContext) { Connection = connection };
                insert.AddTable(TemplateTableRef);
                insert.SetValue("RecId", newId);
                // Copies every non-system template field, including Name; the explicit Name is
                // written after this loop so that newName comes last for that field.
                foreach (KeyValuePair<string, string> field in data.TemplateData.Fields.Where(f => !SystemFields.Contains(f.Key)))
                {
                    insert.SetValue(field.Key, field.Value);
                }
                insert.SetValue(NameField, newName);
                insert.Execute();

                // Each parameter becomes a new row with a fresh key; its parent link and category
                // are written again after the copied fields so that they target the new template.
                foreach (Dictionary<string, string> parameter in data.Parameters)
                {
                    var parameterInsert = new ObjectInsert(sessionContext) { Connection = connection };
                    parameterInsert.AddTable(ParameterTableRef);
                    parameterInsert.SetValue("RecId", ODB.NewGuid(sessionContext.ApplicationID()));
                    foreach (KeyValuePair<string, string> field in parameter.Where(f => !SystemFields.Contains(f.Key)))
                    {
                        parameterInsert.SetValue(field.Key, field.Value);
                    }
                    parameterInsert.SetValue(ParentLinkField, newId);
                    // Parent category is the template table name without the '#', e.g.
                    // "ServiceReqTemplate#" becomes "ServiceReqTemplate".
                    parameterInsert.SetValue(ParentCategoryField, TemplateTableRef.TrimEnd('#'));
                    parameterInsert.Execute();
                }

                // Category and plan rows go through WriteLinkedRows, which gives each one a new
                // key and the new template link.
                WriteLinkedRows(CategoryTable, data.Categories, newId, connection);
                WriteLinkedRows(PlanTable, data.FulfillmentPlans, newId, connection);
                return newId;
            }
        }

        /// <summary>
        /// Reads every template id with no filter; GetOfferingData uses it when it is given no ids.
        /// </summary>
        private static IEnumerable<string> ReadIds(ISessionContext sessionContext, IConnection connection)
        {
            var query = new ObjectQuery(sessionContext) { Connection = connection };
            ObjectTable table = query.AddTable(TemplateTableRef);
            ObjectField recId = query.AddField(table.TableKey, "RecId");
            var ids = new List<string>();
            foreach (Record r in query)
            {
                ids.Add(r.of[recId].GetString());
            }
            return ids;
        }

        /// <summary>
        /// Builds one snapshot: the template row by RecId, parameters by parent link, and
        /// categories and plans by template link. Throws when no template row matches, which also
        /// happens when the table metadata is missing, because ReadRecords then returns an empty
        /// list. Matches beyond the first template row are ignored.
        /// </summary>
        private static OfferingDefinitionZipData Load(string offeringId, ISessionContext sessionContext, IConnection connection, ILocalizationController localization)
        {
            var result = new OfferingDefinitionZipData();
            List<Dictionary<string, string>> templates = ReadRecords(TemplateTableRef, "RecId", offeringId, sessionContext, connection);
            if (templates.Count == 0)
            {
                throw new Exception(S._S("Request offering {0} was not found.", offeringId));
            }

            result.TemplateData.RecId = offeringId;
            result.TemplateData.Fields = templates[0];
            string name;
            // A template row without a Name field leaves Name null instead of throwing.
            result.TemplateData.Name = templates[0].TryGetValue(NameField, out name) ? name : null;
            result.TemplateData.LocalizedName = result.TemplateData.Name;
            result.Parameters = ReadRecords(ParameterTableRef, ParentLinkField, offeringId, sessionContext, connection);
            result.Categories = ReadLinkedRows(CategoryTable, CategoryFields, offeringId, connection);
            result.FulfillmentPlans = ReadLinkedRows(PlanTable, PlanFields, offeringId, connection);
            return result;
        }

        // the offering's rows of a table without business-object metadata (its categories, its fulfilment plan)
        private static List<Dictionary<string, string>> ReadLinkedRows(string table, string[] fields, string offeringId, IConnection connection)
        {
            using (var query = new Query { Connection = connection })
            {
                query.AddFields(fields);
                query.AddTable(table);
                // The link column filters the rows but is not among the returned fields;
                // WriteLinkedRows sets it from the target id instead.
                query.AddWhere(r => r.tf[TemplateLinkField] == offeringId);
                // Each row becomes a case-insensitive map from requested field to string value; a
                // plan row, for example, gives six keys from FulfillmentPlanType to EmailBody.
                return query.Select(r => fields.ToDictionary(f => f, f => r.tf[f].FetchString(), StringComparer.OrdinalIgnoreCase)).ToList();
            }
        }

        /// <summary>
        /// Inserts each row into a plain table with a new key, all of its fields, and the link to
        /// offeringId, which is written after the row's own fields; an empty list inserts nothing.
        /// </summary>
        private static void WriteLinkedRows(string table, List<Dictionary<string, string>> rows, string offeringId, IConnection connection)
        {
            foreach (Dictionary<string, string> row in rows)
            {
                using (var insert = new Insert(table) { Connection = connection })
                {
                    insert.SetValue("RecId", ODB.NewGuid());
                    foreach (KeyValuePair<string, string> field in row)
                    {
                        insert.SetValue(field.Key, field.Value);
                    }
                    insert.SetValue(TemplateLinkField, offeringId);
                    insert.Execute();
                }
            }
        }

        /// <summary>
        /// Reads every row whose keyField equals keyValue, with all fields the table metadata
        /// defines, into case-insensitive maps of strings. Returns an empty list when the metadata
        /// lookup yields null.
        /// </summary>
        private static List<Dictionary<string, string>> ReadRecords(string tableRef, string keyField, string keyValue, ISessionContext sessionContext, IConnection connection)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
            var records = new List<Dictionary<string, string>>();
            if (table == null)
            {
                return records;
            }

            var query = new ObjectQuery(sessionContext) { Connection = connection };
            ObjectTable objectTable = query.AddTable(tableRef);
            List<string> fields = table.Fields.Keys.ToList();
            query.AddFields(objectTable.TableKey, fields);
            query.AddWhere(r => r.of[objectTable, keyField] == keyValue);
            foreach (Record r in query)
            {
                var record = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string field in fields)
                {
                    // Null database values stay null; all other values are converted with the
                    // invariant culture, so text does not depend on server culture, e.g. 1.5
                    // becomes "1.5" and never "1,5".
                    record[field] = r.of[objectTable, field].IsNull() ? null : Convert.ToString(r.of[objectTable, field].GetValue(), System.Globalization.CultureInfo.InvariantCulture);
                }
                records.Add(record);
            }
            return records;
        }
    }
}
