/*
 * Applies metadata row changes, given as XML, to the database tables described by business object
 * definitions. Insert, Update and Delete convert field text to typed values and check key counts
 * when they are called, and return any parse or key problems found then. Each of them that gets
 * past those checks queues a deferred action. Commit then runs the queued actions in the order
 * they were added, on one shared connection, collects their database errors in its own list, and
 * empties the queue. Definitions are cached in _boMap across calls. When InMemoryValidator is set,
 * change logging is skipped, DDL tracking wraps each action, and errors matched by both
 * TypedMetadataUpdate checks are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DataLayer;
using ITcs.Utils;
using SaaS.StandardizedMetadata;
using ServiceManager;
using ServiceManager.Logging;

namespace SaaS.WebUI.MetadataServices
{
    public class DataUpdate : ITransactionalMetadataUpdate, IMetadataUpdate
    {
        private readonly ISessionContext _sessionContext;
        private readonly DataAccess _dataAccess;
        /// <summary>
        /// Null until the first definition lookup loads the master map. It is reloaded on a miss
        /// and gains entries from the fallback lookup, including null ones.
        /// </summary>
        private Dictionary<string, BusinessObjectDefinition> _boMap;
        /// <summary>
        /// When set, actions write no change log, Commit wraps each action in DdlController
        /// tracking, and some insert, update and delete errors are filtered out.
        /// </summary>
        public bool InMemoryValidator { get; set; }
        /// <summary>
        /// Passed to DdlController.BeginTracking before each action and replaced with what
        /// EndTracking returns, so tracked schema state carries from one action to the next.
        /// </summary>
        public object ValidatorSqlSchemaState { get; set; }
        private LogAccess logAccess = new LogAccess();

        /// <summary>
        /// Deferred database work in queue order. Each action gets Commit's shared connection and
        /// Commit's result list, and adds its own errors to that list.
        /// </summary>
        private readonly List<Action<IConnection, List<TransactionalResult>>> _actions = new List<Action<IConnection, List<TransactionalResult>>>();
        public DataUpdate(DataAccess dataAccess, ISessionContext sessionContext)
        {
            _dataAccess = dataAccess;
            _sessionContext = sessionContext;
            
            // Left null so that the first GetBusinessObjectDefinition call loads the master map.
            _boMap = null;
        }

        /// <summary>
        /// Retrieve the business object definition mapped by the designer name.
        /// Definitions that are not in the master map are looked up and cached.
        /// </summary>
        private BusinessObjectDefinition GetBusinessObjectDefinition(string boDesignerName)
        {
            if (_boMap == null)
            { 
                _boMap = _dataAccess.GetMasterBusinessObjectDefinitions();
            }

            BusinessObjectDefinition boDef;
            if (!_boMap.TryGetValue(boDesignerName, out boDef))
            {
                // On a miss the whole master map is fetched again before the fallback lookup, so
                // definitions added after the first load can still be found by name.
                _boMap = _dataAccess.GetMasterBusinessObjectDefinitions();
            }
            //success - return the BODef.
            if (_boMap.TryGetValue(boDesignerName, out boDef))
            {
                return boDef;
            }
            // else look the definition up by the '#'-separated form of the name.
            string builder = boDesignerName.IndexOf(".", StringComparison.InvariantCulture  ) > 1
                        ? boDesignerName.Replace('.', '#')
                        : boDesignerName + "#";
            // Only a dot after index 1 switches to the replaced form, and every dot is replaced.
            // "Orders.Item" becomes "Orders#Item", "Orders" becomes "Orders#", and "A.B" becomes
            // "A.B#" because its dot is at index 1.
            boDef = _dataAccess.GetBusinessObjectDefinition(builder);
            // The result is cached under the original name even when it is null, so later lookups
            // of that name return it without querying again.
            _boMap.Add(boDesignerName, boDef);
            return boDef;
        }

        // Ignore errors parsing data.  But only ignore date type as of 7/18/2017.
        private object ConvertValue(string value, MetaDataDefinition.DBDataType type)
        {
            // Empty or null text gives an empty string for text-like types and an empty array for
            // binary types. Other types get null, which Insert and the Inserts section of Update
            // skip, while the Updates section stores it.
            if (string.IsNullOrEmpty(value))
            {
                switch (type)
                {
                    case MetaDataDefinition.DBDataType.Text:
                    case MetaDataDefinition.DBDataType.VarChar:
                    case MetaDataDefinition.DBDataType.UTF8Char:
                    case MetaDataDefinition.DBDataType.UTF8VarChar:
                    case MetaDataDefinition.DBDataType.InplaceText:
                    case MetaDataDefinition.DBDataType.InplaceUTF8Text:
                    case MetaDataDefinition.DBDataType.Char:
                    case MetaDataDefinition.DBDataType.UID:
                    case MetaDataDefinition.DBDataType.ITcsGuid:
                    case MetaDataDefinition.DBDataType.ITcsGuidVarChar:
                    case MetaDataDefinition.DBDataType.ITcsGuidVarCharArrayToString:
                    case MetaDataDefinition.DBDataType.ITcsGuidVarCharInplace:
                        return string.Empty;
                    case MetaDataDefinition.DBDataType.Binary:
                    case MetaDataDefinition.DBDataType.VarBinary:
                    case MetaDataDefinition.DBDataType.ImageBytes:
                        return new byte[0];

                    default:
                        return null;
                }
            }
            switch (type)
            {
                case MetaDataDefinition.DBDataType.Text:
                case MetaDataDefinition.DBDataType.VarChar:
                case MetaDataDefinition.DBDataType.UTF8Char:
                case MetaDataDefinition.DBDataType.UTF8VarChar:
                case MetaDataDefinition.DBDataType.InplaceText:
                case MetaDataDefinition.DBDataType.InplaceUTF8Text:
                case MetaDataDefinition.DBDataType.Char:
                case MetaDataDefinition.DBDataType.UID:
                case MetaDataDefinition.DBDataType.ITcsGuid:
                case MetaDataDefinition.DBDataType.ITcsGuidVarChar:
                case MetaDataDefinition.DBDataType.ITcsGuidVarCharArrayToString:
                case MetaDataDefinition.DBDataType.ITcsGuidVarCharInplace:
                    // The DbNull marker string becomes a real null, which Insert and the Inserts
                    // section of Update then leave out.
                    return value == DataLayer.DataAccess.DbNull ? (object) null : value;
                case MetaDataDefinition.DBDataType.Fixed:
                    // The numeric and Bit parses throw on bad text. Insert and Update catch that,
                    // keep the raw string with a warning, and log it. Key conversion inside the
                    // queued actions has no such catch.
                    return decimal.Parse(value);
                case MetaDataDefinition.DBDataType.Bit:
                    return bool.Parse(value);
                case MetaDataDefinition.DBDataType.SmallInt:
                    return short.Parse(value);
                case MetaDataDefinition.DBDataType.Int:
                    return int.Parse(value);
                // Numeric is parsed as an int, so text with a fraction throws here.
                case MetaDataDefinition.DBDataType.Numeric:
                    return int.Parse(value);
                case MetaDataDefinition.DBDataType.BigInt:
                    return long.Parse(value);
                case MetaDataDefinition.DBDataType.UniqueIdentifier:
                    return new Guid(value);
                case MetaDataDefinition.DBDataType.Time:
                case MetaDataDefinition.DBDataType.Date:
                case MetaDataDefinition.DBDataType.DateTime:
                case MetaDataDefinition.DBDataType.DateTimeOffset:
                    // Three patterns are tried in turn: the en-US universal sortable form, then
                    // the en-US general form, then the fr-FR general form. If none matches, the
                    // raw string is returned, so date fields never raise a parse warning.
                    var provider = new CultureInfo("en-US");
                    try
                    {
                        return DateTime.ParseExact(value, "u", provider);
                    }
                    catch
                    {
                        // ignored
                    }

                    try
                    {
                        return DateTime.ParseExact(value, "G", provider);
                    }
                    catch
                    {
                        // ignored
                    }
                    try
                    {
                        var franceProvider = new CultureInfo("fr-FR");
                        return DateTime.ParseExact(value, "G", franceProvider);
                    }
                    catch
                    {
                        // ignored
                    }

                    return value;
                case MetaDataDefinition.DBDataType.Binary:
                case MetaDataDefinition.DBDataType.VarBinary:
                case MetaDataDefinition.DBDataType.ImageBytes:
                    // Bad base64 throws FormatException, which the callers turn into a warning.
                    return Convert.FromBase64String(value);
                default:
                    return value;
            }
        }

        /// <summary>
        /// Splits a compound key on " / ", spaces included. "10 / 20" gives two parts, while
        /// "10/20" stays one part.
        /// </summary>
        public static string[] SplitKeyValues(string value)
        {
            return Regex.Split(value, " / ");
        }

        #region Implementation of ITransactionalMetadataUpdate

        /// <summary>
        /// The element name picks the definition, and each child element is one column. Values are
        /// converted now, but the insert itself runs only at Commit.
        /// </summary>
        public virtual IEnumerable<TransactionalResult> Insert(MetadataType metadataType, XElement definition)
        {
            var transactionalResult = new List<TransactionalResult>();
            var bo = GetBusinessObjectDefinition(definition.Name.ToString());
            var si  = ChangeLogger.GetSourceInfoFromSessionContext(_sessionContext );
            // When the session carries a positive SourceChangeId, the check is called with the
            // extra true argument.
            ChangeLogState changeLogState = si.SourceChangeId > 0  ?
                ChangeLogHelper.IsChangeLogRequired(_sessionContext, "insert", definition.Id(), bo.TableRef , true) :
                ChangeLogHelper.IsChangeLogRequired(_sessionContext, "insert", definition.Id(), bo.TableRef);    
    

            // Maps column names to database types. Children whose name is not in the map are
            // converted as Text.
            var sl = bo.FieldNameTypes;
            var values = new Dictionary<string, object>();

            foreach (var fieldElement in definition.Elements())
            {
                var key = fieldElement.Name.ToString();
                var stringValue = fieldElement.Value;
                if (!sl.TryGetValue(key, out var type))
                    type = MetaDataDefinition.DBDataType.Text;

                try
                {
                    var value = ConvertValue(stringValue, type);
                    // A null conversion leaves the column out of the insert entirely.
                    if (value == null)
                        continue;

                    values.Add(key, value);
                }
                catch (Exception ex)
                {
                    var warningMessage = "Unable to parse value " + stringValue + " to type " + type;
                    transactionalResult.Add(new TransactionalResult(TransactionalResult.TransactionalWarning, warningMessage, ex));

                    logAccess.LogWarn(SubSystemID.UNKN, LoggingContext.FromSessionContext(_sessionContext), ex, warningMessage);
                    
                    // On a parse failure the raw text is still sent, and a warning goes to the
                    // returned list and the log.
                    values.Add(key, stringValue);

                }
            }

            // Any value the XML gave for the last-modified columns is replaced with the current
            // UTC time and the login. Remove comes first so that Add cannot hit an existing key.
            if (!string.IsNullOrEmpty(bo.LastModDateTimeName))
            {
                values.Remove( bo.LastModDateTimeName);
                values.Add( bo.LastModDateTimeName, DateTime.UtcNow);
            }
            if (!string.IsNullOrEmpty(bo.LastModByName))
            {
                values.Remove(bo.LastModByName);
                values.Add(bo.LastModByName, _sessionContext.LoginID());
            }

            // Captures bo, values and changeLogState. Failures from here on go into Commit's
            // result list, not the one this method returns.
            _actions.Add((c, trResult) =>
            {
                var insert = new Insert(bo.TableName) { Connection = c };
                insert.SetValues(values);

                var hasExceedMetaLimit = false;

                try
                {
                    insert.Execute();
                }
                catch (Exception ex)
                {
                    // Set for any execute failure, not only limit errors. It stops the change log
                    // from being written for this row.
                    hasExceedMetaLimit = true;
                    var message = string.Format("Inserting into {0} failed due to {1}", bo.TableName, ex.Message);
                    var transactionalCode = TransactionalResult.GetTransactionalCode(ex);

                    // Ignore the error when the table does not exist but is referenced in the patch SQL schema objects.
                    if (InMemoryValidator)
                    {
                        bool changeLogDbNotUpgraded;
                        var sqlSchemaObjectState = ChangeLogger.GetPatchSqlSchemaObjectState(_sessionContext, out changeLogDbNotUpgraded);
                        // In validator mode an error is dropped only when both checks hold: the
                        // metadata type allows skipping, and the table is missing but is
                        // referenced in the patch schema objects.
                        if (!(TypedMetadataUpdate.IsSkipErrorMetadataType(metadataType) && TypedMetadataUpdate.IsTableNotExistsButRefInPatchSqlSchemaObject(ex, sqlSchemaObjectState)))
                        {
                            trResult.Add(ex.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, message, transactionalCode) : new TransactionalResult(TransactionalResult.TransactionalError, message, transactionalCode));
                        }
                    }
                    else
                    {
                        // A message starting with "Warning:" becomes a warning, and anything else
                        // becomes an error. Outside validator mode, errors carry the exception
                        // instead of the code.
                        trResult.Add(ex.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, message, transactionalCode) : new TransactionalResult(TransactionalResult.TransactionalError, message, ex));
                    }
                }


                // After a successful insert the new row is read back on the same connection, so
                // the change log records what was actually stored.
                if (changeLogState.ToLog && !hasExceedMetaLimit && !InMemoryValidator)
                {
                    if (bo.PrimaryKey.Count > 1)
                    {
                        // A compound key comes from the definition's id. For example, "10 / 20" is
                        // split into one part per primary key column.
                        var primaryKeyValue = SplitKeyValues(definition.Id());
                        if (primaryKeyValue.Count() != bo.PrimaryKey.Count)
                        {
                            const string message = "Updating {0} failed due to that value in FRS_ID does not match the number of primary key columns";
                            var warningMessage = string.Format(message, bo.TableName);
                            // On a count mismatch, the error is added and NewXml is not read.
                            trResult.Add(new TransactionalResult(TransactionalResult.TransactionalError, warningMessage));
                        }
                        else
                        {
                            var keysAndValues = new Dictionary<string, object>();
                            var index = 0;
                            foreach (var column in bo.PrimaryKey)
                            {

                                // Key parts are paired with PrimaryKey columns in enumeration
                                // order and kept as strings.
                                keysAndValues.Add(column.Key, primaryKeyValue[index++]);
                            }
                            changeLogState.NewXml = new DataLayer.DataAccess().Get(c, bo, keysAndValues);
                        }
                    }
                    else
                    {
                        // A single-column key uses the ObjectId held by the change log state.
                        changeLogState.NewXml = new DataLayer.DataAccess().Get(c, bo, changeLogState.ObjectId);
                    }

                    ChangeLogger.LogChangeLog(_sessionContext, c, changeLogState);
                }
            });
            // Holds only parse warnings. Database results appear in Commit's return value.
            return transactionalResult;
        }

        public virtual IEnumerable<TransactionalResult> Update(MetadataType metadataType, XElement definition)
        {
            var results = new List<TransactionalResult>();

            var bo = GetBusinessObjectDefinition(definition.Name.ToString());

            var sl = bo.FieldNameTypes;

            var FRS_ID = definition.Id();
            var si = ChangeLogger.GetSourceInfoFromSessionContext(_sessionContext);
            ChangeLogState changeLogState = si.SourceChangeId > 0 ?

                ChangeLogHelper.IsChangeLogRequired(_sessionContext, "update", FRS_ID, bo.TableRef, true) :
                ChangeLogHelper.IsChangeLogRequired(_sessionContext, "update", FRS_ID, bo.TableRef);    

            var values = new Dictionary<string, object>();
            // Fields in Inserts are plain values, like in Insert. Fields in Updates wrap their new
            // value in a First child.
            var inserts = definition.Element("Inserts");
            var updates = definition.Element("Updates");
            // a row that MetadataPatch.ApplyUpdate patched whole holds its fields themselves, as an inserted row does
            if (inserts == null && updates == null)
                inserts = definition;
            if (inserts != null)
            {
                // Converted the same way as in Insert, including leaving out null results.
                foreach (var fieldElement in inserts.Elements())
                {
                    var key = fieldElement.Name.ToString();
                    var stringValue = fieldElement.Value;
                    if (!sl.TryGetValue(key, out var type))
                        type = MetaDataDefinition.DBDataType.Text;

                    try
                    {
                        var value = ConvertValue(stringValue, type);
                        if (value == null)
                            continue;
                        values.Add(key, value);
                    }
                    catch (Exception ex)
                    {
                        var warningMessage = "Unable to parse value " + stringValue + " to type " + type;
                        results.Add(new TransactionalResult(TransactionalResult.TransactionalWarning, warningMessage, ex));

                        logAccess.LogWarn(SubSystemID.UNKN, LoggingContext.FromSessionContext(_sessionContext), ex, warningMessage);
                        values.Add(key, stringValue);

                    }
                }
            }
            if (updates != null)
            {
                foreach (var fieldElement in updates.Elements())
                {
                    var key = fieldElement.Name.ToString();
                    var stringValue = string.Empty;
                    var first = fieldElement.Element("First");
                    if (first != null)
                    {
                        // A field without First is treated as an empty string.
                        stringValue = first.Value;
                    }
                    if (!sl.TryGetValue(key, out var type))
                        type = MetaDataDefinition.DBDataType.Text;

                    try
                    {
                        // There is no null skip here, so an empty First for a non-text type such
                        // as Int sets that column to null.
                        var value = ConvertValue(stringValue, type);
                        values.Add(key, value);
                    }
                    catch (Exception ex)
                    {
                        var warningMessage = "Unable to parse value " + stringValue + " to type " + type;
                        results.Add(new TransactionalResult(TransactionalResult.TransactionalWarning, warningMessage, ex));

                        logAccess.LogWarn(SubSystemID.UNKN, LoggingContext.FromSessionContext(_sessionContext), ex, warningMessage);
                        values.Add(key, stringValue);

                    }
                }
            }


            if (!string.IsNullOrEmpty(bo.LastModDateTimeName))
            {
                values.Remove(bo.LastModDateTimeName);
                values.Add(bo.LastModDateTimeName, DateTime.UtcNow);
            }
            if (!string.IsNullOrEmpty(bo.LastModByName))
            {
                values.Remove(bo.LastModByName);
                values.Add(bo.LastModByName, _sessionContext.LoginID());
            }
            // This returns early, with nothing queued, only when no fields were given and the
            // definition has no last-modified columns.
            if (!values.Any())
                return results;


            // A single-column key uses FRS_ID whole. A compound key must split into exactly one
            // part per column; for two columns, "5 / A" gives "5" and "A". On a mismatch an error
            // is returned and nothing is queued.
            var keyValues = new[] {FRS_ID};
            if (bo.PrimaryKey.Count > 1)
            {
                keyValues = SplitKeyValues(FRS_ID);
                if (keyValues.Count() != bo.PrimaryKey.Count)
                {
                    const string message = "Updating {0} failed due to that value in FRS_ID does not match the number of primary key columns";
                    var warningMessage = string.Format(message, bo.TableName);
                    results.Add(new TransactionalResult(TransactionalResult.TransactionalError, warningMessage));
                    return results;
                }

            }

            _actions.Add((c, trResult) =>
            {
                // Holds the key columns as raw strings. It is filled only when a change log is
                // due, and the same dictionary is used to read the row before and after the
                // update.
                var old = new Dictionary<string, object>();

                if (changeLogState.ToLog && !InMemoryValidator)
                {
                    if (bo.PrimaryKey.Count > 1)
                    {
                        var index = 0;
                        foreach (var column in bo.PrimaryKey)
                        {

                            old.Add(column.Key, keyValues[index++]);
                        }

                    }
                    else
                    {
                        old.Add(bo.PrimaryKey[0].Key, changeLogState.ObjectId);

                    }
                    // The old row must be read before the update executes, or the log would record
                    // the new values twice.
                    changeLogState.OldXml = new DataLayer.DataAccess().Get(c, bo, old);
                }

                var update = new Update(bo.TableName) { Connection = c };
                update.SetValues(values);

                int keyValueIndex = 0;
                foreach (var column in bo.PrimaryKey)
                {
                    var key = column.Key;
                    // Key text is converted to the column's type for the WHERE clause. This
                    // conversion is outside the try below, so a failure here escapes to Commit's
                    // catch.
                    var value = ConvertValue(keyValues[keyValueIndex++], column.Value);
                    // key and value are declared inside the loop, so each lambda captures its own
                    // pair.
                    update.AddWhere(r => r.tf[key] == value);
                }

                var hasExceedMetaLimit = false;

                try
                {
                    update.Execute();
                }
                catch (Exception ex)
                {
                    hasExceedMetaLimit = true;
                    var message = string.Format("Updating {0} failed due to {1}", bo.TableName, ex.Message);
                    var transactionalCode = TransactionalResult.GetTransactionalCode(ex);
                    if (InMemoryValidator)
                    {
                        // Ignore the error when the table does not exist but is referenced in the patch SQL schema objects.
                        bool changeLogDbNotUpgraded;
                        var sqlSchemaObjectState = ChangeLogger.GetPatchSqlSchemaObjectState(_sessionContext, out changeLogDbNotUpgraded);
                        if (!(TypedMetadataUpdate.IsSkipErrorMetadataType(metadataType) && TypedMetadataUpdate.IsTableNotExistsButRefInPatchSqlSchemaObject(ex, sqlSchemaObjectState)))
                        {
                            trResult.Add(ex.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, message, transactionalCode) : new TransactionalResult(TransactionalResult.TransactionalError, message, transactionalCode));
                        }
                    }
                    else
                    {
                        trResult.Add(ex.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, message, transactionalCode) : new TransactionalResult(TransactionalResult.TransactionalError, message, ex));
                    }
                }

                if (changeLogState.ToLog && !hasExceedMetaLimit && !InMemoryValidator)
                {

                    // Reads the row again with the same key, after a successful update, to get the
                    // new state for the log.
                    changeLogState.NewXml = new DataLayer.DataAccess().Get(c, bo, old);
                    ChangeLogger.LogChangeLog(_sessionContext, c, changeLogState);
                }
            });
            return results;
        }
        /// <summary>
        /// The id is "designer/FRS_ID", split at the first '/': "Orders/10 / 20" gives designer
        /// "Orders" and key "10 / 20". An id with no '/' makes Substring throw.
        /// </summary>
        public virtual IEnumerable<TransactionalResult> Delete(MetadataType metadataType, string id)
        {
            var results = new List<TransactionalResult>();

            var separatorIndex = id.IndexOf("/", StringComparison.InvariantCulture  );

            var designerID = id.Substring(0, separatorIndex);
            var FRS_ID = id.Substring(separatorIndex + 1);

            {
                BusinessObjectDefinition bo = GetBusinessObjectDefinition(designerID);
                // An unknown definition returns an empty result and queues nothing.
                if (bo == null)
                    return results;

                var si = ChangeLogger.GetSourceInfoFromSessionContext(_sessionContext);
                ChangeLogState changeLogState = si.SourceChangeId > 0 ?
                    ChangeLogHelper.IsChangeLogRequired(_sessionContext, "delete", FRS_ID, bo.TableRef, true) :
                    ChangeLogHelper.IsChangeLogRequired(_sessionContext, "delete", FRS_ID, bo.TableRef);                       

                var keyValues = new[] {FRS_ID};
                if (bo.PrimaryKey.Count > 1)
                {
                    keyValues = SplitKeyValues(FRS_ID);
                    if (keyValues.Count() != bo.PrimaryKey.Count)
                    {
                        const string message = "Deleting {0} failed due to that value in FRS_ID does not match the number of primary key columns";
                        var warningMessage = string.Format(message, bo.TableName);
                        results.Add(new TransactionalResult(TransactionalResult.TransactionalError, warningMessage));
                        return results;
                    }

                }

                _actions.Add((c, trResult) =>
                {
                    if (changeLogState.ToLog && !InMemoryValidator)
                    {
                        var old = new Dictionary<string, object>();
                        if (bo.PrimaryKey.Count > 1)
                        {
                            var index = 0;
                            foreach (var column in bo.PrimaryKey)
                            {

                                old.Add(column.Key, keyValues[index++]);
                            }

                        }
                        else
                        {
                            old.Add(bo.PrimaryKey[0].Key, changeLogState.ObjectId);

                        }
                        // The row is captured before the delete runs, because afterwards it cannot
                        // be read.
                        changeLogState.OldXml = new DataLayer.DataAccess().Get(c, bo, old);

                    }
                    var delete = new Delete(bo.TableName) { Connection = c };

                    int keyValueIndex = 0;
                    foreach (var column in bo.PrimaryKey)
                    {
                        var key = column.Key;
                        // As in Update, key conversion is outside the try, so a failure here
                        // reaches Commit's catch.
                        var value = ConvertValue(keyValues[keyValueIndex++], column.Value);
                        delete.AddWhere(r => r.tf[key] == value);
                    }

                    var hasExceedMetaLimit = false;
                    try
                    {
                        delete.Execute();
                    }
                    catch (Exception ex)
                    {
                        hasExceedMetaLimit = true;
                        var message = string.Format("Deleting {0} failed due to {1}", bo.TableName, ex.Message);
                        var transactionalCode = TransactionalResult.GetTransactionalCode(ex);

                        // Ignore the error when the table does not exist but is referenced in the patch SQL schema objects.
                        if (InMemoryValidator)
                        {
                            bool changeLogDbNotUpgraded;
                            var sqlSchemaObjectState = ChangeLogger.GetPatchSqlSchemaObjectState(_sessionContext, out changeLogDbNotUpgraded);
                            if (!(TypedMetadataUpdate.IsSkipErrorMetadataType(metadataType) && TypedMetadataUpdate.IsTableNotExistsButRefInPatchSqlSchemaObject(ex, sqlSchemaObjectState)))
                            {
                                trResult.Add(ex.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, message, transactionalCode) : new TransactionalResult(TransactionalResult.TransactionalError, message, transactionalCode));
                            }
                        }
                        else
                        {
                            trResult.Add(ex.Message.StartsWith("Warning:") ? new TransactionalResult(TransactionalResult.TransactionalWarning, message, transactionalCode) : new TransactionalResult(TransactionalResult.TransactionalError, message, ex));
                        }
                    }

                    // The log is written only if the delete executed without an exception.
                    if (changeLogState.ToLog && !hasExceedMetaLimit && !InMemoryValidator)
                    {
                        ChangeLogger.LogChangeLog(_sessionContext, c, changeLogState);
                    }
                });
            }
            return results;
        }
        public virtual IEnumerable<TransactionalResult> Commit()
        {
            var result = new List<TransactionalResult>();

            // With nothing queued, no connection is opened.
            if (_actions.Count == 0)
                return result;

            // All queued actions share this one connection, which is disposed after the last of
            // them.
            using (var connection = new Connection(_sessionContext))
            {
                foreach (var action in _actions)
                {
                    try
                    {
                        if (InMemoryValidator)
                        {
                            // Tracking starts from the state that the previous action's
                            // EndTracking returned.
                            DdlController.BeginTracking(connection, ValidatorSqlSchemaState);
                        }

                        action(connection, result);

                        if (InMemoryValidator)
                        {
                            ValidatorSqlSchemaState = DdlController.EndTracking(connection);
                        }
                    }
                    catch (Exception e)
                    {
                        if (InMemoryValidator)
                        {
                            // Tracking is ended with false after a failure, and the state it
                            // returns still replaces ValidatorSqlSchemaState.
                            ValidatorSqlSchemaState = DdlController.EndTracking(connection, false);
                            result.Add(new TransactionalResult(TransactionalResult.TransactionalError, e.Message));
                        }
                        else
                        {
                            result.Add(new TransactionalResult(TransactionalResult.TransactionalError, e));
                        }
                    }
                }
            }

            // Failed actions are cleared too, so a second Commit does not run them again.
            _actions.Clear();

            return result;
        }

        #endregion
    }
}
