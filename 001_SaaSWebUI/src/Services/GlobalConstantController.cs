/*
 * Validates, stores and reloads the tenant's global constants, which are named Text, Number or
 * Boolean values kept in the global constants table. saveGlobalConstants is the entry point: it
 * validates every new and changed constant before any write, drops the per-name cache entry of
 * each changed one, updates existing rows, bulk-inserts new ones and returns the full reloaded
 * list. Failures come back as a response with ok false instead of being thrown. The insert path
 * writes change-log entries after the rows exist. The IsSystem column check is cached per tenant,
 * so later rows read the answer from cache instead of querying the schema.
 */
using SaaS.WebUI.Action;
using DataLayer;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.RestAPI.Container;
using SaaS.WebUI.RestAPI.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using HEAT.Cache;
using HEAT.Cache.Configuration;
using SaaS.WebUI.MetadataServices;
using SaaS.Exceptions;
using static DataLayer.Query;
using Autofac;
using SaaS.WebUI.Domain.MetadataServices;
using DataAccess = global::DataLayer.DataAccess;

namespace SaaS.WebUI.Services
{
    public partial class GlobalConstantController
    {
        #region properties

        /// <summary>
        /// Column names prefixed with the table alias t.
        /// </summary>
        public const string CreatedDateTime = "t.CreatedDateTime";
        public const string CreatedBy = "t.CreatedBy";
        public const string LastModifiedBy = "t.LastModBy";
        public const string IsSystem = "t.IsSystem";

        private static readonly ConcurrentDictionary<string, Object> _tenantSyncObject = new ConcurrentDictionary<string, Object>();
        public static IContainer container = IoCBuilder.GetContainer();
        public static readonly IApiTelemetry _apiTelemetry = container.Resolve<IApiTelemetry>();
        public static Dictionary<string, string> _logProperties;
        /// <summary>
        /// Only these exact, case-sensitive names pass ValidateGlobalConstantRequest. Text values
        /// are never type-checked; Number and Boolean values are checked in
        /// ValidateValueWithItsType.
        /// </summary>
        private static readonly string[] gcTypes = new string[] { "Text", "Number", "Boolean" };

        /// <summary>
        /// A missing IsOnPremise setting gives null, which Convert.ToBoolean turns into false.
        /// </summary>
        private static readonly bool isOnPremiseEnv = Convert.ToBoolean(ConfigurationManager.AppSettings["IsOnPremise"]?.ToString());
        /// <summary>
        /// Null when the setting is absent. Entries are split on commas but not trimmed, so "A, B"
        /// yields "A" and " B".
        /// </summary>
        private static readonly string[] ineligibleGlobalConstantsForOnPremise = ConfigurationManager.AppSettings["ListOfGlobalConstantsNotEligibleForOnPremise"]?.ToString()?.Split(',');

        #endregion

        #region Save Global Constants

        /// <summary>
        /// Save Global Constants
        /// </summary>
        public static GlobalConstantResponse saveGlobalConstants(List<GlobalConstant> updateGCList, List<GlobalConstant> newGCList, ISessionContext context)
        {
            // Every exception from validation, writing or reloading is caught below and returned
            // with ok false, so callers must check ok rather than catch.
            try
            {
                // Both lists are fully validated before the first cache delete or database write,
                // so one bad entry aborts the whole save with nothing stored.
                if (newGCList != null)
                {
                    newGCList.ForEach(gc =>
                    {
                        ValidateCreateGlobalConstantRequest(gc, context);
                    });
                }

                if (updateGCList != null)
                {
                    updateGCList.ForEach(gc =>
                    {
                        ValidateUpdateGlobalConstantRequest(gc, context);
                    });
                }

                // Cache entries for the changed names are dropped before the update runs.
                updateGCList?.ForEach(gc =>
                {
                    UpdateGlobalConstantCache(context, gc);
                });

                bool isGlobalConstantUpdated;
                // A null update list counts as success and the call is skipped. A false result
                // keeps ok true but sets the reload message.
                isGlobalConstantUpdated = updateGCList == null || UpdateGlobalConstant(updateGCList, context);

                if (newGCList != null)
                {
                    InsertGlobalConstant(newGCList, context);
                }

                // The returned data is read back after both writes, so it includes the newly
                // inserted rows.
                GlobalConstantResponse globalConstantResponse;
                globalConstantResponse = new GlobalConstantResponse
                {
                    ok = true,
                    message = isGlobalConstantUpdated ? "" : "Some Global Constants cannot be updated since they got changed. Please reload.",
                    data = getAllGlobalConstants(context)
                };

                return globalConstantResponse;
            }
            catch (Exception ex)
            {
                // A duplicate-key error from the database is recognised only by this text in the
                // exception and reported as a name clash.
                if (ex.ToString().Contains("Cannot insert duplicate key"))
                {
                    return new GlobalConstantResponse
                    {
                        ok = false,
                        message = "Global constants with same name present. Please check.",
                        data = null
                    };
                }
                else if (ex is UserInputValidationException)
                {
                    return new GlobalConstantResponse
                    {
                        ok = false,
                        message = ex.Message,
                        data = null
                    };
                }
                else
                {
                    // Any other failure puts the full exception text, stack trace included, into
                    // the message.
                    return new GlobalConstantResponse
                    {
                        ok = false,
                        message = "Exception in Saving Global Constants. Exception :" + ex?.ToString(),
                        data = null
                    };
                }
            }
        }

