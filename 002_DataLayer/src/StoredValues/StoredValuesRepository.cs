using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Exceptions;
using DataLayer.StoredValues.Definition;
using HEAT.Cache.Configuration;
using HEAT.Cache;
using DataLayer.StoredValues.Requests;
using DataLayer.Extensions;
using ServiceManager.Logging;
using System.Reflection;
using System.Collections.Concurrent;

namespace DataLayer.StoredValues
{
    public class StoredValuesRepository : IStoredValuesRepository
    {
        #region fields

        private static readonly ConcurrentDictionary<string, object> _tenantSyncObject = new ConcurrentDictionary<string, object>();
        private readonly ISessionContext _sessionContext;
        private readonly HEAT.Cache.Contract.ICache _heatCache;
        public readonly string[] s_storedValueModelPropNames = GetPropertyNames(typeof(StoredValue));
        private static readonly ServiceManager.Logging.LogAccess _logger = new ServiceManager.Logging.LogAccess();

        #endregion

        #region constructors
        public StoredValuesRepository(ISessionContext context, HEAT.Cache.Contract.ICache cache = null, HEAT.Cache.Contract.ICacheResolver cacheResolver = null)
        {
            _sessionContext = context;
            cacheResolver ??= new HeatCacheResolver();
            _heatCache = cache ?? cacheResolver.Resolve();
        }

        #endregion

        #region Public functions

        public StoredValue GetStoredValueByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(); // throwing here to replicate what other DataLayer components are doing
            }

            string cacheKey = new HeatCacheKey(HeatCacheItemType.ConfigData, _sessionContext.ApplicationID(), name).ToString();
            _tenantSyncObject.GetOrAdd(_sessionContext.ApplicationID(), (k) => { return new object(); });

            StoredValue? cachedStoredValue = _heatCache.GetValue<StoredValue>(cacheKey);
            if (cachedStoredValue == null)
            {
                cachedStoredValue = GetStoredValueFromDBByName(name);
                _heatCache.Insert(cacheKey, cachedStoredValue, new DefaultCacheConfiguration());
            }
            // lets check for null to avoid null-ref err in db call
            if (cachedStoredValue == null)
            {
                return null;
            }
            if (!cachedStoredValue.UserSpecific)
            {
                return cachedStoredValue;
            }

