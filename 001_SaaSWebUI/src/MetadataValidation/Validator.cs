/*
 * Runs metadata validation for a tenant. It finds every class that implements an interface named
 * IValidator, in the assembly declaring IValidator and in this class's own assembly. It creates
 * and runs only those whose BatchModeAttriubute modes match the requested modes. Results from
 * every validator collect in the instance field _messageLog, which is also the return value.
 * RunValidator reads its modes from the Frs_MetadataValidation_Config table, records the run, its
 * progress, its logs and its final status in the Frs_MetadataValidation_Run tables when they
 * exist, and releases the single-task lock at the end. RunCustomValidator uses fixed Full mode
 * with Metadata-level messages, persists nothing, and takes no lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using DataLayer;
using DataLayer.Capabilities;
using DataLayer.Common;
using MetaDataDefinition.Revisions.R1;
using ServiceManager.Logging;
using ServiceManager.MetaData;

namespace SaaS.WebUI.MetadataValidation
{
    public partial class Validator
    {
        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// Shared by both run methods and never cleared, so repeated runs on one instance append to
        /// the messages already held. The setter replaces the list that later runs append to.
        /// </summary>
        private List<MessageLog> _messageLog = new List<MessageLog>();
        /// <summary>
        /// Passed unchanged into ValidatorParams.Cultures. It stays null unless the Cultures
        /// property is set before a run.
        /// </summary>
        private List<string> _cultures;

        /// <summary>
        /// Get/Set log messages
        /// </summary>
        public List<MessageLog> MessageLogs
        {
            get => _messageLog;
            set => _messageLog = value;
        }

        /// <summary>
        /// Get/Set culture names
        /// </summary>
        public List<string> Cultures
        {
            get => _cultures;
            set => _cultures = value;
        }

        /// <summary>
        /// Initialise validator.
        /// </summary>
        /// <param name="schema">Schema to operator on.</param>
        private void InitialiseValidator(string schema)
        {
            // Schema cannot be null
            if (schema == null)
            {
                // Null is rejected outright. An empty string is the accepted way to mean the
                // default schema.
                throw new ArgumentNullException("Schema parameter cannot be null. Use empty string for schema dbo.");
            }

            // Only empty or converter schemas allowed
            if (!string.IsNullOrEmpty(schema) && schema.ToLower() != "converter")
            {
                // The comparison ignores case, so "Converter" passes. Any other non-empty value,
                // including "dbo", throws.
                throw new Exception("Cannot operate on this schema");
            }
        }

        /// <summary>
        /// Runs validator for type T
        /// </summary>
        /// <returns>List of elements that fail validation.</returns>
        public List<MessageLog> RunValidator
         (ISessionContext sessionContext,
          string schema,
          SingleTaskController.SingleTaskLock singleTaskLock)
        {
            // Runs before the connection and the try block, so an invalid schema throws straight
            // to the caller and the finally block below never runs.
            InitialiseValidator(schema);

            // The same connection serves config reads, run records, every validator and the lock
            // release. The using block disposes it only after the finally block has released the
            // lock.
            using (var connection = new Connection(sessionContext))
            {
                _logger.LogInfo(LogLevel.Info.ToString(), SubSystemID.Metadata, LoggingContext.FromSessionContext(sessionContext), "Metadata Validator Started.");

                // Get config data for validator
                var batchLinkRecId = string.Empty;
                // batchLinkRecId is declared outside the try so the catch can mark the run as
                // Error once a run record exists. It stays empty if the run table is missing or
                // the insert returned null.
                try
                {
                    MessageLevels messageLevels;
                    List<BatchModeEnum> batchModeEnums;
                    // Returns the config RecId, the modes to run and the message level. With no
                    // config rows this gives an empty RecId, Full mode and Metadata level.
                    var configRecId = GetMetadataValidatorConfig(connection, out batchModeEnums, out messageLevels);

                    // If tables exist, setup some validation run status.
                    if (SchemaQuery.TableExists(connection, "Frs_MetadataValidation_Run"))
                    {
                        // insert validation run status
                        batchLinkRecId = InsertMetadataValidatorRun(configRecId, batchModeEnums, messageLevels, sessionContext, connection);
                    }

                    // Read all table metadata
                    var read = Meta.Readonly;
                    // Every table's metadata is loaded once and shared by all validators through
                    // ValidatorParams.
                    var tableMetaDatas = read.GetAll<TableMetaData>(sessionContext, connection);

                    // create validator parameters
                    var validatorParameters = new ValidatorParams
                    {
                        TableMetaDatas = tableMetaDatas,
                        Cultures = _cultures,
                        Schema = schema,
                        BatchLinkRecId = batchLinkRecId,
                        Level = messageLevels
                    };

                    _logger.LogInfo(LogLevel.Info.ToString(), SubSystemID.Metadata, LoggingContext.FromSessionContext(sessionContext), "Metadata Validator : Before Type Initiations.");

                    // Create an instance of all the IValidators in the Assembly
                    var iValidatorinterfaceType = typeof(IValidator);
                    List<Type> listOfTypes = new List<Type>();
                    // Matches the interface by name through GetInterface. Abstract classes also
                    // pass IsClass. If GetTypes cannot load a type it throws
                    // ReflectionTypeLoadException, which the catch below expands into its loader
                    // exceptions.
                    listOfTypes.AddRange(iValidatorinterfaceType.Assembly.GetTypes().Where(m => (m.IsClass && m.GetInterface("IValidator") != null)).ToList());
                    listOfTypes.AddRange(GetType().Assembly.GetTypes().Where(m => (m.IsClass && m.GetInterface("IValidator") != null)).ToList());

                    _logger.LogInfo(LogLevel.Info.ToString(), SubSystemID.Metadata, LoggingContext.FromSessionContext(sessionContext), "Metadata Validator : Type Initiations collections.");

                    foreach (Type type in listOfTypes)
                    {
                        // Read attribute in the custom validator for mode in which this will be called
                        var customAttributes = type.GetCustomAttributes(typeof(BatchModeAttriubute), false) as BatchModeAttriubute[];
                        // Types with no BatchModeAttriubute are skipped, because the attribute
                        // array is either null or empty and Any over it is false.
                        if (customAttributes != null)
                        {
                            // Check if this validator is to be executed in the requested mode
                            if (customAttributes.Any(mode => batchModeEnums.Contains(mode.Mode)))
                            {
                                // Modes match exactly, and Full does not imply the other modes.
                                // Example: config modes [Metadata, SqlSchema] run a validator
                                // tagged Metadata but skip one tagged only Full. Config mode
                                // [Full] runs only validators tagged Full.
                                if (Activator.CreateInstance(type) is IValidator validator)
                                {
                                    // If there is an validation run, setup the call backs to update the progress within the validation run.
                                    if (!string.IsNullOrEmpty(batchLinkRecId))
                                    {
                                        // The handler captures the run RecId and the shared
                                        // connection, so each progress report from a validator
                                        // writes straight to this run's record.
                                        validator.UpdateProgress += (batchModeEnum) => UpdateMetadataValidatorRunProgress(batchLinkRecId, batchModeEnum, sessionContext, connection);
                                    }

                                    // Validate 
                                    _messageLog.AddRange(validator.Validate(validatorParameters, sessionContext, connection));
                                }
                            }
                        }
                    }

                    // Logs are written only when a run record exists. Each insert swallows its own
                    // failures, so the status still becomes Completed if some log rows fail.
                    if (!string.IsNullOrEmpty(batchLinkRecId))
                    {
                        foreach (var messageLog in _messageLog)
                        {
                            InsertMetadataValidatorRunLogs(messageLog, batchLinkRecId, sessionContext, connection);
                        }

                        // update validation run table with last status
                        UpdateMetadataValidatorRunStatus(batchLinkRecId, ValidatorStateEnum.Completed, sessionContext, connection);
                    }
                }
                catch (Exception e)
                {
                    // Any failure stops the remaining validators. Messages gathered so far stay in
                    // _messageLog and are still returned. When a run record exists it is marked
                    // Error, and its log rows are not written.
                    if (!string.IsNullOrEmpty(batchLinkRecId))
                    {
                        // update validation run table with last status
                        UpdateMetadataValidatorRunStatus(batchLinkRecId, ValidatorStateEnum.Error, sessionContext, connection);
                    }
                    var msg1 = "Error occured in Metdata Validation run: Error :\n\r";
                    // For a type-load failure, each loader exception's message and text are
                    // appended, because the outer exception alone does not name the types that
                    // failed to load.
                    if (e is ReflectionTypeLoadException)
                    {
                        foreach (var le in (e as ReflectionTypeLoadException).LoaderExceptions)
                        {
                            msg1 = msg1 + "(" + le.Message + ":" + le + ") ";
                        }
                    }
                    // The error is logged as a warning carrying the Error level name and is not
                    // rethrown, so callers only see the returned list.
                    _logger.LogWarn(LogLevel.Error.ToString(), SubSystemID.Metadata, LoggingContext.FromSessionContext(sessionContext), msg1 + ", " + e);
                }
                finally
                {
                    // Releases the tenant lock on success or failure while the connection is still
                    // open. It is reached only when InitialiseValidator did not throw.
                    SingleTaskController.TenantReleaseKey(singleTaskLock, sessionContext, connection);
                }
            }// End of using block.

            return _messageLog;
        }

        /// <summary>
        /// Runs custom validator
        /// </summary>
        public List<MessageLog> RunCustomValidator(ISessionContext sessionContext, string schema)
        {
            InitialiseValidator(schema);

            using (var connection = new Connection(sessionContext))
            {
                // This variant logs under ErrorCode.Audit instead of a log level, and it takes no
                // lock to release.
                _logger.LogInfo(ErrorCode.Audit.ToString(), SubSystemID.Metadata, LoggingContext.FromSessionContext(sessionContext), "Metadata Validator Started.");

                // Full mode with metadata level messages for this report type
                var batchModeEnums = new List<BatchModeEnum>() { BatchModeEnum.Full };
                // Fixed settings: only validators tagged Full run, and they receive Metadata-level
                // messages, whatever the config table holds.
                var messageLevel = MessageLevels.Metadata;

                // Validators run in the same discovery order as in RunValidator, but nothing is
                // written to the run or log tables.
                try
                {
                    // Read all table metadata
                    var tableMetaDatas = Meta.Readonly.GetAll<TableMetaData>(sessionContext, connection);

                    // create validator parameters
                    var validatorParameters = new ValidatorParams
                    {
                        TableMetaDatas = tableMetaDatas,
                        Cultures = _cultures,
                        Schema = schema,
                        BatchLinkRecId = null,
                        Level = messageLevel
                    };

                    _logger.LogInfo(ErrorCode.Audit.ToString(), SubSystemID.Metadata, LoggingContext.FromSessionContext(sessionContext), "Metadata Validator : Before Type Initiations.");

                    // Create an instance of all the IValidators in the Assembly
                    var iValidatorinterfaceType = typeof(IValidator);
                    List<Type> listOfTypes = new List<Type>();
                    listOfTypes.AddRange(iValidatorinterfaceType.Assembly.GetTypes().Where(m => (m.IsClass && m.GetInterface("IValidator") != null)).ToList());
                    listOfTypes.AddRange(GetType().Assembly.GetTypes().Where(m => (m.IsClass && m.GetInterface("IValidator") != null)).ToList());

                    _logger.LogInfo(ErrorCode.Audit.ToString(), SubSystemID.Metadata, LoggingContext.FromSessionContext(sessionContext), "Metadata Validator : Type Initiations collections.");

                    foreach (Type type in listOfTypes)
                    {
                        // Read attribute in the custom validator for mode in which this will be called
                        var customAttributes = type.GetCustomAttributes(typeof(BatchModeAttriubute), false) as BatchModeAttriubute[];
                        if (customAttributes != null)
                        {
                            // Check if this validator is to be executed in the requested mode
                            if (customAttributes.Any(mode => batchModeEnums.Contains(mode.Mode)))
                            {
                                // Progress is wired for every validator here, although
                                // BatchLinkRecId was set to null above, so the update filters
                                // RecId against null.
                                if (Activator.CreateInstance(type) is IValidator validator)
                                {
                                    // Send progress call backs. Note this updates this run's Frs_MetadataValidation_Run record (if any) with the progress text.
                                    validator.UpdateProgress += (batchModeEnum) =>
                                    {
                                        // The empty catch keeps a failed progress update from
                                        // stopping validation.
                                        try
                                        {
                                            var nowDate = DateTime.UtcNow;
                                            var update = new Update("Frs_MetadataValidation_Run");
                                            update.SetValue("Progress", $"Validating {batchModeEnum.ToString()}");
                                            update.SetValue("LastModBy", sessionContext.LoginID());
                                            update.SetValue("LastModDateTime", nowDate);
                                            update.AddWhere(r => r.tf["RecId"] == validatorParameters.BatchLinkRecId);
                                            update.Connection = connection;
                                            update.Execute();
                                        }
                                        catch { }
                                    };

                                    // Validate
                                    _messageLog.AddRange(validator.Validate(validatorParameters, sessionContext, connection));
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Same error expansion as in RunValidator. There is no run record to mark, and
                    // the exception is logged and swallowed.
                    var msg1 = "Error occured in Metdata Validation run: Error :\n\r";
                    if (e is ReflectionTypeLoadException ex)
                    {
                        foreach (var le in ex.LoaderExceptions)
                        {
                            msg1 = $"{msg1}({le.Message}:{le}) ";
                        }
                    }
                    _logger.LogWarn(ErrorCode.Audit.ToString(), SubSystemID.Metadata, LoggingContext.FromSessionContext(sessionContext), $"{msg1}, {e}");
                }
            } // End of using block.

            return _messageLog;
        }

        #region Utilities

        /// <summary>
        /// Get Metadata Validator configuration.
        /// </summary>
        public string GetMetadataValidatorConfig(IConnection connection, out List<BatchModeEnum> batchModeEnums, out MessageLevels messageLevels)
        {
            // Defaults apply when the config table has no rows: an empty list that later becomes
            // [Full], and Metadata level.
            batchModeEnums = new List<BatchModeEnum>();
            messageLevels = MessageLevels.Metadata;

            var query = new Query((ObjectTableMap)null) { Connection = connection };
            query.AddTable((QuerySyntax.Table)"Frs_MetadataValidation_Config");
            query.AddField("RecId");
            query.AddField("MetaData");
            query.AddField("SqlSchema");
            query.AddField("Settings");
            query.AddField("Expressions");
            query.AddField("IsGroup");
            var recId = "";
            // Each row appends its modes, and its RecId and level overwrite earlier values. With
            // several rows the modes accumulate, and the last row's RecId and level win.
            foreach (var item in query)
            {
                recId = item.tf["RecId"].GetString();

                // A null flag counts as false.
                var metaData = item.tf["MetaData"].FetchBool().GetValueOrDefault();
                var sqlSchema = item.tf["SqlSchema"].FetchBool().GetValueOrDefault();
                var settings = item.tf["Settings"].FetchBool().GetValueOrDefault();
                var expressions = item.tf["Expressions"].FetchBool().GetValueOrDefault();
                var isGroup = item.tf["IsGroup"].FetchBool().GetValueOrDefault();

                // set in what mode to run
                messageLevels = isGroup ? MessageLevels.Metadata : MessageLevels.Full;

                // should we run in multiple modes
                if (metaData && sqlSchema && settings && expressions)
                {
                    // When all four flags are true, only Full is added, and the four separate
                    // modes are not. Validators tagged only with a single mode then do not run.
                    batchModeEnums.Add(BatchModeEnum.Full);
                }
                else
                {
                    // Example: MetaData and Settings true, the others false, and IsGroup false,
                    // give [Metadata, DBSettings] with Full level.
                    if (metaData)
                    {
                        batchModeEnums.Add(BatchModeEnum.Metadata);
                    }

                    if (sqlSchema)
                    {
                        batchModeEnums.Add(BatchModeEnum.SqlSchema);
                    }

                    if (settings)
                    {
                        batchModeEnums.Add(BatchModeEnum.DBSettings);
                    }

                    if (expressions)
                    {
                        batchModeEnums.Add(BatchModeEnum.Expressions);
                    }
                }
            }

            // if we've selected nothing initial, so add some defaults, i.e. full..!
            if (batchModeEnums.Count == 0)
            {
                // A row with every flag false also ends here. The level is then forced back to
                // Metadata even if that row's IsGroup was false.
                batchModeEnums.Add(BatchModeEnum.Full);
                messageLevels = MessageLevels.Metadata;
            }

            return recId;
        }

        /// <summary>
        /// Returns MAX(BatchNumber) from the run table, or 0 when the table is empty and MAX yields
        /// NULL. The first run is therefore numbered 1.
        /// </summary>
        public static int FindOutLastBatchNumber(IConnection connection)
        {
            int batchNumber = 0;

            var query = new Query((ObjectTableMap)null) { Connection = connection };
            query.AddTable(new QuerySyntax.Table("Frs_MetadataValidation_Run", "t", null, null, null));
            query.AddField("BatchNumber", r => SQLFunctions.Max(r.tf["BatchNumber"]));
            foreach (var record in query)
            {
                if (record != null && !record.tf["BatchNumber"].IsNull())
                {
                    batchNumber = record.tf["BatchNumber"].FetchInt().GetValueOrDefault();
                }
            }
            return batchNumber;
        }

        public static string InsertMetadataValidatorRun(string configRecId, List<BatchModeEnum> batchModeEnums, MessageLevels messageLevels, ISessionContext sessionContext, IConnection connection)
        {
            // The next batch number is computed from the current maximum just before inserting.
            var next = FindOutLastBatchNumber(connection) + 1;
            var recId = ODB.NewGuid(sessionContext.ApplicationID());
            var nowDate = DateTime.UtcNow;

            var insert = new Insert("Frs_MetadataValidation_Run") { Connection = connection };
            insert.SetValue("RecId", recId);
            insert.SetValue("BatchNumber", next);
            insert.SetValue("Progress", "Validation Started.......");
            insert.SetValue("ConfigLink_RecID", configRecId);
            insert.SetValue("ConfigLink_Category", "Frs_MetadataValidation_Config");
            // Each flag is true for its own mode or for Full, so a Full run is stored with all
            // four flags true. GetMetadataValidatorConfig turns that pattern back into [Full].
            insert.SetValue("MetaData", batchModeEnums.Contains(BatchModeEnum.Metadata) || batchModeEnums.Contains(BatchModeEnum.Full));
            insert.SetValue("SqlSchema", batchModeEnums.Contains(BatchModeEnum.SqlSchema) || batchModeEnums.Contains(BatchModeEnum.Full));
            insert.SetValue("Settings", batchModeEnums.Contains(BatchModeEnum.DBSettings) || batchModeEnums.Contains(BatchModeEnum.Full));
            insert.SetValue("Expressions", batchModeEnums.Contains(BatchModeEnum.Expressions) || batchModeEnums.Contains(BatchModeEnum.Full));
            // IsGroup mirrors the config mapping: Metadata level is stored as IsGroup true, and
            // Full level as IsGroup false.
            insert.SetValue("IsGroup", messageLevels == MessageLevels.Metadata);
            insert.SetValue("DatabaseVersion", "723");
            insert.SetValue("Status", ValidatorStateEnum.Running.ToString());
            insert.SetValue("FixStatus", "NotRunning");
            insert.SetValue("CreatedBy", sessionContext.LoginID());
            insert.SetValue("CreatedDateTime", nowDate);
            insert.SetValue("LastModBy", sessionContext.LoginID());
            insert.SetValue("LastModDateTime", nowDate);
            // The RecId is returned only when exactly one row was inserted. A null return makes
            // RunValidator skip progress updates, log writes and status updates.
            if (insert.Execute() == 1)
            {
                return recId;
            }
            return null;
        }

        /// <summary>
        /// Writes one log row per message, linked to the run by its RecId. Both the numeric and the
        /// name form of each enum are stored.
        /// </summary>
        public static void InsertMetadataValidatorRunLogs(MessageLog messageLog, string batchLinkRecId, ISessionContext sessionContext, IConnection connection)
        {
            try
            {
                var nowDate = DateTime.UtcNow;
                var insert = new Insert("Frs_MetadataValidation_Run_Logs");
                insert.SetValue("RecId", ODB.NewGuid(sessionContext.ApplicationID()));
                insert.SetValue("BatchLink_RecId", batchLinkRecId);
                insert.SetValue("BatchLink_Category", "Frs_MetadataValidation_Run");
                insert.SetValue("TableRef", messageLog.BORef);
                insert.SetValue("TableName", messageLog.TableName);
                insert.SetValue("TableIdValue", messageLog.TableIdValue);
                insert.SetValue("JsonIdValue", messageLog.JsonIdValue);
                insert.SetValue("BatchModeId", (int)messageLog.BatchMode);
                insert.SetValue("BatchModeEnum", messageLog.BatchMode.ToString());
                insert.SetValue("MetadataTypeId", (int)messageLog.MetadataType);
                insert.SetValue("MetadataTypeEnum", messageLog.MetadataType.ToString());
                insert.SetValue("MetadataSubTypeId", (int)messageLog.MetadataSubType);
                insert.SetValue("MetadataSubTypeEnum", messageLog.MetadataSubType.ToString());
                insert.SetValue("MessageTypeId", (int)messageLog.ExceptionMessageEnum);
                insert.SetValue("MessageTypeEnum", messageLog.ExceptionMessageEnum.ToString());
                // Only for table type "V", a Notset severity is stored as Low. Every other table
                // type stores the message's own severity, Notset included.
                if (messageLog.TableType == "V")
                {
                    if (messageLog.SeverityValue == MessageLogSeverityEnum.Notset)
                    {
                        insert.SetValue("MessageSeverityId", (int)MessageLogSeverityEnum.Low);
                        insert.SetValue("MessageSeverity", MessageLogSeverityEnum.Low.ToString());
                    }
                    else
                    {
                        insert.SetValue("MessageSeverityId", (int)messageLog.SeverityValue);
                        insert.SetValue("MessageSeverity", messageLog.Severity);
                    }
                }
                else
                {
                    insert.SetValue("MessageSeverityId", (int)messageLog.SeverityValue);
                    insert.SetValue("MessageSeverity", messageLog.Severity);
                }
                insert.SetValue("Message", messageLog.Message);
                insert.SetValue("CreatedBy", sessionContext.LoginID());
                insert.SetValue("CreatedDateTime", nowDate);
                insert.SetValue("LastModBy", sessionContext.LoginID());
                insert.SetValue("LastModDateTime", nowDate);
                insert.Connection = connection;
                insert.Execute();
            }
            catch
            {
                // Any insert failure is swallowed so that one bad message does not stop the
                // others. The debugger breaks only when one is attached.
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                }
            }
        }

        #endregion
    }
}