        /// <summary>
        /// Rows are buffered in the bulk insert and written by one Insert call. Change-log entries
        /// are written afterwards on a separate connection, because each entry reads the stored row
        /// back.
        /// </summary>
        private static void InsertGlobalConstant(List<GlobalConstant> newGCList, ISessionContext context)
        {
            using(var bulkInsert = new BulkInsert("Bradalin_def_global_constants", context))
            {

                foreach (GlobalConstant globalConstant in newGCList)
                {
                    BulkInsert.Row row = bulkInsert.CreateNewRow();

                    PopulateGcRow(row, globalConstant, context);

                    bulkInsert.InsertRowIntoCache(row);

                    // The cache entry is deleted for each constant while it is being buffered,
                    // before the rows are actually written.
                    UpdateGlobalConstantCache(context, globalConstant);
                }

                bulkInsert.Insert();
            }

            using (var conn = new Connection(context))
            {
                foreach (GlobalConstant globalConstant in newGCList)
                {
                    ChangeLogState changeLogState;
                    // changeLogState is used only when logging is required; the stored form of the
                    // new object is fetched as NewXml for the insert entry.
                    if (ChangeLogHelper.IsChangeLogRequired(context, "insert", globalConstant.Name, "Bradalin_def_global_constants#", out changeLogState))
                    {    
                        DataAccess da = new DataAccess();
                        changeLogState.NewXml = da.Get(conn, changeLogState.Bo, changeLogState.ObjectId);
                        ChangeLogger.LogChangeLog(context, conn, new[] { changeLogState });
                    }
                }
            }
        }

        /// <summary>
        /// Also runs the value check, so an invalid Number or Boolean value throws before the bulk
        /// Insert call and no row of the batch is sent.
        /// </summary>
        private static void PopulateGcRow(BulkInsert.Row row, GlobalConstant gc, ISessionContext context)
        {
            ValidateValueWithItsType(gc.Value, gc.Type);

            // Called for every row, but after the first schema query the answer comes from cache.
            bool doesIsSystemGcColumnExists = CheckColumnExists("IsSystem", context);

            var recId = DataLayer.ODB.NewGuid(context.ApplicationID());

            row.SetValue("Name", gc.Name);
            row.SetValue("Value", gc.Value);
            row.SetValue("Type", gc.Type);
            row.SetValue("Description", gc.Description);
            row.SetValue("RecId", recId);
            // Created and last-modified times come from separate clock reads and can differ by a
            // few ticks.
            row.SetValue("CreatedDateTime", DateTime.UtcNow);
            row.SetValue("CreatedBy", context.LoginID());
            row.SetValue("LastModDateTime", DateTime.UtcNow);
            row.SetValue("LastModBy", context.LoginID());
            row.SetValue("Enabled", 1);

            // On tables without an IsSystem column the value is not set; where the column exists,
            // new constants are marked non-system.
            if (doesIsSystemGcColumnExists) 
            {
                row.SetValue("IsSystem", 0);
            }
        }

