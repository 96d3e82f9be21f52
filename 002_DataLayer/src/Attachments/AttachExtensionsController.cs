/*
 * Loads, adds and removes entries in the allowed-extensions table. Add and Remove normalize their
 * input the same way, and Add loads the current list first so a duplicate is skipped.
 * AttachmentsController reads this list to decide whether a file name may be attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer.Attachments
{
    /// <summary>
    /// The list of file extensions allowed for attachments. An extension is stored without the dot, in lower case, and is its own record id.
    /// </summary>
    public static class AttachExtensionsController
    {
        private const string ExtensionsTable = "Bradalin_def_attach_extensions";
        private const string ExtensionField = "Extension";

        /// <summary>
        /// Opens and disposes its own connection for each call.
        /// </summary>
        public static IEnumerable<string> LoadAllowedAttachExtensions(ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                return LoadAllowedAttachExtensions(connection);
            }
        }

        public static IEnumerable<string> LoadAllowedAttachExtensions(IConnection connection)
        {
            var result = new List<string>();
            using (var query = new Query() { Connection = connection })
            {
                query.AddField(ExtensionField);
                query.AddTable(ExtensionsTable);
                // Results come back sorted by extension.
                query.AddOrderBy(r => r.tf[ExtensionField]);
                foreach (Record r in query)
                {
                    result.Add(r.tf[ExtensionField].FetchString());
                }
            }
            return result;
        }

        public static void AddAllowedAttachExtensions(string extension, IConnection connection)
        {
            string normalized = Normalize(extension);
            // Empty normalized input and an existing entry (compared ignoring case) are silent
            // no-ops; e.g. " .PDF" normalizes to "pdf" and is skipped when "pdf" is already
            // present.
            if (string.IsNullOrEmpty(normalized) || LoadAllowedAttachExtensions(connection).Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                return;
            }
            using (var insert = new Insert(ExtensionsTable) { Connection = connection })
            {
                insert.SetValue("RecId", normalized);
                insert.SetValue(ExtensionField, normalized);
                insert.Execute();
            }
        }

        /// <summary>
        /// Deletes by the normalized value, so ".Txt" removes "txt"; a missing entry just deletes
        /// nothing.
        /// </summary>
        public static void RemoveAllowedAttachExtensions(string extension, IConnection connection)
        {
            string normalized = Normalize(extension);
            if (string.IsNullOrEmpty(normalized))
            {
                return;
            }
            using (var delete = new Delete(ExtensionsTable) { Connection = connection })
            {
                delete.AddWhere(r => r.tf[ExtensionField] == normalized);
                delete.Execute();
            }
        }

        private static string Normalize(string extension)
        {
            // Trims spaces, strips leading dots and lower-cases invariantly, and null stays null;
            // e.g. " ..JPG " becomes "jpg".
            return extension?.Trim().TrimStart('.').ToLowerInvariant();
        }
    }
}
