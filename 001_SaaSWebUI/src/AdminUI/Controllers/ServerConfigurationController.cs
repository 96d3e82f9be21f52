/*
 * Reads and changes the SQL Server full-text search setup for the current tenant. Covered areas
 * are the supported languages, the default language setting, the existing indexes on
 * business-object tables, and rebuilding those indexes under a new language. Most methods accept
 * an optional outer connection and close only a connection they opened themselves, so the caller
 * owns any connection it passes in. A rebuild reports progress through an IProgress callback.
 * Rebuild state is kept in the shared cache under a tenant-scoped key: it is written by
 * UpdateFullTextIndexesRebuildState and read once by GetFullTextIndexesRebuildState, which drops
 * terminal states after returning them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using DataLayer;
using DataLayer.DataTypes;
using DataLayer.IntegrationLayer;
using DataLayer.Localization;

using HEAT.Cache;

using MetaDataDefinition;
using MetaDataDefinition.Cache;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

using MSSQLServer;

using ServiceManager.Logging;

namespace SaaS.WebUI.AdminUI.Controllers
{
    internal partial class ServerConfigurationController
    {
        /// <summary>
        /// Option identifier passed to GetServerConfigurationOption when reading the server-level
        /// default language.
        /// </summary>
        private const int DefaultFullTextLanguageSysConfigID = 1126;
        internal const string FTIR = "FTIR";

        private ISessionContext SessionContext { get; set; }

        internal ServerConfigurationController(ISessionContext sessionContext)
        {
            SessionContext = sessionContext;
        }

        internal virtual IEnumerable<FullTextLanguage> GetFullTextLanguages(IConnection outerConnection = null)
        {
            var connection = outerConnection ?? new Connection(SessionContext);
            try
            {
                // The deferred Select is safe after the connection closes, because the dictionary
                // it projects is already fully built.
                return GetFullTextLanguagesDictionary(connection).Select(l => new FullTextLanguage { LCID = l.Key, Name = l.Value });
            }
            finally
            {
                if (outerConnection == null)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Maps each lcid to its language name, as listed by the server for full-text use.
        /// </summary>
        internal virtual Dictionary<int, string> GetFullTextLanguagesDictionary(IConnection outerConnection = null)
        {
            var connection = outerConnection ?? new Connection(SessionContext);
            try
            {
                var result = new Dictionary<int, string>();
                var q = new Query {Connection = connection};
                // The fulltext_languages view is read from the server's system schema rather than
                // the tenant's tables.
                q.AddTable(new QuerySyntax.Table("fulltext_languages", null, MSSQLServer.Schema.SystemSchemaName, null, null));
                q.AddFields(new[] { "lcid", "name" });
                foreach (var r in q)
                {
                    // Dictionary.Add throws if the view ever yields the same lcid twice.
                    result.Add((int)r.tf["lcid"].GetValue(), r.tf["name"].FetchString());
                }
                return result;
            }
            finally
            {
                if (outerConnection == null)
                {
                    connection.Close();
                }
            }
        }

        internal virtual int GetDefaultFullTextLanguageLCID(IConnection outerConnection = null)
        {
            var connection = outerConnection ?? new Connection(SessionContext);
            try
            {
                var defaultFtLanguage = SystemSettingsController.Get(connection, "MSSQLServer", "DefaultFullTextLanguage");
                // Falls back to -1 when the stored setting is missing or not a boxed int.
                return defaultFtLanguage is int value ? value : -1;
            }
            finally
            {
                if (outerConnection == null)
                {
                    connection.Close();
                }
            }
        }

        internal virtual int GetServerDefaultFullTextLanguageLCID(IConnection outerConnection = null)
        {
            var connection = outerConnection ?? new Connection(SessionContext);
            try
            {
                // The direct cast throws if the option value is null or not an int.
                return (int)GetServerConfigurationOption(DefaultFullTextLanguageSysConfigID, null);
            }
            finally
            {
                if (outerConnection == null)
                {
                    connection.Close();
                }
            }
        }

        internal virtual void SetDefaultFullTextLanguage(int lcid, ChangeLogState changeLogState)
        {
            // Validation opens its own connection through the default argument, so an unsupported
            // lcid is rejected before anything is written.
            if (!GetFullTextLanguagesDictionary().ContainsKey(lcid))
            {
                throw new ArgumentException("The Full-Text Language with specified locale identifier is not supported.");
            }
            // Writes the same MSSQLServer/DefaultFullTextLanguage setting that
            // GetDefaultFullTextLanguageLCID reads back.
            SystemSettingsController.Update((ISessionContextEx)SessionContext, changeLogState, "MSSQLServer", "DefaultFullTextLanguage", lcid, false);
        }

        internal virtual IEnumerable<FullTextIndex> GetBusinessObjectsFullTextIndexes(IConnection outerConnection = null)
        {
            var connection = outerConnection ?? new Connection(SessionContext);
            try
            {
                // Every existing full-text index is fetched once and reused, both to pick the
                // tables and to expand their columns.
                FulltextSearchIndex[] existedIndexes = SchemaUtility.GetFulltextIndexes(connection.CreateCommand().Connection);
                // The Select is lazy and each table's writable metadata loads during the foreach
                // below, while the connection is still open.
                IEnumerable<TableMetaData> ftTablesMeta = GetFullTextIndexedTables(existedIndexes, connection).Select(t => Meta.Writable.Get<TableMetaData>(t.TableRef, SessionContext, connection));
                var languagePacks = LocalizationUtils.GetSupportedLanguagePacks(false, SessionContext, connection);

                var result = new List<FullTextIndex>();

                foreach (var tableMeta in ftTablesMeta)
                {
                    Dictionary<string, FieldMetaData>.ValueCollection fields = tableMeta.GetOwnFieldsWritable(SessionContext, connection).Values;
                    // Builds the names of each localizable field plus its per-language column
                    // variants; it is lazy and re-enumerated on each Any call.
                    IEnumerable<string> localizedFields = fields.Where(f => f.IsLocalizable).SelectMany(f => LocalizationUtils.GetLocalizedColumnNames(f.FieldName, languagePacks).Concat(new[] { f.FieldName }));

                    // Yields one entry per indexed column of an index whose object name matches
                    // the table, case-insensitively. A column is kept only if it is an own field
                    // or a localized variant. int.Parse throws if a column's language text is not
                    // numeric.
                    result.AddRange(
                        existedIndexes.Where(fti => string.Equals(fti.ObjectName, tableMeta.TableName, StringComparison.OrdinalIgnoreCase)).SelectMany(fti => fti.Columns, (fti, c) => new FullTextIndex
                                                                                                                                     {
                                                                                                                                         TableRef = tableMeta.TableRef,
                                                                                                                                         TableName = fti.ObjectName,
                                                                                                                                         ColumnName = c.Name,
                                                                                                                                         IsLocalized = localizedFields.Any(f => string.Equals(f, c.Name, StringComparison.OrdinalIgnoreCase)),
                                                                                                                                         Language = int.Parse(c.Language)
                                                                                                                                     })
                        .Where(ftc => fields.Any(f => string.Equals(f.FieldName, ftc.ColumnName, StringComparison.OrdinalIgnoreCase)) || localizedFields.Any(f => string.Equals(f, ftc.ColumnName, StringComparison.OrdinalIgnoreCase))));
                }

                return result;
            }
            finally
            {
                if (outerConnection == null)
                {
                    connection.Close();
                }
            }
        }

        internal IEnumerable<TableMetaData> GetFullTextIndexedTables(IEnumerable<FulltextSearchIndex> fullTextIndexes = null, IConnection outerConnection = null)
        {
            var connection = outerConnection ?? new Connection(SessionContext);
            try
            {
                fullTextIndexes = fullTextIndexes ?? SchemaUtility.GetFulltextIndexes(connection.CreateCommand().Connection);
                // Tables are matched to indexes by name, ignoring case. ToList runs the query
                // before the finally block can close the connection.
                return Meta.Readonly.GetAll<ITableMetaData>(SessionContext, connection).Where(t => fullTextIndexes.Any(fti => string.Equals(fti.ObjectName, t.TableName, StringComparison.OrdinalIgnoreCase))).Cast<TableMetaData>().ToList().Clone();
            }
            finally
            {
                if (outerConnection == null)
                {
                    connection.Close();
                }
            }
        }

        internal virtual void RebuildFullTextIndexes(IList<TableMetaData> tables, int lcid, IProgress<FullTextIndexesRebuildState> updateHandler = null)
        {
            double progress = 0;
            try
            {
                using (var connection = new Connection(SessionContext))
                {
                    // An unsupported lcid throws here, inside the try, so the catch still reports
                    // Failed with progress 0.
                    if (!GetFullTextLanguagesDictionary(connection).ContainsKey(lcid))
                    {
                        throw new ArgumentException("The full-text language with the specified locale identifier is not supported.");
                    }
                    updateHandler?.Report(new FullTextIndexesRebuildState { Progress = progress, Status = RebuildStatus.Running });
                    // The transaction id is set once, before any table is touched, so every
                    // per-table metadata update shares it.
                    ChangeLogger.SetTxIdInSessionContext((ISessionContextEx)SessionContext);
                    for (var i = 0; i < tables.Count; i++)
                    {
                        RebuildBusinessObjectFullTextIndex(tables[i], lcid, connection);
                        if (updateHandler != null)
                        {
                            // Progress is the fraction of tables done; with 4 tables the reports
                            // are 0.25, 0.5 and 0.75 while Running, then 1.0 as Completed. With an
                            // empty list, only the initial Running report is sent.
                            progress = (double) (i + 1) / (double) tables.Count;
                            updateHandler.Report(new FullTextIndexesRebuildState
                                                 {
                                                     Progress = progress,
                                                     Status = progress < 1 ? RebuildStatus.Running : RebuildStatus.Completed
                                                 });
                        }
                    }
                }
            }
            catch (Exception)
            {
                if (updateHandler != null)
                {
                    updateHandler.Report(new FullTextIndexesRebuildState
                    {
                        Progress = progress,
                        Status = RebuildStatus.Failed
                    });
                }
                // Rethrows with the original stack after the Failed report.
                throw;
            }
        }

        internal virtual FullTextIndexesRebuildState GetFullTextIndexesRebuildState()
        {
            string key = GetFullTextIndexesRebuildCacheKey().ToString();
            var value = HeatCacheController.Cache.GetValue<FullTextIndexesRebuildState>(key);
            // Completed and Failed states are removed once read, so the next call returns null; a
            // Running state stays until it is overwritten.
            if (value != null && (value.Status == RebuildStatus.Completed || value.Status == RebuildStatus.Failed))
            {
                DeleteFullTextIndexesRebuildState();
            }
            return value;
        }

        internal virtual void UpdateFullTextIndexesRebuildState(FullTextIndexesRebuildState rebuildState)
        {
            string key = GetFullTextIndexesRebuildCacheKey().ToString();
            // Any previous entry is removed before inserting, and the new entry expires seven days
            // after the current UTC time.
            HeatCacheController.Cache.Delete(key);
            HeatCacheController.Cache.Insert(key, rebuildState, HeatCacheExpirationSetting.FromDate(DateTime.UtcNow.AddDays(7)));
        }

        internal virtual void DeleteFullTextIndexesRebuildState()
        {
            var key = GetFullTextIndexesRebuildCacheKey();
            HeatCacheController.Cache.Delete(key);
        }

        private void RebuildBusinessObjectFullTextIndex(TableMetaData tableMeta, int lcid, IConnection connection)
        {
            // Three checks must pass before a rebuild: the index exists, at least one of its
            // fields is a table field, and at least one is missing from the table or
            // non-localizable.
            if (tableMeta.FullTextSearchIndex == null ||
                !tableMeta.FullTextSearchIndex.Fields.Any(f => tableMeta.Fields.TryGetValue(f.Key, out _)) ||
                !tableMeta.FullTextSearchIndex.Fields.Any(f => !tableMeta.Fields.TryGetValue(f.Key, out var field) || !field.IsLocalizable))
            {
                // no full text index was created yet, none of its columns exist in the table or no non-localized columns exist, so there is nothing to update
                return;
            }
            try
            {
                // The index is dropped before its metadata changes, and the finally block
                // recreates it. This holds even if the update throws, so the table is not left
                // without an index.
                DDL.DropFullTextSearchIndex(connection, tableMeta.TableName);
                foreach (var field in tableMeta.FullTextSearchIndex.Fields.Where(f => tableMeta.Fields.ContainsKey(f.Key)))
                {
                    // Only non-localizable fields get the new language; localizable columns keep
                    // their own term. For lcid 1033, LanguageTerm becomes "1033".
                    if (!tableMeta.Fields[field.Key].IsLocalizable)
                    {
                        field.Value.LanguageTerm = lcid.ToString();
                    }
                }
                Meta.Writable.Update(tableMeta, SessionContext, connection);
            }
            finally
            {
                DDL.RecreateFullTextSearchIndex(connection, SessionContext, tableMeta);
            }
        }

        private HeatCacheKey GetFullTextIndexesRebuildCacheKey()
        {
            // The key is built from the session's application id, so each tenant has its own
            // rebuild state.
            return HeatCacheKeyFactory.GetTenantSettingsKey(SessionContext.ApplicationID(), HeatCacheKeyFactory.TenantSettingsType.FullTextIndexRebuild);
        }
    }

    internal class FullTextLanguage
    {
        public int LCID { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// One indexed column, with the table it belongs to, whether it is a localized column, and its
    /// lcid.
    /// </summary>
    internal class FullTextIndex
    {
        public string TableRef { get; set; }

        public string TableName { get; set; }

        public string ColumnName { get; set; }

        public bool IsLocalized { get; set; }

        public int Language { get; set; }
    }

    internal class FullTextIndexesRebuildState
    {
        /// <summary>
        /// Fraction from 0 to 1 of tables processed so far.
        /// </summary>
        public double Progress { get; set; }

        public RebuildStatus Status { get; set; }
    }
}
