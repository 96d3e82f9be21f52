/*
 * Resolves which currencies an application supports and which one is its default, and names the
 * companion code and validity columns that go with currency fields. The supported list is read
 * from the CurrencyCode# business object, narrowed and ordered by a validation list, and cached
 * per application id and language pack. The default currency is found by looking up a stored
 * default option in that list, and it is cached under a separate key. When a result is just the
 * fallback USD instance, it is returned but not cached, so a later call tries the database again.
 * Methods that take an outer connection use it and leave it open; otherwise they open their own
 * connection and dispose it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DataLayer.Localization;
using DataLayer.Logging;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Logging;
using SubSystem = ServiceManager.Logging.SubSystemID;

namespace DataLayer
{
    public static class CurrencyController
    {
        private static readonly LogAccess _logger = new LogAccess();
        /// <summary>
        /// These defaults build FallbackDefaultCurrencyInfo, and DEFAULT_CURRENCY_CODE is also the
        /// second code tried when the stored default code is not in the supported list.
        /// </summary>
        private const string DEFAULT_CURRENCY_SIGN          = "$";
        public  const string DEFAULT_CURRENCY_CODE          = "USD";
        private const string DEFAULT_CURRENCY_GROUPING_SEPARATOR    = ",";
        private const string DEFAULT_CURRENCY_DECIMAL_SEPARATOR     = ".";
        private static readonly ICacheConfiguration _cacheConfig = new DefaultCacheConfiguration { Expiration = TimeSpan.FromMinutes(5) };
        /// <summary>
        /// Gets one object per application id, added by GetDefaultCurrencyInfo on each call.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> _tenantSyncObject=new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Returned when no currency can be read. Callers recognise it by reference with
        /// ReferenceEquals, so a separate object with the same values would count as a real
        /// currency and be cached.
        /// </summary>
        public static readonly CurrencyInfo FallbackDefaultCurrencyInfo = new CurrencyInfo("(new)", DEFAULT_CURRENCY_CODE, DEFAULT_CURRENCY_SIGN, "United States Dollar", DEFAULT_CURRENCY_DECIMAL_SEPARATOR, DEFAULT_CURRENCY_GROUPING_SEPARATOR);

        /// <summary>
        /// Option holding the default currency code, read by GetDefaultCurrencyCode(IConnection)
        /// and written by SetDefaultCurrency.
        /// </summary>
        public const string DefaultCurrencyCodeOptionName   = "$Default$CurrencyName";
        /// <summary>
        /// Option naming the validation list that filters and orders the supported currencies; when
        /// it is empty, CurrencyCodeTypeValidation is used.
        /// </summary>
        private const string SupportedCurrenciesPickListOptionName = "$Default$CurrencyPickList";
        private const string DefaultCurrencyCodeValidationListName = "CurrencyCodeTypeValidation";

        /// <summary>
        /// Suffixes appended to a Currency field's name to form its companion columns, e.g. field
        /// Amount gives Amount_Currency and Amount_CurrencyValid.
        /// </summary>
        public const string CurrencyCodeFieldSuffix = "_Currency";
        public const string CurrencyCodeValidationFieldSuffix = "_CurrencyValid";

        /// <summary>
        /// The delegate defers the lookup: the default code is resolved each time it is invoked,
        /// not when it is created, so it sees cache evictions made in between.
        /// </summary>
        public static System.Func<string> GetDefaultFunc(ISessionContext sessionContext)
        {
            return () => GetDefaultCurrencyCode(sessionContext);
        }

        /// <summary>
        /// Same as the overload above, but evalContext.SessionContext is read at invocation time.
        /// </summary>
        public static System.Func<string> GetDefaultFunc(IExpressionEvalContext evalContext)
        {
            return () => GetDefaultCurrencyCode(evalContext.SessionContext);
        }

        /// <summary>
        /// Replaceable hook, bound by default to the ISessionContext overload of
        /// GetDefaultCurrencyCode that follows.
        /// </summary>
        public static Func<ISessionContext, string> DefaultCurrencyDelegate = GetDefaultCurrencyCode;
        /// <summary>
        /// Goes through the cached default currency info and returns USD if no info object comes
        /// back.
        /// </summary>
        public static string GetDefaultCurrencyCode(ISessionContext sessionContext)
        {
            CurrencyInfo currencyInfo = GetDefaultCurrencyInfo(sessionContext);
            if (currencyInfo == null)
            {
                return DEFAULT_CURRENCY_CODE;
            }

            return currencyInfo.CurrencyCode;
        }

        /// <summary>
        /// True when the code matches an entry of the application's supported list, ignoring case;
        /// this may load and cache that list.
        /// </summary>
        public static bool IsValidCurrencyCode(string currencyCode, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            return GetCurrencyInfo(currencyCode, sessionContext, outerConnection) != null;
        }

        /// <summary>
        /// Returns currency details for given Intl-code.
        /// </summary>
        /// <param name="currencyCode">The Intl-code representing the currency</param>
        public static CurrencyInfo GetCurrencyInfo(string currencyCode, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // Codes are compared ignoring case. SingleOrDefault returns null when nothing matches
            // and throws InvalidOperationException when two entries share a code.
            return GetCurrencyList(sessionContext, outerConnection).SingleOrDefault(c => string.Equals(c.CurrencyCode, currencyCode, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns currency details for given currency RecId.
        /// </summary>
        /// <param name="recId">The RecId of the currency object</param>
        public static CurrencyInfo GetCurrencyInfoByRecId(string recId, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // RecIds are compared ignoring case, with the same null and duplicate behaviour as
            // GetCurrencyInfo.
            return GetCurrencyList(sessionContext, outerConnection).SingleOrDefault(c => string.Equals(c.RecId, recId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the supported currencies for the session's application and language pack, and on
        /// a cache miss loads them through BuildCurrencyCodeList.
        /// </summary>
        public static IEnumerable<CurrencyInfo> GetCurrencyList(ISessionContext sessionContext, IConnection outerConnection = null)
        {
            if (sessionContext == null)
            {
                throw new ArgumentNullException("sessionContext");
            }

            string cacheKey = GetCurrencyListCacheKey(sessionContext.ApplicationID(), sessionContext.LanguagePack());
            IEnumerable<CurrencyInfo> supportedCurrencies = HeatCacheController.Cache.GetValue<IEnumerable<CurrencyInfo>>(cacheKey);
            if (supportedCurrencies == null)
            {
                var supportedCurrencyList = BuildCurrencyCodeList(sessionContext, outerConnection);
                // A result that is exactly the single fallback instance means the load failed or
                // the table was empty, so it is returned without caching and the next call
                // retries.
                if (!(supportedCurrencyList.Count() == 1 && ReferenceEquals(supportedCurrencyList.First(), FallbackDefaultCurrencyInfo)))
                {
                    HeatCacheController.Cache.Insert(cacheKey, supportedCurrencyList, new DefaultCacheConfiguration());
                }
                supportedCurrencies = supportedCurrencyList;
            }

            return supportedCurrencies;
        }

        /// <summary>
        /// Key for the supported list. It differs from the default-currency key only in its last
        /// part, and both vary by application id and language pack.
        /// </summary>
        private static string GetCurrencyListCacheKey(string appId, string languagePack)
        {
            return new HeatCacheKey(HeatCacheItemType.Currency, appId, "CurrencyCode#", "SupportedList") { LanguagePack = languagePack }.ToString();
        }

        /// <summary>
        /// Returns list of currencies supported by system.
        /// The list is filtered and sorted in accordance
        /// with the currency validation list.
        /// If no currency is found returns the fallback default currency.
        /// </summary>
        static IEnumerable<CurrencyInfo> BuildCurrencyCodeListInternal(ISessionContext sessionContext, IConnection connection)
        {
            ObjectQuery q;
            ObjectTable t;

            // Missing metadata throws here; BuildCurrencyCodeList catches the exception and
            // returns the fallback list.
            var currencyTableMeta = Meta.Readonly.Get<ITableMetaData>("CurrencyCode#", sessionContext, connection);

            if (currencyTableMeta == null)
            {
                throw new InvalidOperationException(string.Format("Business object not found:{0}", "CurrencyCode#"));
            }

            BuildSimpleCurrencyRetrievalQuery(sessionContext, connection, currencyTableMeta, out q, out t);

            // Name of the validation list whose condition filters the query and whose sort field
            // orders it.
            var currencyValidationList = GetCurrencyValidationListName(connection);

            if (!string.IsNullOrEmpty(currencyValidationList))
            {
                ApplyValidationListConditionAndSorting(q, currencyValidationList, sessionContext, connection);
            }

            // Each row becomes a CurrencyInfo from the key, code, symbol, name, decimal separator
            // and grouping separator, in that order. ToList runs the query now, while the
            // connection passed in is still open.
            var resultList = q.Select(
                r =>
                    new CurrencyInfo(
                        (string)r.of[t, currencyTableMeta.PrimaryKeyFieldRef],
                        (string)r.of[t, "Code"],
                        (string)r.of[t, "CurrencySymbol"],
                        (string)r.of[t, "Name"],
                        (string)r.of[t, "DecimalSymbol"],
                        (string)r.of[t, "GroupingSymbol"]))
                .ToList();

            // An empty table yields a one-element list holding the fallback, which GetCurrencyList
            // then does not cache.
            if (resultList.Count == 0)
            {
                resultList.Add(FallbackDefaultCurrencyInfo);
            }

            return resultList;
        }

        /// <summary>
        /// Narrows and orders the currency query by the named validation list; if no list of that
        /// name is found, the query is left unfiltered and unsorted.
        /// </summary>
        static void ApplyValidationListConditionAndSorting(ObjectQuery q, string otherCulturesValidationListName, ISessionContext sessionContext, IConnection connection)
        {
            var validationList = MetadataUtils.GetValidationListByName(otherCulturesValidationListName, sessionContext, connection);

            if (validationList != null)
            {
                var validationTable = MetadataUtils.GetValidationTable(validationList, null, sessionContext, connection);
                if (validationTable.Condition != null)
                {
                    // The validation table's condition is translated to a SQL WHERE clause against
                    // the query's first table, the currency table.
                    q.AddWhere(ExpressionToSQL.GetSQLExpression<bool>(validationTable.Condition, NullFieldResolver.Instance, new QueryFieldResolver(null, q.FirstTable.TableKey), sessionContext));
                }

                // Sorts by the list's sort field, or by its display field when no sort field is
                // set; with neither, no ORDER BY is added.
                var field = string.IsNullOrEmpty(validationTable.SortFieldRef) ? validationTable.DisplayFieldRef : validationTable.SortFieldRef;

                if (!string.IsNullOrEmpty(field))
                {
                    // The sort field belongs to the validation table, so it joins the query as an
                    // extra field before it can be ordered on.
                    ObjectField sortField = q.AddField(null, field, validationTable.ValidationTableRef);

                    q.AddOrderBy(record => record.of[sortField], validationTable.SortDirection);
                }
            }
        }

        /// <summary>
        /// Creates a query over the currency table that selects the primary key and the five
        /// columns read back in BuildCurrencyCodeListInternal; rows must be read through the
        /// returned queryTable.
        /// </summary>
        private static void BuildSimpleCurrencyRetrievalQuery(ISessionContext sessionContext, IConnection connection, ITableMetaData currencyTableMeta,
            out ObjectQuery query, out ObjectTable queryTable)
        {
            query = new ObjectQuery(sessionContext, false, PasswordFieldBehavior.UI, null)
            {
                Connection = connection
            };

            queryTable = query.AddTable(currencyTableMeta.TableRef);
            query.AddFields(
                queryTable.TableKey,
                currencyTableMeta.PrimaryKeyFieldRef,
                "Code",
                "CurrencySymbol",
                "Name",
                "DecimalSymbol",
                "GroupingSymbol");
        }

        private static string GetDefaultCurrencyCacheKey(ISessionContext sessionContext)
        {
            return GetDefaultCurrencyCacheKey(sessionContext.ApplicationID(), sessionContext.LanguagePack());
        }

        private static string GetDefaultCurrencyCacheKey(string appId, string languagePack)
        {
            return new HeatCacheKey(HeatCacheItemType.Currency, appId, "CurrencyCode#", "Default") { LanguagePack = languagePack }.ToString();
        }

        /// <summary>
        /// Resolves the default currency in three steps: the stored default code, then USD, then
        /// the fallback instance. For example, a stored code EUR that is missing from the list logs
        /// DAT-LYR-000301 and tries USD; if USD is also missing, DAT-LYR-000303 is logged and the
        /// fallback is returned. Lookup exceptions are logged as DAT-LYR-000302 and also end in the
        /// fallback.
        /// </summary>
        private static CurrencyInfo GetDefaultCurrencyInfoInternal(ISessionContext sessionContext, IConnection outerConnection = null)
        {
            // Uses the caller's connection when one is given; otherwise opens one that the finally
            // block disposes.
            IConnection connection = outerConnection ?? new Connection(sessionContext);
            try
            {
                CurrencyInfo defaultCurrencyInfo = null;
                string defaultCurrencyCode = GetDefaultCurrencyCode(connection);
                try
                {
                    defaultCurrencyInfo = GetCurrencyInfo(defaultCurrencyCode, sessionContext, connection);
                    if (defaultCurrencyInfo == null)
                    {
                        _logger.LogError("DAT-LYR-000301", SubSystem.BOT, ConnectionLoggingContext.Get(connection), String.Format("Error retrieving default currency for code: {0}", defaultCurrencyCode), null);
                        defaultCurrencyInfo = GetCurrencyInfo(DEFAULT_CURRENCY_CODE, sessionContext, connection);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError("DAT-LYR-000302", SubSystem.BOT, ConnectionLoggingContext.Get(connection), e, String.Format("Error retrieving default currency for code: {0}", defaultCurrencyCode), "DefaultCurrencyCode");
                }

                if (defaultCurrencyInfo == null)
                {
                    _logger.LogError("DAT-LYR-000303", SubSystem.BOT, ConnectionLoggingContext.Get(connection), String.Format("Error retrieving default currency for code: {0}", DEFAULT_CURRENCY_CODE), null);
                    defaultCurrencyInfo = FallbackDefaultCurrencyInfo;
                }

                return defaultCurrencyInfo;
            }
            finally
            {
                if (outerConnection == null)
                {
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Same steps as the overload above with the parameters in the other order;
        /// GetDefaultCurrencyInfo calls this one.
        /// </summary>
        private static CurrencyInfo GetDefaultCurrencyInfoInternal(IConnection outerConnection, ISessionContext sessionContext)
        {
            IConnection connection = outerConnection ?? new Connection(sessionContext);
            try
            {
                CurrencyInfo defaultCurrencyInfo = null;
                // This read sits outside the inner try, so an error while reading the stored
                // option reaches the caller after the finally block has run.
                string defaultCurrencyCode = GetDefaultCurrencyCode(connection);
                try
                {
                    defaultCurrencyInfo = GetCurrencyInfo(defaultCurrencyCode, sessionContext, connection);
                    if (defaultCurrencyInfo == null)
                    {
                        _logger.LogError("DAT-LYR-000301", SubSystem.BOT, ConnectionLoggingContext.Get(connection), String.Format("Error retrieving default currency for code: {0}", defaultCurrencyCode), null);
                        defaultCurrencyInfo = GetCurrencyInfo(DEFAULT_CURRENCY_CODE, sessionContext, connection);
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError("DAT-LYR-000302", SubSystem.BOT, ConnectionLoggingContext.Get(connection), e, String.Format("Error retrieving default currency for code: {0}", defaultCurrencyCode), "DefaultCurrencyCode");
                }

                if (defaultCurrencyInfo == null)
                {
                    _logger.LogError("DAT-LYR-000303", SubSystem.BOT, ConnectionLoggingContext.Get(connection), String.Format("Error retrieving default currency for code: {0}", DEFAULT_CURRENCY_CODE), null);
                    defaultCurrencyInfo = FallbackDefaultCurrencyInfo;
                }

                return defaultCurrencyInfo;
            }
            finally
            {
                if (outerConnection == null)
                {
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns default currency Intl-code.  Attempt to retrieve the default Intl-code from UserOption#.DefaultOption table.
        /// If none found, returns Intl-code for US Dollar.
        /// </summary>
        public static string GetDefaultCurrencyCode(IConnection connection)
        {
            return UserOptionController.GetDefaultOption(connection, DefaultCurrencyCodeOptionName, DEFAULT_CURRENCY_CODE);
        }

        /// <summary>
        /// Wraps the list build with connection ownership. Any failure is logged as DAT-LYR-000300
        /// and turned into a one-element array holding the fallback.
        /// </summary>
        private static IEnumerable<CurrencyInfo> BuildCurrencyCodeList(ISessionContext sessionContext, IConnection outerConnection = null)
        {
            IConnection connection = outerConnection ?? new Connection(sessionContext);
            try
            {
                return BuildCurrencyCodeListInternal(sessionContext, connection);
            }
            catch (Exception ex)
            {
                var logger = new LogAccess();
                logger.LogError(
                    "DAT-LYR-000300",
                    SubSystem.BOT,
                    LoggingContext.FromSessionContext(sessionContext),
                    ex,
                    "Error while retrieving currency list. Possible reason is absense of CurrencyCode table",
                    null);

                return new[] { FallbackDefaultCurrencyInfo };
            }
            finally
            {
                if (outerConnection == null)
                {
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Throws ArgumentException for fields that are not of Currency type.
        /// </summary>
        public static string GetCurrencyCodeFieldName(IFieldMetaData fieldMeta)
        {
            if (fieldMeta.DataType != DBDataType.Currency)
            {
                throw new ArgumentException(string.Format("Field of Currency type is required:{0}", fieldMeta.FieldName));
            }

            return fieldMeta.FieldName + CurrencyCodeFieldSuffix;
        }

        /// <summary>
        /// Same check as GetCurrencyCodeFieldName, with the _CurrencyValid suffix.
        /// </summary>
        public static string GetCurrencyCodeValidFieldName(IFieldMetaData fieldMeta)
        {
            if (fieldMeta.DataType != DBDataType.Currency)
            {
                throw new ArgumentException(string.Format("Field of Currency type is required:{0}", fieldMeta.FieldName));
            }

            return fieldMeta.FieldName + CurrencyCodeValidationFieldSuffix;
        }

        /// <summary>
        /// Returns the stored pick-list option, or CurrencyCodeTypeValidation when the option is
        /// null or empty.
        /// </summary>
        public static string GetCurrencyValidationListName(IConnection connection)
        {
            var currencyValidationList = UserOptionController.GetDefaultOption(connection, SupportedCurrenciesPickListOptionName, null);

            if (!string.IsNullOrEmpty(currencyValidationList))
            {
                return currencyValidationList;
            }

            return DefaultCurrencyCodeValidationListName;
        }

        /// <summary>
        /// Adds the currency code and currency validation fields that accompany a currency field to the map.
        /// </summary>
        internal static void EnsureCurrencyFields(ObjectTableMap map, ObjectField objectField)
        {
            // Null fields and fields that are not of Currency type are ignored.
            bool isCurrency = objectField != null && objectField.Field.DataType == DBDataType.Currency;
            if (isCurrency)
            {
                // Companion fields are added only when the field's table is one of the map's
                // tables.
                bool isCurrencyTableMatch = map.Tables.Any(t => t.TableKey == objectField.ObjectTable.TableKey);
                if (isCurrencyTableMatch)
                {
                    var tableKey = objectField.ObjectTable.TableKey;
                    //do not implicitly add currency fields to auditing tables
                    if (!tableKey.StartsWith("Audit_"))
                    {
                        // E.g. a field Amount on a table with key Incident adds Amount_Currency
                        // and Amount_CurrencyValid to that table.
                        map.AddField(tableKey, GetCurrencyCodeFieldName(objectField.Field));
                        map.AddField(tableKey, GetCurrencyCodeValidFieldName(objectField.Field));
                    }
                }
            }
        }

        /// <summary>
        /// False when the table has no field of that name; otherwise the field-level check decides.
        /// </summary>
        public static bool IsCurrencyComponentField(string fieldName, ITableMetaData tableMeta)
        {
            IFieldMetaData fieldMeta;
            if (tableMeta.Fields.TryGetValue(fieldName, out fieldMeta))
            {
                return IsCurrencyComponentField(fieldMeta);
            }

            return false;
        }

        public static bool IsCurrencyComponentField(IFieldMetaData fieldMeta)
        {
            // True only for fields that are both currency fields and component fields, as reported
            // by those two extension methods.
            return fieldMeta.IsCurrencyField()
                   && fieldMeta.IsComponentField();
        }

        /// <summary>
        /// Returns the cached default currency for the session's application and language pack, or
        /// resolves it through GetDefaultCurrencyInfoInternal. The fallback instance is returned
        /// without being cached, so a later call retries.
        /// </summary>
        public static CurrencyInfo GetDefaultCurrencyInfo(ISessionContext sessionContext, IConnection outerConnection = null)
        {
            var cacheKey = GetDefaultCurrencyCacheKey(sessionContext);
            _tenantSyncObject.GetOrAdd(sessionContext.ApplicationID(),(k)=> new object());
                CurrencyInfo cachedValue = HeatCacheController.Cache.GetValue<CurrencyInfo>(cacheKey);
                if (cachedValue==null)
                {
                    cachedValue = GetDefaultCurrencyInfoInternal(outerConnection, sessionContext);
                    if (!ReferenceEquals(cachedValue, FallbackDefaultCurrencyInfo))
                    {
                        HeatCacheController.Cache.Insert(cacheKey, cachedValue, new DefaultCacheConfiguration());
                    }
                }
                
                return cachedValue;
        }

        /// <summary>
        /// Checks the code against the supported list, evicts the cached default currency for every
        /// language pack of the application, then stores the new option. The membership check
        /// compares codes exactly, case included, unlike GetCurrencyInfo.
        /// </summary>
        public static void SetDefaultCurrency(string currencyCode, ISessionContext sessionContext, IConnection outerConnection = null)
        {
            if (GetCurrencyList(sessionContext, outerConnection).All(c => c.CurrencyCode != currencyCode))
            {
                throw new ArgumentException(
                    string.Format("Culture code '{0}' is not within supported cultures list.", currencyCode));
            }

            var appId = sessionContext.ApplicationID();
            // Eviction happens before the save, and only default-currency keys are removed; cached
            // currency lists stay.
            HeatCacheController.Cache.Delete(LocalizationUtils.GetAllLanguagePacks(sessionContext).Select(lang => GetDefaultCurrencyCacheKey(appId, lang)).ToList());

            IConnection connection = outerConnection ?? new Connection(sessionContext);
            try
            {
                UserOptionController.SaveDefaultOption(DefaultCurrencyCodeOptionName, currencyCode, connection);
            }
            finally
            {
                if (outerConnection == null)
                {
                    connection.Dispose();
                }
            }
        }

        /// <summary>
        /// Force re-query for currency list at the next opportunity. This should be called
        /// when the valid list name is changed.
        /// </summary>
        /// <param name="name">This must match the name of the selected validation list</param>
        public static void EnsureCurrencyValidationListChange(string name, ISessionContext sessionContext)
        {
            // Acts only when name equals the currently stored list name, ignoring case. It must
            // therefore run after the new name is saved; a mismatch evicts nothing.
            var allLangs = LocalizationUtils.GetAllLanguagePacks(sessionContext);

            using (var connection = new Connection(sessionContext))
            {
                string currentName = GetCurrencyValidationListName(connection);
                if (string.Equals(name, currentName, StringComparison.OrdinalIgnoreCase))
                {
                    var appId = sessionContext.ApplicationID();
            
                    var evictKeys = allLangs.Select(key => GetCurrencyListCacheKey(appId, key));
                    // Union merges both key sets and drops duplicates. Both the lists and the
                    // defaults are evicted because the default is looked up in the list.
                    evictKeys = evictKeys.Union( allLangs.Select(key => GetDefaultCurrencyCacheKey(appId, key)).ToList());
                    HeatCacheController.Cache.Delete(evictKeys);
                }
            }
        }
    }
}