            return TryGetUserSpecificValue(cachedStoredValue.RecId);
        }

        public List<StoredValue> GetAllStoredValues()
        {
            List<StoredValue> storedValues = new List<StoredValue>();
            try
            {
                ExecuteQuery<Query>(q =>
                {
                    q.AddTable(new QuerySyntax.Table("Bradalin_def_stored_values", null, null, null, null));
                    q.AddFields(s_storedValueModelPropNames);

                    storedValues = q.Select(r => r.MapToModel<StoredValue>()).OrderByDescending(x => x.CreatedDateTime).ToList();
                });
            }
            catch (Exception e)
            {
                _logger.LogError("DAT-LYR-002400", SubSystemID.DEFINITION, new ServiceManager.Logging.LoggingContext("SystemLog"), e, e.Message, null);
                throw new DataLayerException(S._E(e.Message));
            }
            return storedValues;
        }

        public List<string> GetAllStoredValueNames()
        {
            List<string> storedValueNames = new List<string>();
            try
            {
                ExecuteQuery<Query>(q =>
                {
                    q.AddTable(new QuerySyntax.Table("Bradalin_def_stored_values", null, null, null, null));
                    q.AddFields(new string[] { "Name" });

                    storedValueNames = q.Select(r => r.tf["Name"].ToString()).ToList();
                });
            }
            catch (Exception e)
            {
                _logger.LogError("DAT-LYR-002400", SubSystemID.DEFINITION, new ServiceManager.Logging.LoggingContext("SystemLog"), e, e.Message, null);
                throw new DataLayerException(S._E(e.Message));
            }
            return storedValueNames;
        }

        public string InsertStoredValue(CreateStoredValueRequest createStoredValueRequest)
        {
            if (createStoredValueRequest == null)
            {
                return null;
            }

            if (String.IsNullOrEmpty(createStoredValueRequest.Name) ||
                String.IsNullOrEmpty(createStoredValueRequest.Type))
            {
                throw new ArgumentNullException();  // throwing here to replicate what other DataLayer components are doing
            }

            var recId = null as string;
            try
            {
                recId = createStoredValueRequest.RecId ?? Guid.NewGuid().ToString("N");
                ExecuteQuery<Insert>(q =>
                {
                    q.SetTable("Bradalin_def_stored_values");
                    q.SetValue("RecId", recId);
                    q.SetValue("Name", createStoredValueRequest.Name);
                    q.SetValue("Value", createStoredValueRequest.Value);
                    q.SetValue("Type", createStoredValueRequest.Type);
                    q.SetValue("Description", createStoredValueRequest.Description);
                    q.SetValue("CreatedDateTime", DateTime.UtcNow);
                    q.SetValue("CreatedBy", _sessionContext.LoginID());
                    q.SetValue("LastModDateTime", DateTime.UtcNow);
                    q.SetValue("LastModBy", _sessionContext.LoginID());
                    q.SetValue("UserSpecific", createStoredValueRequest.UserSpecific);
                    q.SetValue("SessionPersistent", createStoredValueRequest.SessionPersistent);
                    q.Execute();
                });
            }
            catch (Exception e)
            {
                _logger.LogError("DAT-LYR-002402", SubSystemID.DEFINITION, new ServiceManager.Logging.LoggingContext("SystemLog"), e, e.Message, null);
                throw new DataLayerException(S._E(e.Message));
            }

            return recId;
        }

        public IList<string> BulkInsertStoredValues(IList<CreateStoredValueRequest> createStoredValueRequests)
        {
            var result = new List<string>();
            using (var connection = new Connection(_sessionContext))
            using (var bulkInsert = new BulkInsert("Bradalin_def_stored_values", _sessionContext, connection))
            {
                try
                {
                    foreach (var request in createStoredValueRequests)
                    {
                        if (request == null)
                        {
                            continue;
                        }

                        if (String.IsNullOrEmpty(request.Name) ||
                                    String.IsNullOrEmpty(request.Type))
                        {
                            throw new ArgumentNullException();  // throwing here to replicate what other DataLayer components are doing
                        }

                        var row = bulkInsert.CreateNewRow();
                        var recId = PopulateStoredValueRow(row, request);
                        bulkInsert.InsertRowIntoCache(row);
                        result.Add(recId);
                    }

                    bulkInsert.Insert();
                }
                catch (Exception e)
                {
                    _logger.LogError("DAT-LYR-002403", SubSystemID.DEFINITION, new ServiceManager.Logging.LoggingContext("SystemLog"), e, e.Message, null);
                    throw new DataLayerException(S._E(e.Message));
                }
            }

            return result;
        }

        public string UpdateStoredValue(UpdateStoredValueRequest updateStoredValueRequest)
        {
            if (updateStoredValueRequest == null)
            {
                return null;
            }

            if (String.IsNullOrEmpty(updateStoredValueRequest.Name) ||
                String.IsNullOrEmpty(updateStoredValueRequest.Type))
            {
                throw new ArgumentNullException();  // throwing here to replicate what other DataLayer components are doing
            }

            StoredValue storedValue = GetStoredValueByRecId(updateStoredValueRequest.RecId);
            if (storedValue == null)
            {
                throw new DataLayerException(S._E("Stored value not found."));  // throwing here to replicate what other DataLayer components are doing
            }

            try
            {
                ExecuteQuery<Update>(q =>
                {
                    q.SetTable("Bradalin_def_stored_values");
                    q.SetValue("RecId", storedValue.RecId);
                    q.SetValue("Name", updateStoredValueRequest.Name);
                    q.SetValue("Value", updateStoredValueRequest.Value);
                    q.SetValue("Type", updateStoredValueRequest.Type);
                    q.SetValue("Description", updateStoredValueRequest.Description);
                    q.SetValue("LastModDateTime", DateTime.UtcNow);
                    q.SetValue("LastModBy", _sessionContext.LoginID());
                    q.SetValue("UserSpecific", updateStoredValueRequest.UserSpecific);
                    q.SetValue("SessionPersistent", updateStoredValueRequest.SessionPersistent);
                    q.AddWhere(r => r.tf["RecId"] == (DataValue)storedValue.RecId);
                    q.Execute();
                });

                ClearUserSpecificSessionPersistedValue(storedValue.RecId); // clear out session persisted value in case it was converted to session persisted/only
                ClearValueFromCache(storedValue.Name);  // clear the cache after update
            }
            catch (Exception e)
            {
                _logger.LogError("DAT-LYR-002404", SubSystemID.DEFINITION, new ServiceManager.Logging.LoggingContext("SystemLog"), e, e.Message, null);
                throw new DataLayerException(S._E(e.Message));
            }

            return storedValue.RecId;
        }

        public void DeleteStoredValue(string Id)
        {
            if (Id == null)
            {
                throw new DataLayerException(S._E("Record Id cannot be null"));
            }

            StoredValue storedValue = GetStoredValueByRecId(Id);
            if (storedValue == null)
            {
                throw new DataLayerException(S._E("Stored value not found."));  // throwing here to replicate what other DataLayer components are doing
            }

            try
            {
                ExecuteQuery<Delete>(q =>
                {
                    q.AddWhere(r => r.tf["RecId"] == (DataValue)Id);
                    q.Execute();
                }, new object[] { "Bradalin_def_stored_values" });

                ClearValueFromCache(storedValue.Name);  // clear the cache after deletion
            }
            catch (Exception e)
            {
                _logger.LogError("DAT-LYR-002405", SubSystemID.DEFINITION, new ServiceManager.Logging.LoggingContext("SystemLog"), e, e.Message, null);
                throw new DataLayerException(S._E(e.Message));
            }
        }

        public void ExecuteUpdateStoredValue(string storedValueRecId, string value)
        {
            if (string.IsNullOrEmpty(storedValueRecId))
            {
                throw new ArgumentNullException(S._E("Record Id cannot be null").ToString());
            }

            StoredValue storedValue = GetStoredValueByRecId(storedValueRecId);
            if (storedValue == null)
            {
                string errorMessage = $"Could not find stored value with record ID: {storedValueRecId}";
                _logger.LogError("DAT-LYR-002409", SubSystemID.DEFINITION, new ServiceManager.Logging.LoggingContext("SystemLog"), new DataLayerException(S._E(errorMessage)), errorMessage, null);
                return; // don't want to automatically throw since the server may have saved script editor defaults prior to this server change
            }

            if (storedValue.Type == "Date/Time")
            {
                value = FormatDateTime(value);
            }

            try
            {
                if (storedValue.UserSpecific)
                {
                    if (storedValue.SessionPersistent)
                    {
                        SetUserSpecificSessionPersistedValue(storedValueRecId, value);
                        return; // no need to clear the cache since we don't persist/cache session-specific values
                    }

                    UpdateUserSpecificValue(storedValueRecId, value); // update actual stored value
                    return; // no need to clear the cache since we don't persist/cache session-specific values (they are separate items)
                }

                ExecuteQuery<Update>(update =>
                {
                    update.AddWhere(r => r.tf["RecId"] == (DataValue)storedValueRecId);
                    update.SetValue("Value", value);
                    update.Execute();
                }, new object[] { "Bradalin_def_stored_values" });

                ClearValueFromCache(storedValue.Name);  // clear the cache after update
            }
            catch (Exception e)
            {
                _logger.LogError("DAT-LYR-002410", SubSystemID.DEFINITION, new ServiceManager.Logging.LoggingContext("SystemLog"), e, e.Message, null);
                throw new DataLayerException(S._E(e.Message));
            }

        }

        /// <summary>
        /// This is a util function that converts received date time value that is formatted based on user prefs to UTC. Client's value is returned as
        /// "en-US" formatted string with Unspecified DateTimeKind, and we will interpret that in terms of the configured system culture and HEAT session timezone.
        /// When parsing from a string, TryParse uses those settings to determine how to interpret the string's value
        /// (so language/culture of the value and the machine are both taken in to context). e.g. if sessions culture is fr-FR, then a value of 01/03/2022 will be
        /// interpreted as March 1, 2022 the same as it would be in en-US, but the "/" will be a "-" character in the string created by the TryParse. This covers
        /// issues when users are viewing different languages and we don't want it to be impacted by their UI language.
        /// We will also take HEAT timezone in to account, (i.e. SM machine could be in UTC while taking inputs for a HEAT session configured for PST); we will need
        /// to adjust the value returned by TryParse to find the corresponding UTC time, these are not the same because the clients pass their user-specific timezone as part
        /// of the params to SQL server, so we do not have the luxury of having clients send UTC time as the payload
        /// </summary>
        ///
        private string FormatDateTime(string dateTimeStr)
        {
            var currentCulture = System.Globalization.CultureInfo.CurrentCulture;
            if (DateTime.TryParse(dateTimeStr, currentCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out var systemCultureParsedDate))
            {
                // same effect as using DateTimeStyles.AssumeUniversal on parsing, the value returned by parse will be in utc time

                // now that we know what the date value is in config'd time, we need to determine what the equivalent value would be in the session tz
                // this is because the server is always operting in utc time, so we need to subtract the session's offset
                // in order to get the same offset value that the client will send (since we do not have access to the session timezone when parsing initial request)
                var sessionTimezone = _sessionContext.Timezone();

                // so we need to get the offset from the parsed value, so we can create a datetimeoffset with the given tz's offset
                var dateTimeOffset = new DateTimeOffset(systemCultureParsedDate, sessionTimezone.GetUtcOffset(systemCultureParsedDate));

                // will not get the same value if in a DST mode, since the original value was obtain via a conversion to utc
                if (sessionTimezone.IsDaylightSavingTime(systemCultureParsedDate))
                {
                    var adjustedTimeForDST = dateTimeOffset.LocalDateTime;
                    adjustedTimeForDST = adjustedTimeForDST.Add(dateTimeOffset.Offset);
                    return adjustedTimeForDST.ToString("yyyy-MM-dd HH:mm:ss");
                }
                return dateTimeOffset.ToString("yyyy-MM-dd HH:mm:ss");
            }

            // means the value provided was in an unexpected format, but these mostly only come from the client, and are function of DEFAULT_DATETIME in the OperationalDataUIAdapter
            // when not coming from the client this value should be in invariant format (which was enforced in the validator, but we will throw here in case)
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            if (DateTime.TryParse(dateTimeStr, culture, System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsedDate))
            {
                return parsedDate.ToString("yyyy-MM-dd HH:mm:ss");
            }

            throw new DataLayerException(S._E($"Value provided is not a valid date time: {dateTimeStr}, CurrentCulture: {currentCulture}, CurrentTimezone: {_sessionContext.Timezone().DisplayName}"));
        }

        public void ClearUserSpecificSessionPersistedValue(string StoredValueRecId)
        {
            ExecuteQuery<Delete>(q =>
            {
                q.AddWhere(r => r.tf["StoredValueRecId"] == (DataValue)StoredValueRecId);
                q.Execute();
            }, new object[] { "Bradalin_def_user_specific_stored_values" });
        }

        /// <summary>
        /// There are two types of user-specific values that we are storing: session persisted vs those that only last for the current session
        /// This method will handle setting only session value. For session persisted values, the client should be sending
        /// a separate request to track that, which will by-pass the call to this function in favor of HDDM_UpdateStoredValue
        /// </summary>
        private void UpdateUserSpecificValue(string storedValueRecId, string value)
        {
            // cache the updated value only for this session, clearing the cache is not necessary since we are only setting new value for the session, doesn't persist in DB
            string cacheKey = new HeatCacheKey(HeatCacheItemType.ConfigData, _sessionContext.ApplicationID(), _sessionContext.LoginID(), _sessionContext.SessionKey(), storedValueRecId).ToString();

            if (_heatCache.TryGetValue(cacheKey, out string _))
            {
                // delete the existing entry if found
                _heatCache.Delete(new[] { cacheKey });
            }

            // insert the updated value in cache
            _heatCache.Insert(cacheKey, value, new HeatCacheExpirationSetting { Expiration = TimeSpan.FromHours(12) });
        }

        /// <summary>
        /// This sets a value for for both missing and existing session persistent values.
        /// </summary>
        private void SetUserSpecificSessionPersistedValue(string storedValueRecId, string userSpecificValue)
        {
            // get the existing persisted value that is saved for this session; see method for details
            string sessionPersistedValue = TryGetSessionPersistedStoredValue(storedValueRecId, out bool hasSessionPersistedValue);

            if (!hasSessionPersistedValue)
            {
                InsertUserSpecificSessionPersistedValue(storedValueRecId, userSpecificValue);
                return;
            }

            // don't attempt update if value to be saved is the same as existing value
            if (sessionPersistedValue != userSpecificValue)
            {
                ExecuteQuery<Update>(update =>
                {
                    string loginId = _sessionContext.LoginID();
                    update.AddWhere(r => r.tf["LoginID"] == (DataValue)loginId &&
                                    r.tf["StoredValueRecId"] == (DataValue)storedValueRecId);
                    update.SetValue("Value", userSpecificValue);
                    update.Execute();
                }, new object[] { "Bradalin_def_user_specific_stored_values" });
            }
        }

        private void InsertUserSpecificSessionPersistedValue(string storedValueRecId, string userSpecificValue)
        {
            try
            {
                ExecuteQuery<Insert>(insert =>
                {
                    insert.SetValue("StoredValueRecId", storedValueRecId);
                    insert.SetValue("LoginID", _sessionContext.LoginID());
                    insert.SetValue("Value", userSpecificValue);
                    insert.SetValue("CreatedDateTime", DateTime.UtcNow);
                    insert.SetValue("CreatedBy", _sessionContext.LoginID());
                    insert.SetValue("LastModDateTime", DateTime.UtcNow);
                    insert.SetValue("LastModBy", _sessionContext.LoginID());
                    insert.Execute();
                }, new object[] { "Bradalin_def_user_specific_stored_values" });
            }
            catch (Exception e)
            {
                _logger.LogError("DAT-LYR-002408", SubSystemID.DEFINITION, new ServiceManager.Logging.LoggingContext("SystemLog"), e, e.Message, null);
                throw new DataLayerException(S._E(e.Message));
            }
        }

        private void ClearValueFromCache(string storedValueName)
        {
            string cacheKey = new HeatCacheKey(HeatCacheItemType.ConfigData, _sessionContext.ApplicationID(), storedValueName).ToString();
            _heatCache.Delete(new[] { cacheKey });
        }
        #endregion

        #region Protected functions

        public virtual StoredValue GetStoredValueByRecId(string Id)
        {
            if (string.IsNullOrEmpty(Id))
            {
                throw new DataLayerException(S._E("Record Id cannot be null"));
            }

            StoredValue storedValue = null;
            try
            {
                ExecuteQuery<Query>(q =>
                {
                    q.AddTable(new QuerySyntax.Table("Bradalin_def_stored_values", null, null, null, null));
                    q.AddFields(s_storedValueModelPropNames);
                    q.AddWhere(r => r.tf["RecId"] == (DataValue)Id);

                    storedValue = q.FirstOrDefault(r => r.MapToModel<StoredValue>());
                });

                return storedValue;
            }
            catch (Exception e)
            {
                _logger.LogError("DAT-LYR-002401", SubSystemID.DEFINITION, new ServiceManager.Logging.LoggingContext("SystemLog"), e, e.Message, null);
                throw new DataLayerException(S._E(e.Message));
            }
        }

        public StoredValue TryGetUserSpecificValue(string storedValueRecId)
        {
            StoredValue storedValue = GetStoredValueByRecId(storedValueRecId);

            if (storedValue == null)
            {
                return null; // don't throw here since the stored value could have been deleted, but user settings may still be cached and client will always call this function on init even if the DB returns no values
            }

            if (!storedValue.UserSpecific)
            {
                return storedValue;  // return value since its not sensitive to user-specific context
            }

            if (storedValue.SessionPersistent)
            {
                // see method for details about how we determine if a valid session persistent value exists
                string sessionPersistedValue = TryGetSessionPersistedStoredValue(storedValue.RecId, out bool hasSessionPersistedValue);

                if (hasSessionPersistedValue)
                {
                    storedValue.Value = sessionPersistedValue;
                }

                return storedValue;
            }

            string cacheKey = new HeatCacheKey(HeatCacheItemType.ConfigData, _sessionContext.ApplicationID(), _sessionContext.LoginID(), _sessionContext.SessionKey(), storedValue.RecId).ToString();

            if (_heatCache.TryGetValue(cacheKey, out string cachedValue))
            {
                storedValue.Value = cachedValue;
                return storedValue;
            }

            return storedValue;
        }

        /// <summary>
        /// Determine if session-persisted value exists for the current user/session and return value if found
        /// </summary>
        protected virtual string TryGetSessionPersistedStoredValue(string storedValueRecId, out bool hasSessionPersistedValue)
        {
            try
            {
                hasSessionPersistedValue = false;
                bool anyQueryResult = false;
                string sessionPersistedValue = null;
                ExecuteQuery<Query>(q =>
                {
                    string loginId = _sessionContext.LoginID();
                    q.AddTable(new QuerySyntax.Table("Bradalin_def_user_specific_stored_values", null, null, null, null));
                    q.AddFields(new[] { "StoredValueRecId", "LoginID", "Value" });
                    q.AddWhere(r => r.tf["LoginID"] == (DataValue)loginId && r.tf["StoredValueRecId"] == (DataValue)storedValueRecId);

                    // if Any results means a valid user-specific, session-persisted value is found for the current login
                    anyQueryResult = q.Any();
                    sessionPersistedValue = q.Select(r => r.tf["Value"].FetchString()).FirstOrDefault();
                });

                if (anyQueryResult)
                {
                    hasSessionPersistedValue = true;
                }

                return sessionPersistedValue;
            }
            catch (Exception e)
            {
                _logger.LogError("DAT-LYR-002407", SubSystemID.DEFINITION, new ServiceManager.Logging.LoggingContext("SystemLog"), e, e.Message, null);
                throw new DataLayerException(S._E(e.Message));
            }
        }

        private StoredValue GetStoredValueFromDBByName(string name)
        {
            StoredValue result = null;
            try
            {
                ExecuteQuery<Query>(q =>
                {
                    q.AddTable(new QuerySyntax.Table("Bradalin_def_stored_values", null, null, null, null));
                    q.AddFields(new string[] { "RecId", "Name", "Value", "Type", "Description", "CreatedBy", "CreatedDateTime", "LastModBy", "LastModDateTime", "SessionPersistent", "UserSpecific" });
                    q.AddWhere(r => r.tf["Name"] == (DataValue)name);

                    var storedValues = q.Select(r =>
                            new StoredValue
                            {
                                Name = (string)r.tf["Name"],
                                Type = (string)r.tf["Type"],
                                Value = (string)r.tf["Value"],
                                UserSpecific = (bool)r.tf["UserSpecific"],
                                SessionPersistent = (bool)r.tf["SessionPersistent"],
                                Description = (string)r.tf["Description"],
                                LastModDateTime = (DateTime)r.tf["LastModDateTime"],
                                LastModBy = (string)r.tf["LastModBy"],
                                CreatedDateTime = (DateTime)r.tf["CreatedDateTime"],
                                CreatedBy = (string)r.tf["CreatedBy"],
                                RecId = (string)r.tf["RecId"]
                            });
                    result = storedValues.FirstOrDefault();
                });
            }
            catch (Exception e)
            {
                _logger.LogError("DAT-LYR-002406", SubSystemID.DEFINITION, new ServiceManager.Logging.LoggingContext("SystemLog"), e, e.Message, null);
                throw new DataLayerException(S._E(e.Message));
            }
            return result;
        }

        private string PopulateStoredValueRow(BulkInsert.Row row, CreateStoredValueRequest createStoredValueRequest)
        {
            var recId = createStoredValueRequest.RecId ?? Guid.NewGuid().ToString("N");
            row.SetValue("RecId", recId);
            row.SetValue("Name", createStoredValueRequest.Name);
            row.SetValue("Value", createStoredValueRequest.Value);
            row.SetValue("Type", createStoredValueRequest.Type);
            row.SetValue("Description", createStoredValueRequest.Description);
            row.SetValue("CreatedDateTime", DateTime.UtcNow);
            row.SetValue("CreatedBy", _sessionContext.LoginID());
            row.SetValue("LastModDateTime", DateTime.UtcNow);
            row.SetValue("LastModBy", _sessionContext.LoginID());
            row.SetValue("UserSpecific", createStoredValueRequest.UserSpecific);
            row.SetValue("SessionPersistent", createStoredValueRequest.SessionPersistent);
            return recId;
        }

        //Manually construct a QOM query
        protected virtual TCommand ExecuteQuery<TCommand>(Action<TCommand> queryAction, object[] cmdConstructionParams = null) where TCommand : Command
        {
            if (typeof(TCommand) == typeof(Query) && cmdConstructionParams == null)
            {
                cmdConstructionParams = new object[1];
            }

            using (var cn = new Connection(_sessionContext))
            {
                using (TCommand cmd = (TCommand)Activator.CreateInstance(typeof(TCommand), cmdConstructionParams))
                {
                    cmd.Connection = cn;
                    queryAction.Invoke(cmd);
                    return cmd;
                }
            }
        }
        #endregion
        #region Private functions
        private static string[] GetPropertyNames(Type type)
        {
            return type.GetProperties().Select(prop => prop.Name).ToArray();
        }

        #endregion

    }
}
