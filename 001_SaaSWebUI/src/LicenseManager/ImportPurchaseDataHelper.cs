/*
 * Checks whether the file named by one purchase data import record has already been imported
 * successfully, by this or any other import record.
 */
using System;
using DataLayer;

namespace SaaS.WebUI.LicenseManager
{
    public static class ImportPurchaseDataHelper
    {
        private const string PurchaseDataImportTableRef = "FRS_LM_PurchaseDataImport#";

        public static bool PurchaseDataImportFileExists(string dataImportRecId, ISessionContext context)
        {
            var query = new ObjectQuery(context);
            ObjectTable table = query.AddTable(PurchaseDataImportTableRef);
            string key = table.Table.PrimaryKeyFieldRef;
            query.AddFields(table.TableKey, key, "FileName", "ImportStatus");

            string fileName = null;
            var imported = new System.Collections.Generic.List<Tuple<string, string>>();
            using (query.Connection = new Connection(context))
            {
                // Reads every import row once: it notes the file name of the requested record and
                // collects each row whose ImportStatus is Success, ignoring case.
                foreach (Record r in query)
                {
                    string recId = r.of[table, key].GetString();
                    string name = r.of[table, "FileName"].GetString();
                    if (string.Equals(recId, dataImportRecId, StringComparison.OrdinalIgnoreCase))
                    {
                        fileName = name;
                    }
                    if (string.Equals(r.of[table, "ImportStatus"].GetString(), "Success", StringComparison.OrdinalIgnoreCase))
                    {
                        imported.Add(Tuple.Create(recId, name));
                    }
                }
            }

            // Example: record X names data.csv; if any Success row, X included, also names
            // data.csv in any case, the result is true; an unknown record id or an empty name
            // gives false.
            return !string.IsNullOrEmpty(fileName)
                && imported.Exists(i => string.Equals(i.Item2, fileName, StringComparison.OrdinalIgnoreCase));
        }
    }
}
