/*
 * Compares table metadata against the live database schema and returns every mismatch as a
 * MessageLog entry instead of throwing. Validate stores the cultures, raises UpdateProgress, then
 * InitialiseSchemaState loads all schema tables through the connection and regroups the metadata
 * by SQL table name. CheckObjectSchemaConsistency then walks the metadata against the schema,
 * walks the schema back against the metadata, and lists missing system tables. The instance fields
 * are per-run state shared by these steps, so InitialiseSchemaState must run before any check.
 * Static helpers at the end classify DBDataType values and SQL type names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using DataLayer;
using DataLayer.SqlExtension;

using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.Extension;
using FieldType = MetaDataDefinition.Revisions.R1.FieldType;


namespace SaaS.WebUI.MetadataValidation
{
    /// <summary>
    /// The class carries two BatchModeAttriubute tags, IISRestart and BatchOnly, but every
    /// MessageLog the validator builds is stamped with BatchModeEnum.BatchOnly whatever the tags
    /// say.
    /// </summary>
    [BatchModeAttriubute(BatchModeEnum.IISRestart)]
    [BatchModeAttriubute(BatchModeEnum.BatchOnly)]

    /// <summary>
    /// This module will validate the consistency of the metadata (JSON files) and the database schema.
    /// </summary>
    public class CheckSchemaConsistency : IValidator
    {

        /// <summary>
        /// Metadata regrouped for lookup. AllTableMetadata is keyed by TableRef; TableToFields,
        /// TableToIndexes and TableToFtIndexes are keyed by SQL TableName and hold one entry per
        /// metadata sharing that table. InitialiseSchemaState replaces the whole object, so one
        /// instance reused across runs starts clean each time.
        /// </summary>
        private SimplifyTableMetadata _simplifyTableMetadata;
        /// <summary>
        /// Schema tables read from the database, keyed by table name. The metadata pass looks each
        /// TableName up here, while the schema pass and the system table check iterate or probe the
        /// whole dictionary.
        /// </summary>
        private Dictionary<string, SchemaTableInfo> _schemaAllTable;
        /// <summary>
        /// Culture names taken from the validator parameters. Each becomes a column suffix with '-'
        /// turned into '_', so "en-US" gives "_en_US". A null list throws once a localizable field
        /// is reached, and Validate turns that into its generic error entry.
        /// </summary>
        private List<string> _cultures;
        /// <summary>
        /// Built from the session context at the start of CheckObjectSchemaConsistency. Only its
        /// Exists flag is read, to decide whether "Profile" is handled as a system table.
        /// </summary>
        private IdentityStore _identityStore;

        /// <summary>
        /// Delegate used to update the progress messages while the check is running.
        /// </summary>
        public event UpdateMetadataValidatorRunProgressDelegate UpdateProgress;

        /// <summary>
        /// Module constructor.
        /// </summary>
        public CheckSchemaConsistency()
        {
            
        }

        /// <summary>
        /// This function executes the consistency check between the metadata and the database schema.
        /// </summary>
        /// <param name="validatorParams"></param>
        /// <param name="sessionContext">SessionContext to use. Tenant and CredentialIdentType is used from this object.</param>
        /// <param name="connection">Pre-opened connection to the database.</param>
        public List<MessageLog> Validate(ValidatorParams validatorParams, ISessionContext sessionContext, IConnection connection)
        {
            // Messages from the checks are added only after CheckObjectSchemaConsistency returns,
            // so if any step throws, the caller receives just the single generic error entry and
            // none of the messages found before the exception.
            var result = new List<MessageLog>();
            _cultures = validatorParams.Cultures;
            try
            {
                // Progress is reported once, before any schema work starts. With no subscriber the
                // event is null and the call is skipped.
                if (UpdateProgress != null)
                {
                    UpdateProgress(BatchModeEnum.BatchOnly);
                }

                // Must run first: it fills _schemaAllTable and _simplifyTableMetadata, which every
                // later check reads without testing for null.
                InitialiseSchemaState(validatorParams, connection);                

                result.AddRange(CheckObjectSchemaConsistency(validatorParams, sessionContext));
            }
            catch (Exception e)
            {
                // Any exception, whether from the schema query, a duplicate TableRef or a missing
                // dictionary key, ends up here as one Generic entry with an empty table name and
                // the exception text as the message.
                result.Add(new MessageLog
                {
                    BORef = "",
                    BatchMode = BatchModeEnum.BatchOnly,
                    MetadataType = MetaDataTypeEnum.Osaca,
                    MetadataSubType = MetadataSubTypeEnum.Generic,
                    ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_GenericError,
                    ReplacementValues = new MessageParameters
                    {
                        { "table", ""},
                        {"message", e.Message},
                    }
                }) ;
            }

            return result;
        }

        /// <summary>
        /// Reads the full schema in one query, then walks the metadata once to build the lookup
        /// maps. For every metadata entry it always creates the TableToFields, TableToIndexes and
        /// TableToFtIndexes keys for its TableName, even when there is nothing to store, so the
        /// schema pass can index all three maps directly once TableToFields has the name.
        /// </summary>
        private void InitialiseSchemaState(ValidatorParams validatorParams, IConnection connection)
        {
            _schemaAllTable = SchemaQuery.GetAllSchemaTableInfo(connection);
            _simplifyTableMetadata = new SimplifyTableMetadata();

            foreach (var tableMetaData in validatorParams.TableMetaDatas)
            {
                var tableName = tableMetaData.TableName;
                // Dictionary.Add throws on a repeated TableRef, which aborts the whole run into
                // the generic error entry.
                _simplifyTableMetadata.AllTableMetadata.Add(tableMetaData.TableRef, tableMetaData);

                #region fields
                //this is for applications where the same logical table can exist in multiple databases
                //in this case table would have the tableref appended to it
                if (!_simplifyTableMetadata.TableToFields.ContainsKey(tableName))
                {
                    // Two refs that share one TableName, for example "Accounting#1" and
                    // "Accounting#2" both naming table "Accounting", end up under one key holding
                    // two field dictionaries. A schema column then counts as known if either of
                    // them has it.
                    _simplifyTableMetadata.TableToFields.Add(tableName, new List<Dictionary<string, FieldMetaData>>());
                }

                _simplifyTableMetadata.TableToFields[tableName].Add(tableMetaData.Fields);
                #endregion

                #region indexes
                //the Indexes may not be here, do not add to the TableToIndexes if not necessary
                if (!_simplifyTableMetadata.TableToIndexes.ContainsKey(tableName))
                {
                    // The list is created even for tables without indexes, so the schema pass can
                    // read TableToIndexes[tableName] without a key check.
                    _simplifyTableMetadata.TableToIndexes.Add(tableName, new List<Dictionary<string, IndexMetaData>>());
                }

                // Only non-empty index dictionaries are added, so a list can stay empty, and then
                // every schema index of that table counts as unknown in the schema pass.
                if (tableMetaData.Indexes != null && tableMetaData.Indexes.Count > 0)
                {
                    _simplifyTableMetadata.TableToIndexes[tableName].Add(tableMetaData.Indexes);
                }
                #endregion

                #region full-text indexes
                //There could be multiple metadata for the same SQL table.
                //In this case, there is only one FTI for the SQL table per tenant database.
                //So we need to keep a list of all FTI from all the metadata.
                if (!_simplifyTableMetadata.TableToFtIndexes.ContainsKey(tableName))
                {
                    // As with indexes, the key always exists for each metadata TableName; an empty
                    // list means no metadata for that SQL table defines a full-text index.
                    _simplifyTableMetadata.TableToFtIndexes.Add(tableName, new List<FullTextSearchIndexMetaData>());
                }

                if (tableMetaData.FullTextSearchIndex != null)
                {
                    // Every full-text definition for the table is kept, so the schema pass accepts
                    // a full-text column if any one of them lists it.
                    _simplifyTableMetadata.TableToFtIndexes[tableName].Add(tableMetaData.FullTextSearchIndex);
                }

                #endregion
            }
        }

        /// <summary>
        /// Runs three passes and returns all messages in that order. First, each metadata table is
        /// checked against the schema: fields, link columns, indexes, primary key and full-text
        /// index. Second, each non-system schema table is checked back against the metadata for
        /// unknown tables, columns, indexes and full-text columns. Third, each expected system
        /// table that is absent from the schema is reported. The session context is used here only
        /// for the identity store and passed on for relationship lookups and the primary key view
        /// check.
        /// </summary>
        private IEnumerable<MessageLog> CheckObjectSchemaConsistency(ValidatorParams validatorParams, ISessionContext sessionContext)
        {
            var messagesResult = new List<MessageLog>();
            // Created here and not in the constructor because it needs the session context of this
            // call.
            _identityStore = new IdentityStore(sessionContext);

            // Metadata pass: one iteration per TableRef, so a SQL table shared by several metadata
            // entries is checked once for each of them.
            foreach (var tableMetaData in _simplifyTableMetadata.AllTableMetadata.Values)
            {
                var tableName = tableMetaData.TableName;
                // A metadata table absent from the schema yields one TableDoesNotExist entry, and
                // all of its field, index, key and full-text checks are skipped.
                if (!_schemaAllTable.ContainsKey(tableName))
                {
                    messagesResult.Add(new MessageLog
                    {
                        BORef = tableMetaData.TableRef,
                        BatchMode = BatchModeEnum.BatchOnly,
                        MetadataType = MetaDataTypeEnum.Osaca,
                        MetadataSubType = MetadataSubTypeEnum.Table,
                        TableName = "Frs_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_TableDoesNotExist,
                        ReplacementValues = new MessageParameters
                        {
                            { "tableRef", tableMetaData.TableRef},
                            { "table", tableName}
                        }
                    });
                    continue;
                }

                var schemaTable = _schemaAllTable[tableName];
                var schemaColumn = schemaTable.columns;
                // "U" or "V", stamped on every message for this table; see GetTableType.
                var tableType = GetTableType(schemaTable);

                foreach (var fieldMetaData in tableMetaData.Fields)
                {
                    var fieldMeta = fieldMetaData.Value;

                    // Only stored fields are compared with columns; fields with Stored false are
                    // skipped entirely, including their localized variants.
                    if (fieldMeta.Stored)
                    {
                        #region dataType check
                        // A link field is not looked up as a column itself. Its value lives in two
                        // stored companion fields, an id field and a category field, and those are
                        // checked instead.
                        if (fieldMeta.FieldType == FieldType.Link)
                        {
                            //There may be members of the FieldMetaData class that would work better
                            string link_recid_name = fieldMeta.FieldName + "_RecID";
                            // Default companion names are derived from the field name, so a link
                            // "Owner" expects "Owner_RecID" and "Owner_Category". When a Link
                            // definition is present, its LinkIdFieldRef and LinkCategoryFieldRef
                            // replace both defaults.
                            string link_category_name = fieldMeta.FieldName + "_Category";
                            if (fieldMeta.Link != null)
                            {
                                link_recid_name = fieldMeta.Link.LinkIdFieldRef;
                                link_category_name = fieldMeta.Link.LinkCategoryFieldRef;
                            }

                            //there has been a problem with the computed link fields where the actual 
                            //stored fields were not included in the DB schema
                            FieldMetaData recIdField = null;
                            // TryGetValue leaves the variable null when no field of that name
                            // exists in this table's metadata, which the test below relies on.
                            tableMetaData.Fields.TryGetValue(link_recid_name, out recIdField);

                            FieldMetaData categoryField = null;
                            tableMetaData.Fields.TryGetValue(link_category_name, out categoryField);

                            // A missing companion field in the metadata gives LinkFieldNotFound.
                            // If the field exists but its column does not, nothing is reported
                            // here; the outer loop reaches that field on its own and, if it is
                            // stored, reports its missing column there.
                            if (recIdField == null)
                            {
                                messagesResult.Add(new MessageLog
                                {
                                    BORef = tableMetaData.TableRef,
                                    BatchMode = BatchModeEnum.BatchOnly,
                                    MetadataType = MetaDataTypeEnum.Osaca,
                                    MetadataSubType = MetadataSubTypeEnum.Field,
                                    TableName = "Frs_def_tables",
                                    TableIdValue = tableMetaData.TableRef,
                                    JsonIdValue = fieldMetaData.Key,
                                    TableType = tableType,
                                    ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_LinkFieldNotFound,
                                    ReplacementValues = new MessageParameters
                                    {
                                        { "linkfield", fieldMetaData.Key},
                                        { "table", tableName},
                                        { "field", link_recid_name}
                                    }
                                });
                            }
                            else if (schemaColumn.ContainsKey(recIdField.FieldName))
                            {
                                // The ContainsKey guard is required: the four validators index the
                                // column dictionary directly by FieldName and would throw on a
                                // missing column. The id field gets the unique index check as
                                // well; the category field below does not.
                                messagesResult.AddRange(ValidateFieldDataType(recIdField, tableMetaData, tableType, schemaColumn));
                                messagesResult.AddRange(ValidateFieldLength(recIdField, tableMetaData, tableType, schemaColumn));
                                messagesResult.AddRange(ValidateFieldNullable(recIdField, tableMetaData, tableType, schemaColumn));
                                messagesResult.AddRange(ValidateFieldUniqueIndex(recIdField, tableMetaData, schemaTable, tableType));
                            }

                            if (categoryField == null)
                            {
                                messagesResult.Add(new MessageLog
                                {
                                    BORef = tableMetaData.TableRef,
                                    BatchMode = BatchModeEnum.BatchOnly,
                                    MetadataType = MetaDataTypeEnum.Osaca,
                                    MetadataSubType = MetadataSubTypeEnum.Field,
                                    TableName = "Frs_def_tables",
                                    TableIdValue = tableMetaData.TableRef,
                                    JsonIdValue = fieldMetaData.Key,
                                    TableType = tableType,
                                    ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_LinkFieldNotFound,
                                    ReplacementValues = new MessageParameters
                                    {
                                        { "linkfield", fieldMetaData.Key},
                                        { "table", tableName},
                                        { "field", link_category_name}
                                    }
                                });
                            }
                            else if (schemaColumn.ContainsKey(categoryField.FieldName))
                            {
                                // Category companion: same data type, length and nullability
                                // checks as the id field, but no unique index check.
                                messagesResult.AddRange(ValidateFieldDataType(categoryField, tableMetaData, tableType, schemaColumn));
                                messagesResult.AddRange(ValidateFieldLength(categoryField, tableMetaData, tableType, schemaColumn));
                                messagesResult.AddRange(ValidateFieldNullable(categoryField, tableMetaData, tableType, schemaColumn));                                
                            }
                            

                            //check link relationship
                            if (fieldMeta.Link != null)
                            {
                                // The relationship check runs only when the link has a Link
                                // definition with a LinkTableRef; a default-named link is checked
                                // for its columns alone.
                                var link = fieldMeta.Link;
                                if (link.LinkTableRef != null)
                                {
                                    TableMetaData linkTable;
                                    // The target is searched among the metadata of this run, by
                                    // TableRef. A target missing from the metadata gives
                                    // LinkTableNotFound, even if the SQL table exists.
                                    _simplifyTableMetadata.AllTableMetadata.TryGetValue(link.LinkTableRef, out linkTable);
                                    if (linkTable != null)
                                    {
                                        // Looks up a relationship from this table to the link
                                        // target keyed on the id field. A null result is reported
                                        // as LinkFieldRelationshipNotFound.
                                        var constraints = tableMetaData.FindRelationshipByForeignKey(sessionContext, linkTable, link.LinkIdFieldRef);

                                        if (constraints == null)
                                        {
                                            messagesResult.Add(new MessageLog
                                            {
                                                BORef = tableMetaData.TableRef,
                                                BatchMode = BatchModeEnum.BatchOnly,
                                                MetadataType = MetaDataTypeEnum.Osaca,
                                                MetadataSubType = MetadataSubTypeEnum.Field,
                                                TableName = "Frs_def_tables",
                                                TableIdValue = tableMetaData.TableRef,
                                                JsonIdValue = fieldMetaData.Key,
                                                TableType = tableType,
                                                ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_LinkFieldRelationshipNotFound,
                                                ReplacementValues = new MessageParameters
                                                {
                                                    { "linkfield", fieldMetaData.Key},
                                                    { "tableRef", tableMetaData.TableRef},
                                                    { "relationship", link.LinkTableRef}
                                                }
                                            });
                                        }
                                    }
                                    else
                                    {
                                        // Target metadata not found: both the tableRef and
                                        // relationship parameters carry LinkTableRef.
                                        messagesResult.Add(new MessageLog
                                        {
                                            BORef = tableMetaData.TableRef,
                                            BatchMode = BatchModeEnum.BatchOnly,
                                            MetadataType = MetaDataTypeEnum.Osaca,
                                            MetadataSubType = MetadataSubTypeEnum.Field,
                                            TableName = "Frs_def_tables",
                                            TableIdValue = tableMetaData.TableRef,
                                            JsonIdValue = fieldMetaData.Key,
                                            TableType = tableType,
                                            ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_LinkTableNotFound,
                                            ReplacementValues = new MessageParameters
                                            {
                                                { "linkfield", fieldMetaData.Key},
                                                { "tableRef", link.LinkTableRef},
                                                { "relationship", link.LinkTableRef}
                                            }
                                        });
                                    }
                                }
                            }
                        }
                        else if (!schemaColumn.ContainsKey(fieldMetaData.Key))
                        {
                            // A stored, non-link field whose dictionary key is not a column name
                            // gives FieldNotFound, and none of its type, length, nullability or
                            // unique checks run.
                            messagesResult.Add(new MessageLog
                            {
                                BORef = tableMetaData.TableRef,
                                BatchMode = BatchModeEnum.BatchOnly,
                                MetadataType = MetaDataTypeEnum.Osaca,
                                MetadataSubType = MetadataSubTypeEnum.Field,
                                TableName = "Frs_def_tables",
                                TableIdValue = tableMetaData.TableRef,
                                JsonIdValue = fieldMetaData.Key,
                                TableType = tableType,
                                ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_FieldNotFound,
                                ReplacementValues = new MessageParameters
                                {
                                    { "tableRef", tableMetaData.TableRef},
                                    { "column", fieldMetaData.Key},
                                    { "table", tableName}
                                }
                            });
                        }
                        else
                        {
                            #region localized
                            // A localizable field needs its base column, which the branch above
                            // already confirmed, plus one column per culture. For field "Title"
                            // and cultures "en-US" and "fr-CA", both "Title_en_US" and
                            // "Title_fr_CA" must exist, and each missing one is its own
                            // FieldNotFound entry.
                            if (fieldMeta.IsLocalizable)
                            {
                                foreach (var culture in _cultures)
                                {
                                    var fieldName_culture = fieldMetaData.Key + "_" + culture.Replace("-", "_");
                                    if (!schemaColumn.ContainsKey(fieldName_culture))
                                    {
                                        messagesResult.Add(new MessageLog
                                        {
                                            BORef = tableMetaData.TableRef,
                                            BatchMode = BatchModeEnum.BatchOnly,
                                            MetadataType = MetaDataTypeEnum.Osaca,
                                            MetadataSubType = MetadataSubTypeEnum.Field,
                                            TableName = "Frs_def_tables",
                                            TableIdValue = tableMetaData.TableRef,
                                            JsonIdValue = fieldMetaData.Key,
                                            TableType = tableType,
                                            ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_FieldNotFound,
                                            ReplacementValues = new MessageParameters
                                            {
                                                { "tableRef", tableMetaData.TableRef},
                                                { "column", fieldName_culture},
                                                { "table", tableName}
                                            }
                                        });
                                    }
                                }
                            }
                            #endregion

                            // The guard above tested the dictionary key, while these validators
                            // look up the column by FieldName; if the two differ and FieldName is
                            // not a column, the lookup throws and Validate reports a generic
                            // error.
                            messagesResult.AddRange(ValidateFieldDataType(fieldMeta, tableMetaData, tableType, schemaColumn));
                            messagesResult.AddRange(ValidateFieldLength(fieldMeta, tableMetaData, tableType, schemaColumn));
                            messagesResult.AddRange(ValidateFieldNullable(fieldMeta, tableMetaData, tableType, schemaColumn));
                            messagesResult.AddRange(ValidateFieldUniqueIndex(fieldMeta, tableMetaData, schemaTable, tableType));
                        }
                        #endregion
                    }
                }

                // Table-level checks run after all fields, for every metadata table that exists in
                // the schema, in the order indexes, primary key, full-text index.
                messagesResult.AddRange(ValidateIndexes(tableMetaData, schemaTable, tableType));
                messagesResult.AddRange(ValidatePrimaryKey(sessionContext, tableMetaData, schemaTable, tableType));

                messagesResult.AddRange(ValidateFullTextIndex(tableMetaData, schemaTable, tableType, schemaColumn));
            }

            #region reverse schema check

            var columnExceptions = new List<string>();

            //Raise exception for UF_ table in SQL schema, doesn't match meta-data
            var schemaExceptionToTableName = new List<string>() {"uf_", "__MigrationHistory"};

            //Table names like Accounting#2 should be replaced by Accounting. 
            //SchemaTableInfo's table name is not updated either, so there could be duplicates in the dictionary
            //it should be removed at the end, so there is no duplicates per-se
            var schemaTableMapping = new Dictionary<string, string>();


            //remove identityProviderTable so it doesn't
            var systemTableNames = new HashSet<String>(_systemTableNames);
            if (_identityStore.Exists)
            {
                // When an identity store exists, "Profile" is excluded from the schema pass and is
                // then required by the system table check at the end.
                systemTableNames.Add("Profile");
            }


            // Schema pass: walks every schema table except the system tables, which have no
            // metadata by design.
            var sortedSchemaAllTables = _schemaAllTable.Where(w => !systemTableNames.Contains(w.Key));
            foreach (var schemaTable in sortedSchemaAllTables)
            {
                var tableName = schemaTable.Key;
                var tableInfo = schemaTable.Value;

                var tableType = GetTableType(tableInfo);

                // Tables under the excluded prefixes get no message at all, neither missing
                // metadata nor column, index or full-text checks.
                if (!schemaExceptionToTableName.Any(tableName.StartsWith))
                {
                    //this is to handle databases with source table using #N as suffix, 
                    schemaTableMapping.Clear();
                    // Composite base tables are compared with the metadata of the name after the
                    // prefix, so "Frs_CompositeBase_Contact" is checked against metadata for
                    // "Contact". Recording the rename later switches off the full-text part of
                    // this pass for that table.
                    if (tableName.StartsWith("Frs_CompositeBase_"))
                    {
                        tableName = tableName.Replace("Frs_CompositeBase_", "");
                        schemaTableMapping.Add(schemaTable.Key, tableName);
                    }

                    // Lookup by SQL TableName, not TableRef, so a table is known if any metadata
                    // entry names it, whatever its ref suffix.
                    if (!_simplifyTableMetadata.TableToFields.ContainsKey(tableName))
                    {
                        messagesResult.Add(new MessageLog
                        {
                            BORef = tableName,
                            BatchMode = BatchModeEnum.BatchOnly,
                            MetadataType = MetaDataTypeEnum.Osaca,
                            MetadataSubType = MetadataSubTypeEnum.Table,
                            TableType = tableType,
                            ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_MetadataNotFoundRevTable,
                            ReplacementValues = new MessageParameters
                                {
                                    { "table", tableName}
                                }
                        });
                    }
                    else
                    {
                        // Each column must appear as a field key in at least one of the field
                        // dictionaries of the metadata that share this table name.
                        var schemaColumn = tableInfo.columns;
                        var tableFields = _simplifyTableMetadata.TableToFields[tableName];

                        foreach (var columnName in schemaColumn)
                        {
                            if (!tableFields.Any(field => field.ContainsKey(columnName.Key)))
                            {
                                //If there is a localized field, ex. USERNAME_CA, it will be ok if there isn't a USERNAME field. At least one culture should exist.
                                //If there is a column missing the same culture for another localized field, ex USERNAME_EN and DESCRIPTION_EN,
                                //it is caught by the table to fields iteration above.
                                if (!columnName.Key.Contains('_') || GetLocalizedFieldFromColumn(columnName.Key, _cultures) == null)
                                {
                                    if (!columnExceptions.Any(name => columnName.Key.EndsWith(name, StringComparison.InvariantCultureIgnoreCase)))
                                    {
                                        // Reported as a column that exists in the database but in
                                        // none of the metadata for this table.
                                        messagesResult.Add(new MessageLog
                                        {
                                            BORef = tableName,
                                            BatchMode = BatchModeEnum.BatchOnly,
                                            MetadataType = MetaDataTypeEnum.Osaca,
                                            MetadataSubType = MetadataSubTypeEnum.Field,
                                            TableName = "Frs_def_tables",
                                            TableIdValue = tableName,
                                            JsonIdValue = columnName.Key,
                                            TableType = tableType,
                                            ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_RemoveFromMetadataPossible,
                                            ReplacementValues = new MessageParameters
                                            {
                                                { "table", tableName},
                                                { "field", columnName.Key},
                                                { "tableRef", tableName}
                                            }
                                        });
                                    }
                                }
                            }
                        }

                        // The key exists, because InitialiseSchemaState creates TableToIndexes for
                        // every TableName that has TableToFields.
                        var tableIndexes = _simplifyTableMetadata.TableToIndexes[tableName];
                        foreach (var index in tableInfo.indexes)
                        {
                            // Only schema indexes whose name is in none of the metadata index
                            // dictionaries for this table go further; matched names are compared
                            // for uniqueness in ValidateIndexes.
                            if (!tableIndexes.Any(bo => bo.ContainsKey(index.Key)))
                            {
                                //Try to find a match for the BO name in the indexes
                                //Its job is to find the reverse FTS index. Basically if an unload process is run on Metadata, its possibile to lose FTS indexes for changes which ignores the table.
                                //For Example : if FTI exists in the schema but doesn't exist in WorkspaceAdmin then this will raise issue leading to restore should happen. 
                                string boRef = "";
                                // Picks the first metadata entry of type BO whose TableRef starts
                                // with the table name followed by '#', ignoring case. For table
                                // "Contact", ref "Contact#2" qualifies; "Contacts#1" does not.
                                foreach (var metadataTable in _simplifyTableMetadata.AllTableMetadata.Where(w => w.Value.TableRef.StartsWith(tableName + '#', StringComparison.InvariantCultureIgnoreCase) && w.Value.ObjectType == ObjectType.BO))
                                {
                                    boRef = metadataTable.Value.TableRef; //could be multiple match, just use the first
                                    break;
                                }

                                var indexColumns = index.Value.Columns;
                                // Without a matching BO, the fallback ref is the bare name plus
                                // '#', for example "Contact#". That exact key may not exist.
                                var dbRef = boRef.Length > 0 ? boRef : tableName + '#';
                                // FirstOrDefault on the dictionary returns a default pair when no
                                // key matches, and its Value is null; the null test in the loop
                                // below covers that case.
                                var tableMetaData = _simplifyTableMetadata.AllTableMetadata.Where(bo => bo.Key == dbRef).FirstOrDefault().Value;

                                bool extraColumn = false;
                                // Only key columns count, not included columns. The index is
                                // reported only if at least one key column is a field of the
                                // chosen metadata; an index whose key columns are all unknown to
                                // it, or with no metadata found, gives no message.
                                foreach (var indexColumn in indexColumns.Where(i => i.IsIncluded == false))
                                {
                                    if (tableMetaData != null && tableMetaData.Fields.ContainsKey(indexColumn.Name))
                                    {
                                        extraColumn = true;
                                        break;
                                    }
                                }

                                if (extraColumn)
                                {
                                    // if we could find a reference to the BO for lack of better text and display it
                                    // we should and it should improve the user experience
                                    messagesResult.Add(new MessageLog
                                    {
                                        BORef = (boRef.Length > 0) ? boRef : tableName + '#',
                                        BatchMode = BatchModeEnum.BatchOnly,
                                        MetadataType = MetaDataTypeEnum.Osaca,
                                        MetadataSubType = MetadataSubTypeEnum.Index,
                                        TableName = "Frs_def_tables",
                                        TableIdValue = tableName,
                                        JsonIdValue = index.Key,
                                        TableType = tableType,
                                        ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_RemoveIndexFromMetadataPossible,
                                        ReplacementValues = new MessageParameters
                                        {
                                            { "table", tableName },
                                            { "index", index.Key},
                                            { "tableRef", tableName}
                                        }
                                    });
                                }
                            }
                        }


                        //ignore this check for this special case where some underlying source tables are used for RFW composite tables
                        if (schemaTableMapping.Count == 0)
                        {
                            // Full-text reverse check, skipped for renamed composite base tables.
                            // The list holds every full-text definition from metadata sharing this
                            // table name.
                            var tableFtIndex = _simplifyTableMetadata.TableToFtIndexes[tableName];
                            var schemaFtIndex = tableInfo.fullTextIndex;
                            //database has a full-text index, metadata doesn't, there could be another metadata that has the schame TableName
                            if (schemaFtIndex == null && tableFtIndex.Count > 0)
                            {
                                // Code path: the database table has no full-text index while at
                                // least one metadata entry for it defines one. A schema index with
                                // no metadata definition gives nothing here; an empty list skips
                                // both branches.
                                messagesResult.Add(new MessageLog
                                {
                                    BORef = tableName,
                                    BatchMode = BatchModeEnum.BatchOnly,
                                    MetadataType = MetaDataTypeEnum.Osaca,
                                    MetadataSubType = MetadataSubTypeEnum.FullTextIndex,
                                    TableName = "Frs_def_tables",
                                    TableIdValue = tableName,
                                    TableType = tableType,
                                    ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_RemoveFullTextMetadataPossible,
                                    ReplacementValues = new MessageParameters
                                    {
                                        { "table", tableName},
                                        { "tableRef", tableName}
                                    }
                                });
                            }
                            else if (schemaFtIndex != null && tableFtIndex.Count > 0)
                            {
                                // Each column of the schema full-text index must be listed by at
                                // least one metadata full-text definition.
                                foreach (var column in schemaFtIndex.Columns)
                                {
                                    string columnName = column.ColumnName;

                                    if (!tableFtIndex.Any(ftIndex => ftIndex.Fields.ContainsKey(columnName)))
                                    {
                                        // Localized columns are exempt in the same way as in the
                                        // column check: "Title_en_US" with culture "en-US" is not
                                        // reported.
                                        if (!columnName.Contains('_') || GetLocalizedFieldFromColumn(columnName, _cultures) == null)
                                        {
                                            messagesResult.Add(new MessageLog
                                            {
                                                BORef = tableName,
                                                BatchMode = BatchModeEnum.BatchOnly,
                                                MetadataType = MetaDataTypeEnum.Osaca,
                                                MetadataSubType = MetadataSubTypeEnum.FullTextIndex,
                                                TableName = "Frs_def_tables",
                                                TableIdValue = tableName,
                                                JsonIdValue = columnName,
                                                TableType = tableType,
                                                ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_FeildIssueFullTextMetadata,
                                                ReplacementValues = new MessageParameters
                                                {
                                                    { "tableRef", tableName},
                                                    { "column", columnName},
                                                    { "table", tableName}
                                                }
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            #endregion

            #region system table check

            // Every expected system table, including "Profile" when it was added, must exist in
            // the schema. Lookup uses the schema dictionary's comparer, so it may differ in case
            // handling from the exclusion above.
            foreach (var systemtable in systemTableNames.Where(w => !_schemaAllTable.ContainsKey(w)))
            {
                messagesResult.Add(new MessageLog
                {
                    BORef = systemtable,
                    BatchMode = BatchModeEnum.BatchOnly,
                    MetadataType = MetaDataTypeEnum.Osaca,
                    MetadataSubType = MetadataSubTypeEnum.Table,
                    ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_SystemTableNotFound,
                    ReplacementValues = new MessageParameters
                        {
                            { "table", systemtable}
                        }
                });
            }

            #endregion

            // Messages come out in pass order: metadata-side problems first, then schema-side
            // ones, then missing system tables.
            return messagesResult;
        }

        /// <summary>
        /// Compares the field's DBDataType and the column's SQL type name as an exact pair. Tuple
        /// equality is by value, so a fresh Tuple is found in the HashSet. An accepted pair gives
        /// no message. A warning pair gives no message if SqlTypeToDBDataType can map the column's
        /// type and length, and a conversion issue if it throws. Any other pair is a type mismatch.
        /// For example, Text with "varchar" is accepted, Text with "nvarchar" is a warning pair,
        /// and Text with "int" is reported.
        /// </summary>
        private IEnumerable<MessageLog> ValidateFieldDataType(FieldMetaData fieldMeta, TableMetaData tableMetaData, string tableType, Dictionary<string, SchemaColumnInfo> schemaColumns)
        {
            var messagesResult = new List<MessageLog>();

            var fieldType = fieldMeta.DataType;
            var fieldName = fieldMeta.FieldName;
            // The indexer throws if the column is missing; every caller checks ContainsKey first.
            var sqlColumInfo = schemaColumns[fieldName];
            var sqlType = sqlColumInfo.sqlType;
            var sqlLength = sqlColumInfo.length;

            if (!AcceptedTypeConversion.Contains(new Tuple<DBDataType, string>(fieldType, sqlType)))
            {
                // Warning pairs never produce a message when conversion succeeds; they only differ
                // from unknown pairs in the error they report when it fails.
                if (WarningTypeConversion.Contains(new Tuple<DBDataType, string>(fieldType, sqlType)))
                {                    
                    try
                    {
                        // The outcome depends only on whether this call throws; the returned type
                        // is not compared with the field's DataType.
                        var dbType = DBDataTypeMetaData.SqlTypeToDBDataType(sqlType, sqlLength);
                        return messagesResult;
                    }
                    catch
                    {
                        //It was not able to convert te SQL datatype to a DBDtataType
                        messagesResult.Add(new MessageLog
                        {
                            BORef = tableMetaData.TableRef,
                            BatchMode = BatchModeEnum.BatchOnly,
                            MetadataType = MetaDataTypeEnum.Osaca,
                            MetadataSubType = MetadataSubTypeEnum.Field,
                            TableName = "Frs_def_tables",
                            TableIdValue = tableMetaData.TableRef,
                            JsonIdValue = fieldName,
                            TableType = tableType,
                            ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_FeildTypeValidationIssueConvertingSqlTypeToDBDatatype,
                            ReplacementValues = new MessageParameters
                            {
                                { "field", fieldName },
                                { "fieldDataType", fieldType},
                                { "tableRef", tableMetaData.TableRef},
                                { "column", sqlColumInfo.name },
                                { "columnDataType",  sqlType},
                                { "table", tableMetaData.TableName }
                            }
                        });

                        // Returning here keeps the generic type mismatch entry below from also
                        // being added.
                        return messagesResult;
                    }
                }

                // Neither accepted nor a warning pair. SQL type names are compared
                // case-sensitively, so "INT" would not match "int" and would land here.
                messagesResult.Add(new MessageLog
                {
                    BORef = tableMetaData.TableRef,
                    BatchMode = BatchModeEnum.BatchOnly,
                    MetadataType = MetaDataTypeEnum.Osaca,
                    MetadataSubType = MetadataSubTypeEnum.Field,
                    TableName = "Frs_def_tables",
                    TableIdValue = tableMetaData.TableRef,
                    JsonIdValue = fieldName,
                    TableType = tableType,
                    ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_FeildTypeValidationIssue,
                    ReplacementValues = new MessageParameters
                    {
                        { "field", fieldName },
                        { "fieldDataType", fieldType},
                        { "tableRef", tableMetaData.TableRef},
                        { "column", sqlColumInfo.name },
                        { "columnDataType",  sqlType},
                        { "table", tableMetaData.TableName }
                    }
                });
            }
            return messagesResult;
        }
        
        /// <summary>
        /// Compares the metadata Length with the column length. A hashed password field is checked
        /// first, against the minimum length PasswordField.GetDataLength() returns, regardless of
        /// the SQL length. Other types in TextTypes, including passwords that pass that test or are
        /// not hashed, must match the column length exactly. Types outside TextTypes, such as
        /// Number or Memo, get no length check.
        /// </summary>
        private IEnumerable<MessageLog> ValidateFieldLength(FieldMetaData fieldMeta, TableMetaData tableMetaData, string tableType, Dictionary<string, SchemaColumnInfo> schemaColumns)
        {
            var messagesResult = new List<MessageLog>();

            var metaLength = fieldMeta.Length;
            var fieldName = fieldMeta.FieldName;
            var sqlColumInfo = schemaColumns[fieldName];
            var sqlType = sqlColumInfo.sqlType;
            var sqlLength = sqlColumInfo.length;
            // Flagged only when the metadata length is below the required minimum; a longer length
            // passes this test and then falls through to the exact-length comparison below.
            if (fieldMeta.DataType == DBDataType.Password && fieldMeta.ComputeHash && metaLength < PasswordField.GetDataLength())
            {
                messagesResult.Add(new MessageLog
                {
                    BORef = tableMetaData.TableRef,
                    BatchMode = BatchModeEnum.BatchOnly,
                    MetadataType = MetaDataTypeEnum.Osaca,
                    MetadataSubType = MetadataSubTypeEnum.Field,
                    TableName = "Frs_def_tables",
                    TableIdValue = tableMetaData.TableRef,
                    JsonIdValue = fieldName,
                    TableType = tableType,
                    ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_FieldLengthIssuePasswordField,
                    ReplacementValues = new MessageParameters
                    {
                        { "field", fieldName },
                        { "fieldLength", metaLength},
                        { "tableRef", tableMetaData.TableRef},
                        { "column", sqlColumInfo.name },
                        { "columnLength",  sqlLength},
                        { "table", tableMetaData.TableName }
                    }
                });
            }
            else if (TextTypes.Contains(fieldMeta.DataType))
            {
                // Exact equality: metadata 50 against a column of 100 is reported, even though the
                // column is larger.
                if (metaLength != sqlLength)
                {
                    //Nuits, Amount and Number can have DataType.Text. PhotoField weird (searched for with INFORMATION SCHEMA.COLUMNS - only photo in Operational Intelligence)
                    if (fieldMeta.DataType == DBDataType.Document)
                    {
                        //Workspace Composer & Form Designer will expand length textfield above 3500
                        if(sqlType == "nvarchar" && sqlLength != -1)
                        {
                            messagesResult.Add(new MessageLog
                            {
                                BORef = tableMetaData.TableRef,
                                BatchMode = BatchModeEnum.BatchOnly,
                                MetadataType = MetaDataTypeEnum.Osaca,
                                MetadataSubType = MetadataSubTypeEnum.Field,
                                TableName = "Frs_def_tables",
                                TableIdValue = tableMetaData.TableRef,
                                JsonIdValue = fieldName,
                                TableType = tableType,
                                ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_FieldLengthIssueText,
                                ReplacementValues = new MessageParameters
                                {
                                    { "field", fieldName },
                                    { "fieldLength", metaLength},
                                    { "tableRef", tableMetaData.TableRef},
                                    { "column", sqlColumInfo.name },
                                    { "columnLength",  sqlLength},
                                    { "table", tableMetaData.TableName }
                                }
                            });
                        }
                        
                    }
                    else
                    {
                        // All other text-like types: any length difference gives
                        // FieldLengthIssueText.
                        messagesResult.Add(new MessageLog
                        {
                            BORef = tableMetaData.TableRef,
                            BatchMode = BatchModeEnum.BatchOnly,
                            MetadataType = MetaDataTypeEnum.Osaca,
                            MetadataSubType = MetadataSubTypeEnum.Field,
                            TableName = "Frs_def_tables",
                            TableIdValue = tableMetaData.TableRef,
                            JsonIdValue = fieldName,
                            TableType = tableType,
                            ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_FieldLengthIssueText,
                            ReplacementValues = new MessageParameters
                            {
                                { "field", fieldName },
                                { "fieldLength", metaLength},
                                { "tableRef", tableMetaData.TableRef},
                                { "column", sqlColumInfo.name },
                                { "columnLength",  sqlLength},
                                { "table", tableMetaData.TableName }
                            }
                        });
                    }
                }
            }

            return messagesResult;
        }

        /// <summary>
        /// Compares the metadata Nullable flag with the column's nullable flag, and reports a
        /// difference in either direction with the same message.
        /// </summary>
        private IEnumerable<MessageLog> ValidateFieldNullable(FieldMetaData fieldMeta, TableMetaData tableMetaData, string tableType, Dictionary<string, SchemaColumnInfo> schemaColumns)
        {
            var messagesResult = new List<MessageLog>();
            var metaIsNull = fieldMeta.Nullable;
            var fieldName = fieldMeta.FieldName;

            var sqlIsNullable = schemaColumns[fieldName].nullable;
            if (metaIsNull != sqlIsNullable)
            {
                messagesResult.Add(new MessageLog
                {
                    BORef = tableMetaData.TableRef,
                    BatchMode = BatchModeEnum.BatchOnly,
                    MetadataType = MetaDataTypeEnum.Osaca,
                    MetadataSubType = MetadataSubTypeEnum.Field,
                    TableName = "Frs_def_tables",
                    TableIdValue = tableMetaData.TableRef,
                    JsonIdValue = fieldName,
                    TableType = tableType,
                    ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_FeildNotNullValidationIssue,
                    ReplacementValues = new MessageParameters
                    {
                        { "table", tableMetaData.TableName },
                        { "field", fieldName },
                        { "tableRef", tableMetaData.TableRef }
                    }
                });
            }

            return messagesResult;
        }
        
        /// <summary>
        /// A field marked Unique needs a unique schema index that has exactly one column, and that
        /// column is this field. A unique composite index on (A, B) does not satisfy field A. A
        /// field not marked Unique is never reported, even if such an index exists.
        /// </summary>
        private IEnumerable<MessageLog> ValidateFieldUniqueIndex(FieldMetaData fieldMeta, TableMetaData tableMetaData, SchemaTableInfo schemaTable, string tableType)
        {
            var messagesResult = new List<MessageLog>();
            var metaUnique = fieldMeta.Unique;
            var fieldName = fieldMeta.FieldName;
            if (metaUnique)
            {
                // FindColumn is given the field name; the Columns.Count == 1 condition rejects
                // composite indexes, even unique ones that include the field.
                bool foundUniqueIndex = schemaTable.indexes.Any(w => w.Value.IsUnique && w.Value.FindColumn(fieldMeta.FieldName) != null && w.Value.Columns.Count == 1);

                if (!foundUniqueIndex)
                {
                    messagesResult.Add(new MessageLog
                    {
                        BORef = tableMetaData.TableRef,
                        BatchMode = BatchModeEnum.BatchOnly,
                        MetadataType = MetaDataTypeEnum.Osaca,
                        MetadataSubType = MetadataSubTypeEnum.Field,
                        TableName = "Frs_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = fieldName,
                        TableType = tableType,
                        ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_UniqueIndexValidationIssue,
                        ReplacementValues = new MessageParameters
                        {
                            { "table", tableMetaData.TableName },
                            { "field", fieldName }
                        }
                    });
                }
            }

            return messagesResult;
        }

        /// <summary>
        /// Matches each metadata index to a schema index by name, using the schema dictionary's key
        /// comparison. A name not found gives IndexNotFound. A name found with a different
        /// uniqueness flag gives IndexUniqueMismatch. Index columns are not compared. A table with
        /// null Indexes gets no message.
        /// </summary>
        private IEnumerable<MessageLog> ValidateIndexes(TableMetaData tableMetaData, SchemaTableInfo schemaTable, string tableType)
        {
            var messagesResult = new List<MessageLog>();
            if (tableMetaData.Indexes == null)
            {
                return messagesResult;
            }
            foreach (var index in tableMetaData.Indexes)
            {
                SchemaIndexInfo schemaIndex;

                if (schemaTable.indexes.TryGetValue(index.Key, out schemaIndex))
                {
                    var metaUnique = index.Value.Unique;
                    var schemaUnique = schemaIndex.IsUnique;
                    if (metaUnique != schemaUnique)
                    {
                        messagesResult.Add(new MessageLog
                        {
                            BORef = tableMetaData.TableRef,
                            BatchMode = BatchModeEnum.BatchOnly,
                            MetadataType = MetaDataTypeEnum.Osaca,
                            MetadataSubType = MetadataSubTypeEnum.Index,
                            TableName = "Frs_def_tables",
                            TableIdValue = tableMetaData.TableRef,
                            JsonIdValue = index.Key,
                            TableType = tableType,
                            ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_IndexUniqueMismatch,
                            ReplacementValues = new MessageParameters
                            {
                                { "tableRef", tableMetaData.TableRef},
                                { "table", tableMetaData.TableName},
                                { "index", index.Key}
                            }
                        });
                    }
                }
                else
                {
                    messagesResult.Add(new MessageLog
                    {
                        BORef = tableMetaData.TableRef,
                        BatchMode = BatchModeEnum.BatchOnly,
                        MetadataType = MetaDataTypeEnum.Osaca,
                        MetadataSubType = MetadataSubTypeEnum.Index,
                        TableName = "Frs_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = index.Key,
                        TableType = tableType,
                        ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_IndexNotFound,
                        ReplacementValues = new MessageParameters
                        {
                            { "table", tableMetaData.TableName },
                            { "index", index.Key},
                            { "tableRef", tableMetaData.TableRef}
                        }
                    });
                }
            }

            return messagesResult;
        }

        /// <summary>
        /// Handles four cases for tables, skipping views. Neither side has a key:
        /// PrimaryKeyNotDefined. Metadata only: reported unless the name is a database view. Schema
        /// only: PrimaryKeyNotDefinedInMetadata. Both: every schema key column must equal the
        /// single metadata key field, ignoring case. DB key (RecId) with metadata "RECID" passes.
        /// DB key (A, B) with metadata "A" is reported because B differs.
        /// </summary>
        private IEnumerable<MessageLog> ValidatePrimaryKey(ISessionContext context, TableMetaData tableMetaData, SchemaTableInfo schemaTable, string tableType)
        {
            var messagesResult = new List<MessageLog>();
            // Some views doesn't have a primary key since it depending on the enclosed tables.
            if (tableMetaData.ObjectType != ObjectType.View)
            {
                var schemaPrimaryKeyConstraint = schemaTable.primaryKeyConstraint;
                var tablePrimaryKey = tableMetaData.PrimaryKeyFieldRef;

                if (schemaPrimaryKeyConstraint == null && String.IsNullOrEmpty(tablePrimaryKey))
                {
                    // No DB primary key exists, and none is defined in the TableDefinition
                    messagesResult.Add(new MessageLog
                    {
                        BORef = tableMetaData.TableRef,
                        BatchMode = BatchModeEnum.BatchOnly,
                        MetadataType = MetaDataTypeEnum.Osaca,
                        MetadataSubType = MetadataSubTypeEnum.PrimaryKey,
                        TableName = "Frs_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        TableType = tableType,
                        ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_PrimaryKeyNotDefined,
                        ReplacementValues = new MessageParameters
                        {
                            { "tableRef", tableMetaData.TableRef},
                            { "table", tableMetaData.TableName}
                        }
                    });
                }
                else if (schemaPrimaryKeyConstraint == null && !String.IsNullOrEmpty(tablePrimaryKey))
                {

                    // Opens a separate connection from the session context for each table in this
                    // case, disposed after the view lookup; the connection passed to Validate is
                    // not used here.
                    using (IConnection connection = new Connection(context))
                    {
                        //if connection was not open already, connect will handle it
                        bool isView = SchemaQuery.ViewExists(connection, tableMetaData.TableName);


                        // A name that exists as a view in the database is not expected to have a
                        // primary key, so no message is added.
                        if (!isView)
                        {
                            // A primary key is defined in the TableDefinition but no DB primary key exist
                            messagesResult.Add(new MessageLog
                            {
                                BORef = tableMetaData.TableRef,
                                BatchMode = BatchModeEnum.BatchOnly,
                                MetadataType = MetaDataTypeEnum.Osaca,
                                MetadataSubType = MetadataSubTypeEnum.PrimaryKey,
                                TableName = "Frs_def_tables",
                                TableIdValue = tableMetaData.TableRef,
                                JsonIdValue = tablePrimaryKey,
                                TableType = tableType,
                                ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_PrimaryKeyNotDefinedInDatabase,
                                ReplacementValues = new MessageParameters
                                {
                                    { "tableRef", tableMetaData.TableRef},
                                    { "primarykey", tablePrimaryKey},
                                    { "table", tableMetaData.TableName}
                                }
                            });
                        }
                    }
                }
                else if (String.IsNullOrEmpty(tablePrimaryKey) && schemaPrimaryKeyConstraint != null)
                {
                    // DB primary key exist, but no primary key is defined in the TableDefinition
                    messagesResult.Add(new MessageLog
                    {
                        BORef = tableMetaData.TableRef,
                        BatchMode = BatchModeEnum.BatchOnly,
                        MetadataType = MetaDataTypeEnum.Osaca,
                        MetadataSubType = MetadataSubTypeEnum.PrimaryKey,
                        TableName = "Frs_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        TableType = tableType,
                        ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_PrimaryKeyNotDefinedInMetadata,
                        ReplacementValues = new MessageParameters
                        {
                            { "table", tableMetaData.TableName },
                            { "primarykey", schemaPrimaryKeyConstraint.name },
                            { "tableRef", tableMetaData.TableRef}
                        }
                    });
                }
                else if (schemaPrimaryKeyConstraint.columns.Any(column => !column.Equals(tablePrimaryKey, StringComparison.InvariantCultureIgnoreCase)))
                {
                    // DB primary key exist, but the defined primary key in the TableDefinition is unequal
                    messagesResult.Add(new MessageLog
                    {
                        BORef = tableMetaData.TableRef,
                        BatchMode = BatchModeEnum.BatchOnly,
                        MetadataType = MetaDataTypeEnum.Osaca,
                        MetadataSubType = MetadataSubTypeEnum.PrimaryKey,
                        TableName = "Frs_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        JsonIdValue = tablePrimaryKey,
                        TableType = tableType,
                        ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_PrimaryKeyDbMetadataMisMatch,
                        ReplacementValues = new MessageParameters
                        {
                            { "tableRef", tableMetaData.TableRef},
                            { "primarykey", tablePrimaryKey},
                            { "field", tablePrimaryKey},
                            { "table", tableMetaData.TableName }
                        }
                    });
                }
            }

            return messagesResult;
        }


        #region validate full-text index

        /// <summary>
        /// Looks at the whole ref family that shares the text up to and including the first '#'.
        /// "TimeZoneMapping#2" gives the prefix "TimeZoneMapping#", and the method returns true if
        /// any metadata with a key starting with it defines a full-text index. For a ref without
        /// '#', IndexOf returns -1, the prefix is empty and every metadata key matches.
        /// </summary>
        private bool HasFullTextIndexInGroupBOs(string sourceTableRef)
        {
            string baseTableRef = sourceTableRef.Substring(0, sourceTableRef.IndexOf('#') + 1);
            foreach (var key in _simplifyTableMetadata.AllTableMetadata.Keys.Where(k => k.StartsWith(baseTableRef)))
            {
                if (_simplifyTableMetadata.AllTableMetadata[key].FullTextSearchIndex != null)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Compares one metadata table's full-text definition with the schema index. A schema index
        /// with no metadata definition is reported, except for GroupBO and PartitionBO whose ref
        /// family has a definition elsewhere. When both exist, each metadata full-text field must
        /// be an index column, and for a localizable field each culture column must exist on the
        /// table. A metadata definition with no schema index is left to the schema pass.
        /// </summary>
        private IEnumerable<MessageLog> ValidateFullTextIndex(TableMetaData tableMetaData, SchemaTableInfo schemaTable, string tableType, Dictionary<string, SchemaColumnInfo> schemaColumns)
        {
            var messagesResult = new List<MessageLog>();

            //There are some cases where the schema has a fulltext index where the metadata does not.
            //For example, TimeZoneMapping has an FTI but WSA only has a GroupBO for TimeZoneMapping#2
            var schemaFti = schemaTable.fullTextIndex;
            if (schemaFti != null && tableMetaData.FullTextSearchIndex == null)
            {
                //group BO and partition BO use their source table.
                //Publisher publish those tables and it works, so we can ignore this kind of view.
                if (tableMetaData.ObjectType == ObjectType.GroupBO
                    || tableMetaData.ObjectType == ObjectType.PartitionBO
                    )
                {
                    // Group and partition BOs share a source table, so one sibling with a
                    // definition is enough to cover the schema index.
                    if (!HasFullTextIndexInGroupBOs(tableMetaData.TableRef))
                    {
                        messagesResult.Add(new MessageLog
                        {
                            BORef = tableMetaData.TableRef,
                            BatchMode = BatchModeEnum.BatchOnly,
                            MetadataType = MetaDataTypeEnum.Osaca,
                            MetadataSubType = MetadataSubTypeEnum.FullTextIndex,
                            TableName = "Frs_def_tables",
                            TableIdValue = tableMetaData.TableRef,
                            TableType = tableType,
                            ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_BothDB_MissingMetadataForFullTextIndex,
                            ReplacementValues = new MessageParameters
                            {
                                { "tableRef", tableMetaData.TableRef},
                                { "table", tableMetaData.TableName}
                            }
                        });
                    }
                }
                else
                {
                    // Any other object type with a schema full-text index but no metadata
                    // definition is always reported.
                    messagesResult.Add(new MessageLog
                    {
                        BORef = tableMetaData.TableRef,
                        BatchMode = BatchModeEnum.BatchOnly,
                        MetadataType = MetaDataTypeEnum.Osaca,
                        MetadataSubType = MetadataSubTypeEnum.FullTextIndex,
                        TableName = "Frs_def_tables",
                        TableIdValue = tableMetaData.TableRef,
                        TableType = tableType,
                        ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_BothDB_MissingMetadataForFullTextIndex,
                        ReplacementValues = new MessageParameters
                        {
                            { "tableRef", tableMetaData.TableRef},
                            { "table", tableMetaData.TableName}
                        }
                    });
                }
            }
            else if (schemaFti != null && tableMetaData.FullTextSearchIndex != null)
            {
                // Only the metadata-to-schema direction is checked here; extra schema full-text
                // columns are found by the schema pass.
                foreach (var ftifield in tableMetaData.FullTextSearchIndex.Fields.Keys)
                {
                    // The FTI columns need to exist on the table
                    if (!schemaFti.Columns.Any(column => column.ColumnName.Equals(ftifield, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        messagesResult.Add(new MessageLog
                        {
                            BORef = tableMetaData.TableRef, //ApplicationIndexView #2 and Publishing_queue_dead_letter#2 give a problem, this one is OK
                            BatchMode = BatchModeEnum.BatchOnly,
                            MetadataType = MetaDataTypeEnum.Osaca,
                            MetadataSubType = MetadataSubTypeEnum.FullTextIndex,
                            TableName = "Frs_def_tables",
                            TableIdValue = tableMetaData.TableRef,
                            JsonIdValue = ftifield,
                            TableType = tableType,
                            ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_FullText_MetadataSchema_FieldMisMatch,
                            ReplacementValues = new MessageParameters
                                {
                                    { "table", tableMetaData.TableName},
                                    { "column", ftifield}, 
                                    { "tableRef", tableMetaData.TableRef}
                                }
                        });
                    }
                    else if (tableMetaData.Fields[ftifield].IsLocalizable)
                    {
                        // The Fields indexer throws if a full-text field is not also a field of
                        // the table. Culture columns are checked against the table's columns, not
                        // the full-text index columns, so "Title_en_US" must exist on the table
                        // but need not be indexed.
                        foreach (var culture in _cultures)
                        {
                            var fieldName_culture = ftifield + "_" + culture.Replace("-", "_");
                            if (!schemaColumns.ContainsKey(fieldName_culture))
                            {
                                messagesResult.Add(new MessageLog
                                {
                                    BORef = tableMetaData.TableRef,
                                    BatchMode = BatchModeEnum.BatchOnly,
                                    MetadataType = MetaDataTypeEnum.Osaca,
                                    MetadataSubType = MetadataSubTypeEnum.FullTextIndex,
                                    TableName = "Frs_def_tables",
                                    TableIdValue = tableMetaData.TableRef,
                                    JsonIdValue = ftifield,
                                    TableType = tableType,
                                    ExceptionMessageEnum = MessageEnum.Osaclog_MetadataSchemaValidator_FullText_MetadataSchema_FieldMisMatch,
                                    ReplacementValues = new MessageParameters
                                    {
                                        { "table", tableMetaData.TableName},
                                        { "column", fieldName_culture}, 
                                        { "tableRef", tableMetaData.TableRef}
                                    }
                                });
                            }
                        }
                    }
                }
            }

            return messagesResult;
        }
        #endregion
        


        /// <summary>
        /// Returns the column name with the first matching culture suffix removed, or null. With
        /// cultures ["en-US", "fr-CA"], "Title_fr_CA" gives "Title", and "Title_de_DE" gives null.
        /// EndsWith is case-sensitive, so "Title_EN_US" does not match "en-US". Callers treat any
        /// non-null result as a localized column, whether or not the base field exists.
        /// </summary>
        private string GetLocalizedFieldFromColumn(string columnName, IEnumerable<string> cultures)
        {
            foreach (var culture in cultures)
            {
                string cultureExtension = "_" + culture.Replace("-", "_");
                //there might more than one localized column and it could be the wrong one, for example USERNAME and USERNAME_EN_CA,
                //but in this case it isn't important because it hopefully won't be null
                if (columnName.EndsWith(cultureExtension))
                {
                    return columnName.Remove(columnName.Length - cultureExtension.Length);
                }
            }
            return null;
        }

        private string GetTableType(SchemaTableInfo schemaTable)
        {
            // Returns "V" for any TypeDescription starting with uppercase "V", and "U" for
            // everything else. A null TypeDescription throws.
            return schemaTable.TypeDescription.StartsWith("V") == false ? "U" : "V";
        }

        #region lookup tables
        /// <summary>
        /// Exact (DBDataType, SQL type) pairs that ValidateFieldDataType accepts silently. One
        /// DBDataType may pair with several SQL types, for example Number with smallint, int,
        /// numeric, decimal and bigint. A DBDataType absent from every pair is always reported as a
        /// type mismatch.
        /// </summary>
        private static readonly HashSet<Tuple<DBDataType, string>> AcceptedTypeConversion = new HashSet<Tuple<DBDataType, string>>
        {
            new Tuple<DBDataType, string>(DBDataType.LookupTable, "varchar"),
            new Tuple<DBDataType, string>(DBDataType.Binary, "varbinary"),
            new Tuple<DBDataType, string>(DBDataType.Image, "varbinary"),
            new Tuple<DBDataType, string>(DBDataType.Money, "money"),
            new Tuple<DBDataType, string>(DBDataType.DateTime, "datetime"),
            new Tuple<DBDataType, string>(DBDataType.DateOnly, "datetime"),
            new Tuple<DBDataType, string>(DBDataType.Decimal, "numeric"),
            new Tuple<DBDataType, string>(DBDataType.Picklist, "varchar"),
            new Tuple<DBDataType, string>(DBDataType.FixedText, "char"),
            new Tuple<DBDataType, string>(DBDataType.UnicodeFixedText, "nchar"),
            new Tuple<DBDataType, string>(DBDataType.Document, "nvarchar"),
            new Tuple<DBDataType, string>(DBDataType.Document, "ntext"),
            new Tuple<DBDataType, string>(DBDataType.YesNo, "bit"),
            new Tuple<DBDataType, string>(DBDataType.Date, "smallint"),
            new Tuple<DBDataType, string>(DBDataType.Date, "int"),
            new Tuple<DBDataType, string>(DBDataType.Duration, "int"),
            new Tuple<DBDataType, string>(DBDataType.Duration, "numeric"),
            new Tuple<DBDataType, string>(DBDataType.BigInteger, "bigint"),
            new Tuple<DBDataType, string>(DBDataType.AutoIncrement, "int"),
            new Tuple<DBDataType, string>(DBDataType.AutoIncrement, "smallint"),
            new Tuple<DBDataType, string>(DBDataType.AutoIncrement, "tinyint"),
            new Tuple<DBDataType, string>(DBDataType.Photo, "varbinary"),
            new Tuple<DBDataType, string>(DBDataType.Memo, "text"),
            new Tuple<DBDataType, string>(DBDataType.UnicodeMemo, "ntext"),
            new Tuple<DBDataType, string>(DBDataType.Number, "smallint"),
            new Tuple<DBDataType, string>(DBDataType.Number, "int"),
            new Tuple<DBDataType, string>(DBDataType.Number, "numeric"),
            new Tuple<DBDataType, string>(DBDataType.Number, "decimal"),
            new Tuple<DBDataType, string>(DBDataType.Number, "bigint"),
            new Tuple<DBDataType, string>(DBDataType.Password, "varchar"),
            new Tuple<DBDataType, string>(DBDataType.Password, "nvarchar"),
            new Tuple<DBDataType, string>(DBDataType.OLEList, "varchar"),
            new Tuple<DBDataType, string>(DBDataType.Text, "ntext"),
            new Tuple<DBDataType, string>(DBDataType.Text, "varchar"),
            new Tuple<DBDataType, string>(DBDataType.Text, "decimal"),
            new Tuple<DBDataType, string>(DBDataType.Text, "char"),
            new Tuple<DBDataType, string>(DBDataType.RichText, "text"),
            new Tuple<DBDataType, string>(DBDataType.LocalDateTime, "datetime"),
            new Tuple<DBDataType, string>(DBDataType.Time, "datetime"),
            new Tuple<DBDataType, string>(DBDataType.UTCDateTime, "datetime"),
            new Tuple<DBDataType, string>(DBDataType.UnicodeText, "nchar"),
            new Tuple<DBDataType, string>(DBDataType.UnicodeText, "ntext"),
            new Tuple<DBDataType, string>(DBDataType.UnicodeText, "nvarchar"),
            new Tuple<DBDataType, string>(DBDataType.UnicodeRichText, "ntext"),
            new Tuple<DBDataType, string>(DBDataType.UnicodeRichText, "nvarchar"),
            new Tuple<DBDataType, string>(DBDataType.FriendlyName, "uniqueidentifier")
        };

        /// <summary>
        /// Pairs accepted only when SqlTypeToDBDataType can map the column's type and length;
        /// otherwise a conversion issue is reported. These pairs are not in AcceptedTypeConversion,
        /// so IsTypeAcceptable returns false for them.
        /// </summary>
        private static readonly HashSet<Tuple<DBDataType, string>> WarningTypeConversion = new HashSet<Tuple<DBDataType, string>>
        {
            new Tuple<DBDataType, string>(DBDataType.FixedText, "varchar"),
            new Tuple<DBDataType, string>(DBDataType.FixedText, "nchar"),
            new Tuple<DBDataType, string>(DBDataType.UnicodeFixedText, "nvarchar"),
            new Tuple<DBDataType, string>(DBDataType.Document, "varchar"),
            new Tuple<DBDataType, string>(DBDataType.Document, "text"),
            new Tuple<DBDataType, string>(DBDataType.YesNo, "int"),
            new Tuple<DBDataType, string>(DBDataType.Text, "nvarchar"),
            new Tuple<DBDataType, string>(DBDataType.RichText, "varchar"),
            new Tuple<DBDataType, string>(DBDataType.RichText, "nvarchar"),
            new Tuple<DBDataType, string>(DBDataType.UnicodeText, "varchar"),
        };

        public static bool IsTypeAcceptable(DBDataType type, string sqlType)
        {
            // Checks only the accepted set; a warning pair such as (Text, "nvarchar") returns
            // false.
            return AcceptedTypeConversion.Contains(new Tuple<DBDataType, string>(type, sqlType));
        }

        /// <summary>
        /// Maps both the ANSI and Unicode forms of Text, FixedText, Memo and RichText to the
        /// Unicode form and returns true. Any other type is returned unchanged with false, so
        /// Number gives Number and false. Document and Password are not text types for this
        /// purpose.
        /// </summary>
        public static bool GetUnicodeCompatibleType(DBDataType textType, out DBDataType unicodeTextType)
        {
            //If the field is Text and the culture uses Unicode, the SQL type will be nvarchar

            switch (textType)
            {
                case DBDataType.Text:
                case DBDataType.UnicodeText:
                    unicodeTextType = DBDataType.UnicodeText;
                    return true;
                case DBDataType.FixedText:
                case DBDataType.UnicodeFixedText:
                    unicodeTextType = DBDataType.UnicodeFixedText;
                    return true;
                case DBDataType.Memo:
                case DBDataType.UnicodeMemo:
                    unicodeTextType = DBDataType.UnicodeMemo;
                    return true;
                case DBDataType.RichText:
                case DBDataType.UnicodeRichText:
                    unicodeTextType = DBDataType.UnicodeRichText;
                    return true;
                default:
                    unicodeTextType = textType;
                    return false;
            }
        }

        /// <summary>
        /// If the field violates certain rules, this function can change the field to a compatible type.
        /// Example: If Unicode is not supported then this function can convert a UnicodeText Field into a Text Field type.
        /// </summary>
        /// <param name="textType">The type of the field.</param>        
        /// <param name="ansiTextType">The changed type of the field.</param>
        /// <returns>Returns true if it is possible to find a compatible type, else false.</returns>
        public static bool GetAnsiCompatibleType(DBDataType textType, out DBDataType ansiTextType)
        {
            // Mirror of GetUnicodeCompatibleType: UnicodeText gives Text, UnicodeMemo gives Memo,
            // and so on. Types outside the four text families come back unchanged with false.
            switch (textType)
            {
                case DBDataType.Text:
                case DBDataType.UnicodeText:
                    ansiTextType = DBDataType.Text;
                    return true;
                case DBDataType.FixedText:
                case DBDataType.UnicodeFixedText:
                    ansiTextType = DBDataType.FixedText;
                    return true;
                case DBDataType.Memo:
                case DBDataType.UnicodeMemo:
                    ansiTextType = DBDataType.Memo;
                    return true;
                case DBDataType.RichText:
                case DBDataType.UnicodeRichText:
                    ansiTextType = DBDataType.RichText;
                    return true;
                default:
                    ansiTextType = textType;
                    return false;
            }
        }

        public static bool IsBinaryType(DBDataType type)
        {
            // Binary, Image and Photo only; those three are the DBDataTypes paired with
            // "varbinary" in the accepted set.
            return type == DBDataType.Binary || type == DBDataType.Image || type == DBDataType.Photo;
        }

        public static bool IsTextType(DBDataType type)
        {
            // The eight ANSI and Unicode variants of Text, Memo, FixedText and RichText. This is a
            // different set from TextTypes, which drives the length check and also holds Document,
            // Password, Picklist, OLEList and LookupTable but not Memo or RichText.
            return type == DBDataType.Text || type == DBDataType.UnicodeText
                || type == DBDataType.Memo || type == DBDataType.UnicodeMemo
                || type == DBDataType.FixedText || type == DBDataType.UnicodeFixedText
                || type == DBDataType.RichText || type == DBDataType.UnicodeRichText;
        }

        public static bool IsAnsiTextType(DBDataType type)
        {
            // ANSI half of IsTextType; together with IsUnicodeTextType it covers the same eight
            // types.
            return type == DBDataType.Text || type == DBDataType.FixedText || type == DBDataType.RichText || type == DBDataType.Memo;
        }

        public static bool IsUnicodeTextType(DBDataType type)
        {
            return type == DBDataType.UnicodeText || type == DBDataType.UnicodeFixedText || type == DBDataType.UnicodeRichText || type == DBDataType.UnicodeMemo;
        }

        public static bool IsVariableTextType(DBDataType type)
        {
            // Text types other than the two fixed-length ones.
            return type == DBDataType.Text || type == DBDataType.RichText || type == DBDataType.Memo
                || type == DBDataType.UnicodeText || type == DBDataType.UnicodeRichText || type == DBDataType.UnicodeMemo;
        }

        public static bool IsIntegerType(DBDataType type)
        {
            // Date and Duration count as integers here, matching their int and smallint pairings.
            // Number is not included; it is handled by IsFloatType.
            return type == DBDataType.AutoIncrement || type == DBDataType.Date
                || type == DBDataType.Duration || type == DBDataType.BigInteger;
        }

        public static bool IsFloatType(DBDataType type)
        {
            // Number is the only DBDataType treated as a float.
            return type == DBDataType.Number;
        }

        public static bool IsNumberType(DBDataType type)
        {
            // Union of IsIntegerType and IsFloatType.
            return type == DBDataType.AutoIncrement || type == DBDataType.Date ||
                type == DBDataType.Duration || type == DBDataType.BigInteger
                || type == DBDataType.Number;
        }

        #region sql type support

        public static bool IsBinarySqlType(string sqlType)
        {
            // The SQL type helpers return false for null or empty input and compare exact
            // lowercase names, so "VARCHAR" is not a text type.
            if (string.IsNullOrEmpty(sqlType)) return false;
            return sqlType == "binary" || sqlType == "varbinary" || sqlType == "image";
        }

        public static bool IsTextSqlType(string sqlType)
        {
            if (string.IsNullOrEmpty(sqlType)) return false;
            // Both the ANSI and the Unicode character types.
            return (sqlType == "varchar" || sqlType == "char" || sqlType == "text") || (sqlType == "nvarchar" || sqlType == "nchar" || sqlType == "ntext");
        }

        public static bool IsAnsiTextSqlType(string sqlType)
        {
            if (string.IsNullOrEmpty(sqlType)) return false;
            return (sqlType == "varchar" || sqlType == "char" || sqlType == "text");
        }

        public static bool IsUnicodeTextSqlType(string sqlType)
        {
            if (string.IsNullOrEmpty(sqlType)) return false;
            return (sqlType == "nvarchar" || sqlType == "nchar" || sqlType == "ntext");
        }

        public static bool IsVariableTextSqlType(string sqlType)
        {
            if (string.IsNullOrEmpty(sqlType)) return false;
            // The non-fixed character types; "char" and "nchar" are excluded.
            return (sqlType == "varchar" || sqlType == "text") || (sqlType == "nvarchar" || sqlType == "ntext");
        }

        public static bool IsIntegerSqlType(string sqlType)
        {
            if (string.IsNullOrEmpty(sqlType)) return false;
            // bigint is not counted as an integer SQL type here, although BigInteger maps to
            // "bigint" in the accepted set.
            return (sqlType == "tinyint" || sqlType == "smallint" || sqlType == "int");
        }

        public static bool IsFloatType(string sqlType)
        {
            if (string.IsNullOrEmpty(sqlType)) return false;
            // String overload: only "decimal" counts; "numeric", which is paired with Decimal and
            // Number in the accepted set, does not.
            return (sqlType == "decimal");
        }

        public static bool IsNumberSqlType(string sqlType)
        {
            if (string.IsNullOrEmpty(sqlType)) return false;
            // Union of the integer and float SQL helpers, so "bigint" and "numeric" return false.
            return (sqlType == "tinyint" || sqlType == "smallint" || sqlType == "int" || sqlType == "decimal");
        }
        #endregion
        #endregion

        /// <summary>
        /// Data types whose metadata Length must equal the column length in ValidateFieldLength.
        /// Memo, RichText and their Unicode forms are absent, so their lengths are never compared.
        /// </summary>
        private static readonly HashSet<DBDataType> TextTypes = new HashSet<DBDataType>
        {
            DBDataType.Text,
            DBDataType.UnicodeText,
            DBDataType.Document,
            DBDataType.Picklist,
            DBDataType.OLEList,
            DBDataType.FixedText,
            DBDataType.UnicodeFixedText,
            DBDataType.Password,
            DBDataType.LookupTable
        };

        // These tables are not in the metadata. If these are changed, the validator in WSA also has to be changed.
        private static HashSet<String> _systemTableNames = new HashSet<String>()
                                                {
                                                    "CINamedRelLink",
                                                    "DashboardGroup",
                                                    "DashboardPartClass",
                                                    "Frs_app_setup_state",
                                                    "FRS_BaseLine_CI",
                                                    "FRS_BaseLine_FRS_CIComponent",
                                                    "Frs_CompositeContract",
                                                    "Frs_CompositeLink",
                                                    "Frs_data_api_crypto",
                                                    "Frs_data_api_key",
                                                    "Frs_data_api_key_group",
                                                    "Frs_data_api_key_pc",
                                                    "Frs_data_blobs",
                                                    "Frs_data_objectinstancetriggers",
                                                    "FRS_data_thumbs",
                                                    "FRS_data_thumbs_dependencies",
                                                    "frs_data_viewparts_sync",
                                                    "Frs_def_attach_extensions",
                                                    "Frs_def_backup_tables",
                                                    "Frs_def_Baselinedef",
                                                    "Frs_def_BaselineSuggestion",
                                                    "Frs_def_branding",
                                                    "Frs_def_businessobjectfilters",
                                                    "Frs_def_businessobjectlayouts",
                                                    "Frs_def_businessrules",
                                                    "Frs_def_calendar",
                                                    "Frs_def_counters",	
                                                    "frs_def_Dashboard",
                                                    "frs_def_DashboardItem",
                                                    "Frs_def_DashboardPart",
                                                    "Frs_def_dashboards",
                                                    "frs_def_DashboardView",
                                                    "Frs_def_DBDashboardPart",
                                                    "Frs_def_DBPartObjGrid",
                                                    "Frs_def_default_dashboards",
                                                    "Frs_def_desktops",
                                                    "Frs_def_forms",
                                                    "Frs_def_global_constants",
                                                    "Frs_def_grids",
                                                    "Frs_def_groups",
                                                    "Frs_def_images",
                                                    "frs_def_ItemsInDashboard",
                                                    "frs_def_Languages",
                                                    "Frs_def_metarevision",
                                                    "Frs_def_metatypes",
                                                    "Frs_def_metrics_access_rights",
                                                    "Frs_def_metrics_configuration",
                                                    "Frs_def_object_matching",
                                                    "Frs_def_object_riskquestions",
                                                    "Frs_def_password_complexities",
                                                    "Frs_def_quick_actions",
                                                    "Frs_def_relationships",
                                                    "Frs_def_reports",
                                                    "Frs_def_risk_answers",
                                                    "Frs_def_risk_questions",
                                                    "Frs_def_role_assignment",
                                                    "Frs_def_role_default_settings",
                                                    "Frs_def_role_desktops",
                                                    "Frs_def_role_details",
                                                    "Frs_def_role_policy",
                                                    "Frs_def_rules",
                                                    "Frs_def_rulesoverride",
                                                    "Frs_def_searches",
                                                    "Frs_def_settings",
                                                    "frs_def_shelfobjects",
                                                    "Frs_def_styles",
                                                    "Frs_def_tables",
                                                    "Frs_def_toolbars",
                                                    "Frs_def_translations",
                                                    "frs_def_UIAccessRight",
                                                    "Frs_def_validation_lists",
                                                    "frs_def_viewparts",
                                                    "Frs_def_workspace_plugins",
                                                    "Frs_LM_SupportedFamilyLink",
                                                    "FRS_LM_SupportedProductLink",
                                                    "Frs_Metrics_History",
                                                    "Frs_Metrics_History_Column",
                                                    "Frs_Metrics_History_DataSourceLabel",
                                                    "Frs_Metrics_History_Item",
                                                    "Frs_Metrics_History_Label",
                                                    "Frs_Metrics_History_Row",
                                                    "Frs_ops_dashboard_personalization",
                                                    "frs_ops_email_incoming_queue",
                                                    "frs_ops_email_incoming_queue_error",
                                                    "Frs_ops_exceptions",
                                                    "Frs_ops_gbu_dataprocessor",
                                                    "Frs_ops_gbu_mapping",
                                                    "Frs_ops_gbu_pipeline",
                                                    "Frs_ops_integration_upload",
                                                    "Frs_ops_ldap_configuration",
                                                    "FRS_ops_MessageLog",
                                                    "Frs_ops_metadata_history",
                                                    "Frs_ops_package_item",
                                                    "Frs_ops_request_history",
                                                    "Frs_ops_role_history",
                                                    "Frs_ops_scheduled_report",
                                                    "Frs_ops_session_blob_storage",
                                                    "Frs_ops_session_secondary_key",
                                                    "Frs_ops_staging_history",
                                                    "Frs_ops_upload_cache",
                                                    "Frs_ops_User_FRSNotificationHistory",
                                                    "Frs_ops_workflow_event",
                                                    "Frs_ops_workflow_event_audit",
                                                    "Frs_ops_workflow_event_error",
                                                    "Frs_ops_workflow_event_subs",
                                                    "Frs_ops_workflow_heart_beat",
                                                    "Frs_ops_workflow_partition",
                                                    "Frs_ops_workflow_timer",
                                                    "Frs_ops_workflow_timer_audit",
                                                    "Frs_stat_Plan",
                                                    "Frs_stat_Query",
                                                    "FusionAttachments",
                                                    "FusionCounters",
                                                    "FusionLink",
                                                    "IncidentSurveyMetricView",
                                                    "MessageSink",
                                                    "ParentSocialFeedsView",
                                                    "RssStream",
                                                    "ServiceReqSurveyMetricView",
                                                    "TenantSocialConfiguration",
                                                    "TimeZoneMapping",
                                                    "TimeZoneOffset",
                                                    "UserOptions",
                                                    "Frs_ops_MQ_tenant_lock",

                                                    //20171106: People experienced errors with missing FRS_SURVEYRESULTS
                                                    "FRS_SURVEYRESULTS"
                                                };
    }
}
