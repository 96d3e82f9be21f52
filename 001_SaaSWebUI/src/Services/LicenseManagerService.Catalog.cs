/*
 * Reads single field values from catalog records and links catalog objects to their manufacturer.
 * LinkManufacturer takes the publisher GscId that Publisher links to the object. It looks up the
 * Manufacturer record carrying that GscId and links the two through the relationship Publisher
 * registers for the object's type. ReadField and FindRecIdByField each run one ObjectQuery on a
 * connection they open and dispose, and return the first row's value or null. The other helpers
 * are built on ReadField.
 */
using System.Collections.Generic;
using DataLayer;
using DataLayer.Catalog;

namespace SaaS.WebUI.Services
{
    public partial class LicenseManagerService
    {
        /// <summary>
        /// Table refs keep their trailing "#", as the query API expects them here.
        /// </summary>
        private const string ManufacturerTableRef = "Manufacturer#";
        private const string PurchaseDataImportTableRef = "FRS_LM_PurchaseDataImport#";

        /// <summary>
        /// For each catalog type, names the field whose value identifies a record.
        /// BuildUniqueSearchConditions returns null for any type not listed here.
        /// </summary>
        private static readonly Dictionary<CatalogObject.Type, string> UniqueFieldNames = new Dictionary<CatalogObject.Type, string>
        {
            { CatalogObject.Type.SKU, "PartNumber" },
            { CatalogObject.Type.Manufacturer, "Manufacturer" },
            { CatalogObject.Type.ProductFamily, "Name" },
            { CatalogObject.Type.SoftwareProduct, "Name" },
            { CatalogObject.Type.RecognitionRule, "Name" },
            { CatalogObject.Type.LicenseModel, "Name" },
            { CatalogObject.Type.SoftwareLanguage, "Language" }
        };

        /// <summary>
        /// Returns without linking, and without error, when the object has no linked publisher or
        /// its type has no relationship, including a relationship entry set to null.
        /// </summary>
        private void LinkManufacturer(string tableRef, CatalogObject.Type type, IGscCatalogObject catalogObject, ISessionContext context)
        {
            string manufacturerGscId = Publisher.LinkedTo(catalogObject);
            string relationship;
            if (string.IsNullOrEmpty(manufacturerGscId) || !Publisher.Relationship.TryGetValue(type, out relationship) || relationship == null)
            {
                return;
            }

            // The manufacturer is found by its GscId, not by its RecId, so the caller needs no
            // manufacturer RecId.
            string manufacturerRecId = FindRecIdByField(ManufacturerTableRef, "GscId", manufacturerGscId, context);
            if (!string.IsNullOrEmpty(manufacturerRecId))
            {
                // If no manufacturer record carries that GscId, nothing is linked.
                LinkObjects(context, tableRef, catalogObject.RecId, ManufacturerTableRef, manufacturerRecId, relationship);
            }
        }

        private static string GetGscId(CatalogObject.Type type, string tableRef, string recId, ISessionContext context)
        {
            return ReadField(tableRef, recId, "GscId", context);
        }

        /// <summary>
        /// Returns null both for an unmapped type and for an empty stored value, so callers cannot
        /// tell the two apart. Example: a SKU record whose PartNumber holds "A-100" gives one
        /// condition, PartNumber = "A-100".
        /// </summary>
        private static GscSearchCondition[] BuildUniqueSearchConditions(CatalogObject.Type type, string tableRef, string recId, ISessionContext context)
        {
            string fieldName;
            if (!UniqueFieldNames.TryGetValue(type, out fieldName))
            {
                return null;
            }

            string value = ReadField(tableRef, recId, fieldName, context);
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // The condition's TableRef is derived from the type by GetTableRefFromType; the
            // tableRef argument is used only to read the value.
            return new[]
            {
                new GscSearchCondition { TableRef = CatalogObject.GetTableRefFromType(type), FieldName = fieldName, Condition = "=", FieldValue = value }
            };
        }

        private static string GetPurchaseImportStatus(ISessionContext context, string dataImportRecId)
        {
            // A missing record and a null status both come back as an empty string.
            return ReadField(PurchaseDataImportTableRef, dataImportRecId, "ImportStatus", context) ?? string.Empty;
        }

        /// <summary>
        /// Filters on the table's primary key field, so at most the first matching row is read.
        /// Returns null when no row matches or when the field is null.
        /// </summary>
        private static string ReadField(string tableRef, string recId, string fieldName, ISessionContext context)
        {
            var query = new ObjectQuery(context);
            ObjectTable table = query.AddTable(tableRef);
            query.AddField(table.TableKey, fieldName);
            query.AddWhere(r => r.of[table, table.Table.PrimaryKeyFieldRef] == (DataValue)recId);
            using (query.Connection = new Connection(context))
            {
                foreach (Record r in query)
                {
                    // Returning from inside the loop ends the query after one record, and the
                    // using block still disposes the connection.
                    return r.of[table, fieldName].IsNull() ? null : r.of[table, fieldName].GetString();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the primary key of the first record whose field equals the value. If several
        /// records match, the one kept is whichever the query yields first; returns null when none
        /// match.
        /// </summary>
        private static string FindRecIdByField(string tableRef, string fieldName, string value, ISessionContext context)
        {
            var query = new ObjectQuery(context);
            ObjectTable table = query.AddTable(tableRef);
            query.AddField(table.TableKey, table.Table.PrimaryKeyFieldRef);
            query.AddWhere(r => r.of[table, fieldName] == (DataValue)value);
            using (query.Connection = new Connection(context))
            {
                foreach (Record r in query)
                {
                    return r.of[table, table.Table.PrimaryKeyFieldRef].GetString();
                }
            }
            return null;
        }
    }
}
