/*
 * Reads the stored translations of one language from the translations table into a dictionary of
 * grid rows. It either takes all of them or filters them by the user who created or changed them
 * and by a date range. Both readers call ReadStringsData, which builds one query and adds a where
 * for each filter given. It then hands each record, with its column names, to
 * ReadAllStringsGridRow to fill the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DataLayer;

namespace SaaS.WebUI
{
    public static partial class StringCollector
    {
        private const string TranslationsTable = "Bradalin_def_translations";

        /// <summary>
        /// Reads the stored translations of a language, keyed like the collected strings (culture + object type + object name + property, lower case).
        /// </summary>
        private static Dictionary<string, StringsGridRow> GetAllStringsData(string toLanguage, ISessionContext context)
        {
            return ReadStringsData(toLanguage, null, null, null, null, context);
        }

        /// <summary>
        /// Reads the stored translations of a language, limited to one user's changes unless user is "all", and to a date range of the
        /// creation ("created") or last change (any other datetype) when the dates are given.
        /// </summary>
        private static Dictionary<string, StringsGridRow> GetTranslationStringsData(string toLanguage, string user, string loginID, string datetype, string fdate, string tdate, ISessionContext context)
        {
            // A datetype of "created", in any case, filters on the creator and creation time.
            // Anything else, including null, uses the modifier and the last-modified time.
            bool byCreation = string.Equals(datetype, "created", StringComparison.OrdinalIgnoreCase);
            // An empty user or "all" means no user filter. Any other user value filters on
            // loginID, not on the user string itself.
            string userFilter = string.IsNullOrEmpty(user) || string.Equals(user, "all", StringComparison.OrdinalIgnoreCase) ? null : loginID;
            // The to-date gets one day added because ReadStringsData compares it with <. A to-date
            // of day D becomes the start of D+1, so rows from all of day D are kept.
            return ReadStringsData(toLanguage, userFilter, byCreation ? "t1.CreatedBy" : "t1.ModifiedBy",
                ParseDate(fdate), ParseDate(tdate)?.AddDays(1), context, byCreation ? "t1.CreatedDateTime" : "t1.LastModifiedDateTime");
        }

        private static DateTime? ParseDate(string value)
        {
            DateTime date;
            // Parses with the invariant culture and treats the value as UTC. Blank or unparseable
            // text gives null, and any time of day is dropped.
            if (!string.IsNullOrWhiteSpace(value) && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date))
            {
                return date.Date;
            }
            return null;
        }

        /// <summary>
        /// userField is used only when userId is set, and dateField only when a date is given.
        /// GetAllStringsData passes neither, so its query filters on culture alone.
        /// </summary>
        private static Dictionary<string, StringsGridRow> ReadStringsData(string toLanguage, string userId, string userField, DateTime? fromDate, DateTime? toDate, ISessionContext context, string dateField = "t1.LastModifiedDateTime")
        {
            var data = new Dictionary<string, StringsGridRow>();
            using (var connection = new Connection(context))
            using (var q = new Query() { Connection = connection })
            {
                q.AddTable(new global::DataLayer.QuerySyntax.Table(TranslationsTable, "t1"));
                q.AddFields("t1.Culture", "t1.ObjectType", "t1.ObjectName", "t1.PropertyName", "t1.InEnglish", "t1.Translation",
                    "t1.CreatedBy", "t1.CreatedDateTime", "t1.ModifiedBy", "t1.LastModifiedDateTime");
                // The culture filter is applied on every call.
                q.AddWhere(r => r.tf["t1.Culture"] == toLanguage);
                if (!string.IsNullOrEmpty(userId))
                {
                    q.AddWhere(r => r.tf[userField] == userId);
                }
                if (fromDate.HasValue)
                {
                    DateTime from = fromDate.Value;
                    // The from-date is inclusive (>=) and the to-date exclusive (<). The lambda
                    // captures the plain DateTime copied above rather than the nullable.
                    q.AddWhere(r => r.tf[dateField] >= (DataValue)from);
                }
                if (toDate.HasValue)
                {
                    DateTime to = toDate.Value;
                    q.AddWhere(r => r.tf[dateField] < (DataValue)to);
                }
                foreach (Record r in q)
                {
                    // These column names must match those listed in AddFields above, with the t1
                    // alias.
                    ReadAllStringsGridRow(data, r, "t1.InEnglish", "t1.Translation", "t1.CreatedBy", "t1.CreatedDateTime", "t1.ModifiedBy", "t1.LastModifiedDateTime", context);
                }
            }
            return data;
        }
    }
}
