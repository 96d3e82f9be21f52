namespace DataLayer.MetadataPatches
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using MetaDataDefinition.Revisions.R1;

    using SaaS.Shared.Collections.Extensions;

    /// <summary>
    /// The fix for relationship display name patch. Changes relationships display name.
    /// </summary>
    internal static class FixRelationshipDisplayNamePatch
    {
        /// <summary>
        /// Analyzes and applies the patch for fix for relationship display name.
        /// </summary>
        /// <param name="sessionContext">The session context.</param>
        /// <returns>Tuple objects with the applied changes and errors collected.</returns>
        public static Tuple<List<string>, List<string>> Apply(ISessionContext sessionContext)
        {
            ChangeLogger.SetTxIdInSessionContext(sessionContext as ISessionContextEx);
            return FixRelationshipDisplayName(sessionContext, new SimpleLogger());
        }

        /// <summary>
        /// Renames the relationship display name.
        /// </summary>
        /// <param name="sessionContext">The session context.</param>
        /// <param name="logger">The logger to log changes to appsrv and to collect changes so that the maintenance file contains a log.</param>
        /// <returns>Tuple objects with the applied changes and errors collected.</returns>
        private static Tuple<List<string>, List<string>> FixRelationshipDisplayName(ISessionContext sessionContext, SimpleLogger logger)
        {
            Tuple<List<string>, List<string>> changes = new Tuple<List<string>, List<string>>(new List<string>(), new List<string>());
            try
            {
                Dictionary<string, TableMetaData> metadata = GetTableDefinitions(sessionContext);
                Dictionary<TableMetaData, string> tablesWithRelationshipsChanged = new Dictionary<TableMetaData, string>();
                foreach (TableMetaData tableDefinition in metadata.Values)
                {
                    bool hasChanged = false;
                    List<string> relationshipChanged = new List<string>();
                    foreach (var relationship in tableDefinition.Relationships.Where(p => p.Value.DisplayName.IsNullOrEmpty()))
                    {
                        relationship.Value.DisplayName = relationship.Value.DesignerName;
                        relationshipChanged.Add(relationship.Value.DesignerName);
                        hasChanged = true;
                    }

                    if (hasChanged)
                    {
                        tablesWithRelationshipsChanged.Add(tableDefinition, string.Join(",", relationshipChanged));
                    }
                }

                foreach (var table in tablesWithRelationshipsChanged)
                {
                    changes.Item1.Add("Updating business object " + table.Key.TableRef + "->Relationships->'" + table.Value + "'.");
                    SaveUpdatedTableMetaData(sessionContext, table.Key);
                }
            }
            catch (Exception exception)
            {
                changes.Item2.Add(exception.ToString());
            }

            return changes;
        }

        /// <summary>
        /// Gets the table definition objects.
        /// </summary>
        /// <param name="sessionContext">The instance of <see cref="ISessionContext"/>.</param>
        /// <returns>A dictionary of the TableMetaData by table name.</returns>
        private static Dictionary<string, TableMetaData> GetTableDefinitions(ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                var query = new Query { Connection = connection };

                query.AddTable("Bradalin_def_tables");
                query.AddFields(new[] { "TableRef", "Definition" });

                var result = new Dictionary<string, TableMetaData>();
                foreach (var item in query)
                {
                    string tableName = item.tf["TableRef"].FetchString();
                    if (!tableName.StartsWith("Audit_"))
                    {
                        result.Add(
                                    tableName,
                                    JsonReadWrite.JsonSerializer.Instance.Deserialize<TableMetaData>(item.tf["Definition"].FetchString()));
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Saves a TableMetaData.
        /// </summary>
        /// <param name="sessionContext">The session context.</param>
        /// <param name="definition">The TableMetaData.</param>
        private static void SaveUpdatedTableMetaData(ISessionContext sessionContext, TableMetaData definition)
        {
            Meta.Writable.Update(definition, sessionContext);
        }
    }
}