        /// <summary>
        /// Deletes, rather than rewrites, the cache entry keyed by tenant and constant name.
        /// </summary>
        private static void UpdateGlobalConstantCache(ISessionContext context, DataLayer.GlobalConstant gc)
        {
            IEnumerable<string> keys = new List<string> { new HeatCacheKey(HeatCacheItemType.GlobalConstant, context.ApplicationID(), new string[] { gc.Name }).ToString() };
            HeatCacheController.Cache.Delete(keys);
        }

        private static void ValidateCreateGlobalConstantRequest(GlobalConstant newGlobalConstant, ISessionContext context)
        {
            ValidateGlobalConstantRequest(newGlobalConstant);

            // Compares names case-insensitively with constants already stored, so "Rate" clashes
            // with an existing "RATE".
            if (getAllGlobalConstants(context).Where(i => i.Name.Equals(newGlobalConstant.Name, StringComparison.InvariantCultureIgnoreCase)).Any())
            {
                throw new UserInputValidationException(S._E("Global Constant with the name " + newGlobalConstant.Name + " already exists."));
            }
        }

        private static void ValidateUpdateGlobalConstantRequest(GlobalConstant existingGlobalConstant, ISessionContext context)
        {
            ValidateGlobalConstantRequest(existingGlobalConstant);

            // Same check, but a match on the constant's own RecId is ignored, so keeping the name
            // or changing only its letter case is allowed.
            if (getAllGlobalConstants(context).Where(i => i.Name.Equals(existingGlobalConstant.Name, StringComparison.InvariantCultureIgnoreCase) && i.RecId != existingGlobalConstant.RecId).Any())
            {
                throw new UserInputValidationException(S._E("Global Constant with the name " + existingGlobalConstant.Name + " already exists."));
            }
        }

        private static void ValidateGlobalConstantRequest(GlobalConstant globalConstant)
        {
            // A null, empty or whitespace-only name is rejected with NullValueException.
            if (string.IsNullOrEmpty(globalConstant.Name?.Trim()))
            {
                throw new NullValueException(S._E("Name field cannot be empty."));
            }

            // The type is trimmed before the lookup, so " Number " passes while "number" fails.
            if (Array.IndexOf(gcTypes, globalConstant.Type?.Trim()) < 0)
            {
                throw new UserInputValidationException(S._E("Type provided '" + globalConstant.Type + "' is not valid."));
            }
        }

        private static void ValidateValueWithItsType(string value, string type)
        {
            // Text needs no check and falls through the switch.
            switch(type)
            {
                case "Number":
                    // Parsed with the current culture, so "1.5" passes and "abc" throws.
                    if(!Double.TryParse(value, out double _))
                    {
                        throw new UserInputValidationException(S._E("An invalid number value was specified."));
                    }
                    break;
                case "Boolean":
                    // Boolean.TryParse ignores letter case and surrounding whitespace, so "True"
                    // passes and "yes" throws.
                    if(!Boolean.TryParse(value, out bool _))
                    {
                        throw new UserInputValidationException(S._E("An invalid boolean value was specified. Only \"true\" and \"false\" are pemitted."));
                    }
                    break;
            }
        }

        /// <summary>
        /// Caches the result per tenant and column name with a maximum expiration, so a column
        /// added later is not seen while the entry lives.
        /// </summary>
        private static bool CheckColumnExists(string columnName, ISessionContext context)
        {
            var cacheKey = new HeatCacheKey(HeatCacheItemType.SynMgrColumnsExist, context.ApplicationID(), new string[] { columnName });

            string cacheValue;
            bool doesIsSystemGcColumnExists;

            if (!HeatCacheController.Cache.TryGetValue(cacheKey.ToString(), out cacheValue))
            {
                using (var conn = new Connection(context))
                {
                    doesIsSystemGcColumnExists = SchemaQuery.ColumnExists(conn, "Bradalin_def_global_constants", columnName);
                }

                var cacheValueTmp = doesIsSystemGcColumnExists.ToString();

                HeatCacheController.Cache.Insert(cacheKey.ToString(), cacheValueTmp, new HeatCacheExpirationSetting
                {
                    Expiration = TimeSpan.MaxValue
                });

                return doesIsSystemGcColumnExists;
            }

            // The cached value is the text of a bool. Anything that does not parse counts as the
            // column being absent.
            return bool.TryParse(cacheValue, out doesIsSystemGcColumnExists) && doesIsSystemGcColumnExists;
        }

        #endregion

    }
}
