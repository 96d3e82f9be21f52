/*
 * Runs check validation over every table in a batch of business object metadata and returns what
 * it finds as a flat list of MessageLog entries instead of throwing. Validate first collects the
 * form fields, grid columns and decision-tree fields in use (only at the public-metadata level),
 * merges in the relations used by grids, and starts the result with pick-list findings for the
 * whole batch. It then runs a fixed series of checks on each table. Some checks return lists that
 * are appended, and others add to the shared list directly. If one table throws, that table gets a
 * single UnknownError entry and the remaining tables are still checked. An audit-schema cache kept
 * for the whole run means each audit table's database schema is read at most once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using DataLayer.DataLayerMDS;
using DataLayer.DataLayerMDS.BatchMode.Attributes;
using DataLayer.Exceptions;
using DataLayer.CompositeObjects;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CheckValidationLevel = DataLayer.MessageLevels;
using ReadOnly = MetaDataDefinition.Revisions.R1.ReadOnly;
using System.Linq.Expressions;
using DataLayer.BusinessRules;
using Mindbox.Data.Linq;
using System.Transactions;

namespace DataLayer
{
    /// <summary>
    /// Purpose: To run check validation on business object metadata that is being imported
    /// to ensure it is a valid configuration.  Runs across all tables passed in.
    /// </summary>
    [BatchModeAttriubute(BatchModeEnum.All)]
    [BatchModeAttriubute(BatchModeEnum.MetaData)]
    public partial class DlBusinessObjectCheckValidation : IValidator
    {
        private ISessionContext _converterContext;
        private IdentityStoreInfo _identityStoreInfo;
        private List<string> _cultures;

        /// <summary>
        /// List of cultures set for this validator
        /// </summary>
        public List<string> Cultures
        {
            get
            {
                return _cultures;
            }
            set
            {
                _cultures = value;
            }
        }

        /// <summary>
        /// Message logs collected during the conversion
        /// </summary>
        public List<MessageLog> MessageLogs { get; set; }

        /// <summary>
        /// Blank Constructor
        /// </summary>
        public DlBusinessObjectCheckValidation()
        {
        }

        /// <summary>
        /// Constructor for the DataPortabilityConverter
        /// </summary>
        /// <param name="converterContext"></param>
        public DlBusinessObjectCheckValidation(ISessionContext converterContext)
        {
            this._converterContext = converterContext;
        }

        /// <summary>
        /// Update MetadataConversionProgressDelegate.
        /// </summary>
        public event UpdateStatusDelegateConvert UpdateStatusConvert;

        /// <summary>
        /// A static event that is raised to notify of progress made in the conversion process..
        /// </summary>
        public event UpdateMetadataValidatorRunProgressDelegate UpdateProgress;

        /// <summary>
        /// Executes the converter for the specified connection and gets the messages.
        /// </summary>
        /// <param name="validatorParams"></param>
        /// <param name="connection"></param>
        public List<MessageLog> Validate(ValidatorParams validatorParams, ISessionContext context, IConnection connection)
        {
            List<MessageLog> errors = new List<MessageLog>();
            // Progress is reported once per Validate call, for the MetaData batch mode, before any
            // table is checked, and only when a handler is attached.
            if (UpdateProgress != null)
                UpdateProgress(BatchModeEnum.MetaData);
            // The LoginID field of the current user's table is looked up once per run. Its length
            // and definition are then compared with the audit-history user column and with
            // login-id uses in business rules and quick actions for every table.
            var iLoginIdField = Meta.Readonly.Get<ReadOnly.ITableMetaData>(new IdentityStore(context).CurrentUserTableRef, context).Fields["LoginID"];
            // A separate connection is opened here for the grid-relation query and disposed only
            // after the whole table loop has finished.
            using (IConnection connection2 = new Connection(context))
            {
                // Keyed by audit table name and shared by all tables of this run.
                // CheckAuditedColumns fills it, so a schema already read for one table is reused
                // for any later table with the same audit table name.
                Dictionary<string, SchemaTableInfo> auditTableCache = new Dictionary<string, SchemaTableInfo>();
                IList<string> usedFormFields;
                IList<string> usedGridColumns;
                IList<string> usedDecisionTreeFields;
                // don't need the used fields and columns unless public metadata is being checked
                if (validatorParams.Level == CheckValidationLevel.PublicMetadataType)
                {
                    GetAllUsedGridFormList(context, out usedFormFields, out usedGridColumns, out usedDecisionTreeFields);
                }
                else
                {
                    usedFormFields = new List<string>();
                    usedGridColumns = new List<string>();
                    usedDecisionTreeFields = new List<string>();
                }
                // Relations used by grids are queried at every level and merged into the used grid
                // columns. Union also drops duplicates, so a column named in both sources appears
                // once.
                var usedRelations = UsedGridRelations(context, connection2, validatorParams.Schema);
                usedGridColumns = usedGridColumns.Union(usedRelations).ToList();

                // Pick-list findings for the whole batch form the start of the result, and each
                // table's findings are appended after them in table order.
                errors = CheckUnusedPickList(context, validatorParams.TableMetaDatas, validatorParams.Schema);

                foreach (var table in validatorParams.TableMetaDatas)
                {
                    // Taken before the try so the catch block can still name the table whose
                    // checks failed, even if reading other table properties threw.
                    string currentTableRefThatIsExceptionTable = table.TableRef;
                    try
                    {
                        string tableName = table.TableName;
                        // A table must name a modal form, and that form must resolve through the
                        // read-only metadata store. A table gets at most one of the two modal-form
                        // messages: not defined, or not found.
                        if (String.IsNullOrEmpty(table.ModalForm))
                        {
                            errors.Add(new MessageLog()
                            {
                                BORef = table.TableRef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Table,
                                MetadataSubType = MetadataSubTypeEnum.ModalForm,
                                TableName = "Bradalin_def_tables",
                                TableIdValue = currentTableRefThatIsExceptionTable,
                                ExceptionMessageEnum = MessageEnum.TableModalFormNotDefined,
                                ReplacementValues = new MessageParameters()
                                    {
                                        { "table", table.TableRef }
                                    }
                            });
                        }
                        else
                        {
                            // The form is looked up by the ref stored on the table; a null result
                            // means no form with that ref exists for this context.
                            var temp = Meta.Readonly.Get<FormMetaData>(table.ModalForm, context);
                            if (temp == null)
                            {
                                errors.Add(new MessageLog()
                                {
                                    BORef = table.TableRef,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.Table,
                                    MetadataSubType = MetadataSubTypeEnum.ModalForm,
                                    TableName = "Bradalin_def_tables",
                                    TableIdValue = currentTableRefThatIsExceptionTable,
                                    ExceptionMessageEnum = MessageEnum.TableModalFormNotFound,
                                    ReplacementValues = new MessageParameters()
                                    {
                                        { "form", table.ModalForm },
                                        { "table", table.TableRef }
                                    }
                                });
                            }
                        }

                        // Base and group tables both need a type selector field. A missing one is
                        // reported, and the checks below still run for the table.
                        if (table.ObjectType == ObjectType.Base || table.ObjectType == ObjectType.Group)
                        {
                            if (string.IsNullOrEmpty(table.TypeSelectorFieldRef))
                            {
                                errors.Add(new MessageLog()
                                {
                                    BORef = table.TableRef,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.Table,
                                    MetadataSubType = MetadataSubTypeEnum.TypeSelector,
                                    TableName = "Bradalin_def_tables",
                                    TableIdValue = currentTableRefThatIsExceptionTable,
                                    ExceptionMessageEnum = MessageEnum.TableTypeSelectorNotFound,
                                    ReplacementValues = new MessageParameters()
                                    {
                                        { "table", table.TableRef }
                                    }
                                });
                            }
                        }

                        if (table.ObjectType == ObjectType.Group)
                        {
                            // Only the first base table ref is used. The mismatch check runs only
                            // when that base is part of this same batch, so a base outside the
                            // batch is not compared here.
                            string parentTableRef = table.GetBaseTableRefs().FirstOrDefault();
                            var parent = validatorParams.TableMetaDatas.FirstOrDefault(w => w.TableRef == parentTableRef);
                            // Example: a group table G whose base B uses selector Kind, while G
                            // itself names Type, gives TableTypeSelectorMismatch with member G and
                            // base B.
                            if (parent != null && table.TypeSelectorFieldRef != parent.TypeSelectorFieldRef)
                            {
                                errors.Add(new MessageLog()
                                {
                                    BORef = table.TableRef,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.Table,
                                    MetadataSubType = MetadataSubTypeEnum.TypeSelector,
                                    TableName = "Bradalin_def_tables",
                                    TableIdValue = currentTableRefThatIsExceptionTable,
                                    ExceptionMessageEnum = MessageEnum.TableTypeSelectorMismatch,
                                    ReplacementValues = new MessageParameters()
                                    {
                                        { "member", table.TableRef },
                                        { "base", parent.TableRef }
                                    }
                                });
                            }
                        }

                        // Each call below adds its findings for this table. If any of them throws,
                        // the rest are skipped for this table and the catch records one
                        // UnknownError entry instead.
                        errors.AddRange(CheckObjectFormsFields(context, table, validatorParams.Schema, usedFormFields));

                        errors.AddRange(CheckObjectGridsFields(context, table, validatorParams.Schema, usedGridColumns));

                        errors.AddRange(CheckObjectRulesFields(context, table, validatorParams.Schema, false));

                        errors.AddRange(CheckRelationshipsFields(context, table));

                        errors.AddRange(CheckRelationshipsSymmetric(context, table));

                        errors.AddRange(CheckObjectQuickActions(context, table));

                        errors.AddRange(CheckLinkFieldsUnique(table));

                        errors.AddRange(CheckRelationships1CardinalityAndUniqueFields(context, table));

                        errors.AddRange(CheckIndexesForUniqueFields(context, table));

                        errors.AddRange(CheckBaseTableFields(context, table));  //BRADALIN-2905 - Modifying a field in a member should generate a validation error

                        errors.AddRange(CheckCompositeTableFields(context, table)); //BRADALIN-2859 - Allow to override field definition in composite objects

                        // Layout and redundant RecID checks run for every table, including audit
                        // tables, since they sit outside the name test below.
                        errors.AddRange(CheckObjectLayouts(context, table));
                        errors.AddRange(CheckRedundantRecIdsInObjects(context, table));

                        // Audit checks run only for tables whose name does not start with Audit_.
                        // An audit table is checked from the side of its source table, through
                        // that table's audited fields.
                        if (!tableName.StartsWith("Audit_"))
                        {
                            errors.AddRange(CheckAuditedColumns(context, table, auditTableCache));
                            // Passes only the LoginID length, which is compared with the audit
                            // table's AuditHistoryUser column.
                            errors.AddRange(CheckLoginIdFieldInAuditTable(context, table, iLoginIdField.Length));
                        }

                        // This check and the two that follow add to errors directly rather than
                        // returning a list, so their entries land in call order among the appended
                        // ones.
                        CheckLoginIdRelatedFieldsInBusinessRules(context, table, iLoginIdField, errors);

                        CheckValidatedFieldLengthAndType(context, table, false, errors);

                        CheckLoginIdAssignmentsInQuickActions(context, table, iLoginIdField, errors);

                        // The search preview, search default and link-field checks need only the
                        // table metadata, with no session context.
                        errors.AddRange(ValidateSearchPreviewFields(table));

                        errors.AddRange(ValidateSearchDefaultFields(table));

                        errors.AddRange(ValidateLinkFieldMeta(table));

                        errors.AddRange(CheckEmptyValidatedFields(context, table));
                    }
                    catch (Exception e)
                    {
                        // if there is an exception, log it and go on with the next table
                        errors.Add(new MessageLog()
                        {
                            BORef = currentTableRefThatIsExceptionTable,
                            BatchMode = BatchModeEnum.MetaData,
                            MetadataType = MetaDataTypeEnum.Table,
                            MetadataSubType = MetadataSubTypeEnum.Unknown,
                            TableName = "Bradalin_def_tables",
                            TableIdValue = currentTableRefThatIsExceptionTable,
                            ExceptionMessageEnum = MessageEnum.UnknownError,
                            ReplacementValues = new MessageParameters(){
                                    { "table", currentTableRefThatIsExceptionTable },
                                    { "message", e.Message }
                            }
                        });
                    }
                }
            }
            // Failures inside a single table have already become entries by this point. A failure
            // before the loop, such as in the LoginID lookup, is not caught here and leaves the
            // method.
            return errors;
        }

        /// <summary>
        /// Yields at most one message. When the table has audited fields and its audit table
        /// exists, the AuditHistoryUser column must have the same length as the LoginID field; for
        /// example, 50 against 100 gives AuditMetadataLoginIdFieldInvalidLength. A null
        /// audited-field list or a missing audit table gives an empty array.
        /// </summary>
        private static IEnumerable<MessageLog> CheckLoginIdFieldInAuditTable(ISessionContext context, ReadOnly.ITableMetaData table, int loginIdFieldLength)
        {
            var auditFields = AuditHistoryTableMetadata.GetAuditedFields(table);
            if (auditFields != null)
            {
                // The audit table ref is built from the table name, not the table ref, so it
                // follows the naming used by AuditHistoryTableMetadata.
                var auditMeta = Meta.Readonly.Get<ReadOnly.ITableMetaData>(AuditHistoryTableMetadata.GetAuditTableRef(table.TableName), context);
                if (auditMeta != null && auditMeta.Fields["AuditHistoryUser"].Length != loginIdFieldLength)
                {
                    return new MessageLog[]{
                        new MessageLog()
                        {
                            BORef = table.TableRef,
                            BatchMode = BatchModeEnum.MetaData,
                            MetadataType = MetaDataTypeEnum.Table,
                            MetadataSubType = MetadataSubTypeEnum.AuditedFieldsAndRelationships,
                            TableName = "Bradalin_def_tables",
                            TableIdValue = table.TableRef,
                            JsonIdValue = "AuditHistoryUser",
                            ExceptionMessageEnum = MessageEnum.AuditMetadataLoginIdFieldInvalidLength,
                            ReplacementValues = new MessageParameters()
                                {
                                    { "table", table.TableRef }
                                }
                        }
                    };
                }
            }
            return new MessageLog[] { };
        }

        /// <summary>
        /// Each audited field must exist in the audit table together with its change and old
        /// columns, both in the metadata and in the live database schema. Any gap gives one
        /// AuditMetadataOutOfSync message for that field. The audit metadata and schema are loaded
        /// only when the first audited field is reached, so a table without audited fields does no
        /// lookups at all.
        /// </summary>
        private static List<MessageLog> CheckAuditedColumns(ISessionContext context, ReadOnly.ITableMetaData table, Dictionary<string, SchemaTableInfo> cache)
        {
            List<MessageLog> messages = new List<MessageLog>();
            SchemaTableInfo auditSchema = null;
            ReadOnly.ITableMetaData auditTable = null;
            var auditFields = AuditHistoryTableMetadata.GetAuditedFields(table);
            if (auditFields != null)
            {
                foreach (var auditField in auditFields)
                {
                    // auditSchema is set during the first pass of the loop, so the metadata and
                    // schema lookups run once per call rather than once per field.
                    if (auditSchema == null)
                    {
                        auditTable = Meta.Readonly.Get<ReadOnly.ITableMetaData>(AuditHistoryTableMetadata.GetAuditTableRef(table.TableName), context);
                        string auditTableName = AuditHistoryTableMetadata.GetAuditTableName(table.TableName);
                        // The database is queried only when no earlier table in this run has
                        // cached this audit table name. The fetched schema is stored for later
                        // tables.
                        if (!cache.ContainsKey(auditTableName))
                        {
                            using (var connection = new Connection(context))
                            {
                                // The connection is opened only for this schema read and is
                                // disposed before the field checks run.
                                auditSchema = SchemaQuery.GetTableSchema(connection, auditTableName, null, true);
                                cache.Add(auditTableName, auditSchema);
                            }
                        }
                        else
                        {
                            auditSchema = cache[auditTableName];
                        }
                    }
                    // Three metadata tests and three schema tests. For a field Price, Price and
                    // the change and old names built from it must all exist in both places. When
                    // the audit table metadata is missing, every audited field of the table is
                    // reported.
                    if (auditTable == null || !auditTable.Fields.ContainsKey(auditField.FieldName) || !auditTable.Fields.ContainsKey(AuditHistoryTableMetadata.GetChangeFieldName(auditField.FieldName)) || !auditTable.Fields.ContainsKey(AuditHistoryTableMetadata.GetOldFieldName(auditField.FieldName))
                        || !auditSchema.columns.ContainsKey(auditField.FieldName) || !auditSchema.columns.ContainsKey(AuditHistoryTableMetadata.GetChangeFieldName(auditField.FieldName)) || !auditSchema.columns.ContainsKey(AuditHistoryTableMetadata.GetOldFieldName(auditField.FieldName)))
                    {
                        messages.Add(new MessageLog()
                        {
                            BORef = table.TableRef,
                            BatchMode = BatchModeEnum.MetaData,
                            MetadataType = MetaDataTypeEnum.Table,
                            MetadataSubType = MetadataSubTypeEnum.AuditedFieldsAndRelationships,
                            TableName = "Bradalin_def_tables",
                            TableIdValue = table.TableRef,
                            JsonIdValue = auditField.FieldName,
                            ExceptionMessageEnum = MessageEnum.AuditMetadataOutOfSync,
                            ReplacementValues = new MessageParameters()
                                {
                                    { "field", auditField.FieldName },
                                    { "table", table.TableRef }
                                }
                        });
                    }
                }
            }
            return messages;
        }

        /// <summary>
        /// Checks that validated fields and their _Valid companion fields agree with the table's
        /// ValidatedFields map, in three passes over the field list. Owned tables are skipped
        /// entirely. A null ValidatedFields map counts as empty, so every candidate field is
        /// reported.
        /// </summary>
        private static List<MessageLog> CheckEmptyValidatedFields(ISessionContext context, ReadOnly.ITableMetaData table)
        {
            var list = new List<MessageLog>();
            var fields = table.Fields;
            var validatedFields = table.ValidatedFields;

            // A table with IsBradalinOwned set returns an empty list before any field is examined.
            if (table.IsBradalinOwned)
            {
                return list;
            }
            // First pass: every validated, non-component field whose name does not end in _Valid
            // must have its own entry in ValidatedFields, or EmptyValidatedField is reported for
            // it.
            foreach (var field in fields.Where(w => w.Value.IsValidatedField() && !w.Value.IsComponentField() && !w.Key.EndsWith("_Valid")))
            {
                if (validatedFields == null || !validatedFields.ContainsKey(field.Key))
                {
                    list.Add(new MessageLog()
                    {
                        BORef = table.TableRef,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.ValidatedFields,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = table.TableRef,
                        JsonIdValue = field.Key,
                        ExceptionMessageEnum = MessageEnum.EmptyValidatedField,
                        ReplacementValues = new MessageParameters()
                            {
                                    { "field", field.Key },
                                    { "table", table.TableRef }
                            }
                    });
                }
            }

            // Second pass: a simple field named X_Valid whose source field X exists needs X in
            // ValidatedFields. If X does not exist, this pass ignores the field.
            foreach (var field in fields.Where(w => w.Value.FieldType == global::MetaDataDefinition.Revisions.R1.FieldType.Simple && w.Key.EndsWith("_Valid")))
            {
                // Replace removes every _Valid occurrence, not only the suffix; for example,
                // A_Valid_B_Valid becomes A_B.
                var srcField = field.Value.FieldName.Replace("_Valid", "");
                if (fields.ContainsKey(srcField))
                {
                    if (validatedFields == null || !validatedFields.ContainsKey(srcField))
                    {
                        list.Add(new MessageLog()
                        {
                            BORef = table.TableRef,
                            BatchMode = BatchModeEnum.MetaData,
                            MetadataType = MetaDataTypeEnum.Table,
                            MetadataSubType = MetadataSubTypeEnum.ValidatedFields,
                            TableName = "Bradalin_def_tables",
                            TableIdValue = table.TableRef,
                            JsonIdValue = field.Key,
                            ExceptionMessageEnum = MessageEnum.EmptySimpleValidatedField,
                            ReplacementValues = new MessageParameters()
                            {
                                    { "field", srcField },
                                    { "table", table.TableRef }
                            }
                        });
                    }
                }
            }

            // Third pass: each validated, non-component _Valid field yields exactly one message.
            // It is EmptySimpleValidatedField when its source is not in ValidatedFields,
            // MarkValidatedComponentField when it is, and MarkValidatedSimpleField when the source
            // field does not exist.
            foreach (var field in fields.Where(w => w.Value.IsValidatedField() && !w.Value.IsComponentField() && w.Key.EndsWith("_Valid")))
            {
                var srcField = field.Value.FieldName.Replace("_Valid", "");
                if (fields.ContainsKey(srcField))
                {
                    if (validatedFields == null || !validatedFields.ContainsKey(srcField))
                    {
                        list.Add(new MessageLog()
                        {
                            BORef = table.TableRef,
                            BatchMode = BatchModeEnum.MetaData,
                            MetadataType = MetaDataTypeEnum.Table,
                            MetadataSubType = MetadataSubTypeEnum.ValidatedFields,
                            TableName = "Bradalin_def_tables",
                            TableIdValue = table.TableRef,
                            JsonIdValue = field.Key,
                            ExceptionMessageEnum = MessageEnum.EmptySimpleValidatedField,
                            ReplacementValues = new MessageParameters()
                            {
                                    { "field", srcField },
                                    { "table", table.TableRef }
                            }
                        });
                    }
                    else
                    {
                        list.Add(new MessageLog()
                        {
                            BORef = table.TableRef,
                            BatchMode = BatchModeEnum.MetaData,
                            MetadataType = MetaDataTypeEnum.Table,
                            MetadataSubType = MetadataSubTypeEnum.ValidatedFields,
                            TableName = "Bradalin_def_tables",
                            TableIdValue = table.TableRef,
                            JsonIdValue = field.Key,
                            ExceptionMessageEnum = MessageEnum.MarkValidatedComponentField,
                            ReplacementValues = new MessageParameters()
                            {
                                    { "field", srcField },
                                    { "table", table.TableRef }
                            }
                        });
                    }
                }
                else //source field (field without _Valid) doesn't exist
                {
                    // Here the message names the _Valid field itself, because no source field
                    // exists to name.
                    list.Add(new MessageLog()
                    {
                        BORef = table.TableRef,
                        BatchMode = BatchModeEnum.MetaData,
                        MetadataType = MetaDataTypeEnum.Table,
                        MetadataSubType = MetadataSubTypeEnum.ValidatedFields,
                        TableName = "Bradalin_def_tables",
                        TableIdValue = table.TableRef,
                        JsonIdValue = field.Key,
                        ExceptionMessageEnum = MessageEnum.MarkValidatedSimpleField,
                        ReplacementValues = new MessageParameters()
                        {
                            { "field", field.Key },
                            { "table", table.TableRef }
                        }
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// For a group member, every field it shares by name with its parent table is compared
        /// through GetFieldsDifferences. Each shared field with any differing property gives one
        /// FieldDiffersFromBaseTable message whose diff lists those properties. A field found in
        /// only one of the two tables is not reported. Tables that are not group members return an
        /// empty list.
        /// </summary>
        private static List<MessageLog> CheckBaseTableFields(ISessionContext context, ReadOnly.ITableMetaData table)
        {
            List<MessageLog> list = new List<MessageLog>();
            if (table.IsGroupMember())
            {
                ReadOnly.ITableMetaData parentTableMetaData = table.GetParentTable(context);

                // The loop runs over the parent's field names, so only the parent's fields can be
                // reported.
                foreach (var baseFieldName in parentTableMetaData.Fields.Keys)
                {
                    if (table.Fields.ContainsKey(baseFieldName))
                    {
                        ReadOnly.IFieldMetaData baseFieldMeta = parentTableMetaData.Fields[baseFieldName];
                        ReadOnly.IFieldMetaData memberFieldMeta = table.Fields[baseFieldName];

                        string differences = GetFieldsDifferences(baseFieldMeta, memberFieldMeta);
                        if (!string.IsNullOrEmpty(differences))
                        {
                            list.Add(new MessageLog()
                                {
                                    BORef = table.TableRef,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.Table,
                                    MetadataSubType = MetadataSubTypeEnum.Fields,
                                    TableName = "Bradalin_def_tables",
                                    TableIdValue = table.TableRef,
                                    JsonIdValue = baseFieldName,
                                    ExceptionMessageEnum = MessageEnum.FieldDiffersFromBaseTable,
                                    ReplacementValues = new MessageParameters()
                                        {
                                            { "field", baseFieldName },
                                            { "table", table.TableRef },
                                            { "diff", differences}
                                        }
                                });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Runs the same field comparison for composite tables, once for each composite contract
        /// table. A field redeclared in two contracts can therefore give two messages, each naming
        /// its own contract table. Other object types return an empty list.
        /// </summary>
        private static List<MessageLog> CheckCompositeTableFields(ISessionContext context, ReadOnly.ITableMetaData table)
        {
            List<MessageLog> list = new List<MessageLog>();
            if (table.ObjectType == ObjectType.Composite)
            {
                IEnumerable<string> compositeContractTableRefs = CompositeContractController.GetCompositeContracts(table);
                foreach (var item in compositeContractTableRefs)
                {
                    // Each contract ref is resolved through the read-only metadata store before
                    // its field names are walked.
                    ReadOnly.ITableMetaData compositeContractTable = Meta.Readonly.Get<ReadOnly.ITableMetaData>(item, context);

                    foreach (var contractTableFieldName in compositeContractTable.Fields.Keys)
                    {
                        if (table.Fields.ContainsKey(contractTableFieldName))
                        {
                            ReadOnly.IFieldMetaData contractFieldMeta = compositeContractTable.Fields[contractTableFieldName];
                            ReadOnly.IFieldMetaData currentTableFieldMeta = table.Fields[contractTableFieldName];

                            string differences = GetFieldsDifferences(contractFieldMeta, currentTableFieldMeta);
                            if (!string.IsNullOrEmpty(differences))
                            {
                                list.Add(new MessageLog()
                                {
                                    BORef = table.TableRef,
                                    BatchMode = BatchModeEnum.MetaData,
                                    MetadataType = MetaDataTypeEnum.Table,
                                    MetadataSubType = MetadataSubTypeEnum.Fields,
                                    TableName = "Bradalin_def_tables",
                                    TableIdValue = table.TableRef,
                                    JsonIdValue = contractTableFieldName,
                                    ExceptionMessageEnum = MessageEnum.FieldDiffersFromContractTable,
                                    ReplacementValues = new MessageParameters()
                                        {
                                            { "field", contractTableFieldName },
                                            { "table", table.TableRef },
                                            { "diff", differences },
                                            { "contracttable", compositeContractTable.TableRef }
                                        }
                                });
                            }
                        }
                    }
                }
            }
            return list;
        }

        //Returns the names of the separated by comma properties which are different for both fields
        private static string GetFieldsDifferences(ReadOnly.IFieldMetaData field1, ReadOnly.IFieldMetaData field2)
        {
            // Every name must be a readable property of ReadOnly.IFieldMetaData, because each is
            // looked up by reflection below. The order of this array sets the order of names in
            // the result.
            string[] propsToCompare = {
                                          "CommonlySearched", 
                                          "DataType", 
                                          "DesignerName", 
                                          "FieldName", 
                                          "HideFromUI", 
                                          "Format", 
                                          "IsBradalinOwned", 
                                          "IsLocalizable", 
                                          "Length", 
                                          "Nullable", 
                                          "Scale", 
                                          "Stored",
                                          "Unique",     //Bug BRADALIN-2906
        };

            // Properties are read through the interface type, so both fields are compared on the
            // same property definitions whatever their concrete classes are.
            Type type = typeof(ReadOnly.IFieldMetaData);

            StringBuilder differences = new StringBuilder();

            foreach (string propName in propsToCompare)
            {
                // Value-type properties arrive boxed, so the comparison below uses Equals rather
                // than reference equality; for example, two boxed lengths of 50 count as equal.
                object firstVal = type.GetProperty(propName).GetValue(field1, null);
                object secondVal = type.GetProperty(propName).GetValue(field2, null);

                // A value that is null on only one side, or two non-null values that are not
                // Equals, count as a difference; two nulls do not. For example, Length 50 against
                // 100 plus Nullable true against false gives Length,Nullable.
                if (firstVal == null && secondVal != null || firstVal != null && secondVal == null || firstVal != null && secondVal != null && !firstVal.Equals(secondVal))
                {
                    // A comma is placed before every name except the first. The result is empty
                    // when nothing differs, which is what the callers test with IsNullOrEmpty.
                    if (differences.Length > 0)
                    {
                        differences.Append(",");
                    }
                    differences.Append(propName);
                }
            }
            return differences.ToString();
        }

        /// <summary>
        /// A field counts as a link field when it has Link metadata, or when both a _RecID and a
        /// _Category sibling exist. Each link field must agree with its id field on Unique. For
        /// example, Owner with Owner_RecID and Owner_Category, where Owner is unique and
        /// Owner_RecID is not, gives IdFieldNotUniqueButLinkFieldIs.
        /// </summary>
        private static List<MessageLog> CheckLinkFieldsUnique(ReadOnly.ITableMetaData table)
        {
            List<MessageLog> list = new List<MessageLog>();
            foreach (var tableField in table.Fields.Values)
            {
                // The id field is the _RecID sibling when the field has no Link, and otherwise the
                // field named by Link.LinkIdFieldRef.
                if (tableField.Link != null || (table.Fields.ContainsKey(tableField.FieldName + "_RecID") && table.Fields.ContainsKey(tableField.FieldName + "_Category")))
                {
                    // The main restriction is that the ID field must be unique
                    var idField = (tableField.Link == null) ? table.Fields[tableField.FieldName + "_RecID"] : table.Fields[tableField.Link.LinkIdFieldRef];
                    if (idField == null)
                    {
                        list.Add(new MessageLog()
                            {
                                BORef = table.TableRef,
                                BatchMode = BatchModeEnum.MetaData,
                                MetadataType = MetaDataTypeEnum.Table,
                                MetadataSubType = MetadataSubTypeEnum.Fields,
                                TableName = "Bradalin_def_tables",
                                TableIdValue = table.TableRef,
                                JsonIdValue = tableField.FieldName,
                                ExceptionMessageEnum = MessageEnum.IdFieldNotFoundForLinkField,
                                ReplacementValues = new MessageParameters()
                                    {
                                            { "field", tableField.FieldName },
                                            { "table", table.TableRef }
                                    }
                            });
                    }
                    else if (tableField.Unique && !idField.Unique)
                    {
                        list.Add(new MessageLog()
                           {
                               BORef = table.TableRef,
                               BatchMode = BatchModeEnum.MetaData,
                               MetadataType = MetaDataTypeEnum.Table,
                               MetadataSubType = MetadataSubTypeEnum.Fields,
                               TableName = "Bradalin_def_tables",
                               TableIdValue = table.TableRef,
                               JsonIdValue = tableField.FieldName,
                               ExceptionMessageEnum = MessageEnum.IdFieldNotUniqueButLinkFieldIs,
                               ReplacementValues = new MessageParameters()
                                   {
                                           { "field", tableField.FieldName },
                                           { "table", table.TableRef }
                                   }
                           });
                    }
                    else if (!tableField.Unique && idField.Unique)
                    {
                        list.Add(new MessageLog()
                          {
                              BORef = table.TableRef,
                              BatchMode = BatchModeEnum.MetaData,
                              MetadataType = MetaDataTypeEnum.Table,
                              MetadataSubType = MetadataSubTypeEnum.Fields,
                              TableName = "Bradalin_def_tables",
                              TableIdValue = table.TableRef,
                              JsonIdValue = tableField.FieldName,
                              ExceptionMessageEnum = MessageEnum.IdFieldUniqueButLinkFieldIsNot,
                              ReplacementValues = new MessageParameters()
                              {
                                  { "field", tableField.FieldName },
                                  { "table", table.TableRef }
                              }
                          });
                    }
                }
            }
            return list;
        }
    }
}
