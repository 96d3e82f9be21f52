/*
 * Updates one business object record inside an ObjectTransaction, leaving out localized column
 * variants, then reads the object back so the response carries its stored state. The two public
 * update methods lead into one private method that does the work. The injected or default
 * IODataTransaction runs the transaction and does the read-back and file lookups. Static helpers
 * read table metadata to report whether a relationship is reverse or which foreign-key fields link
 * it, and ParseDate rewrites a date string by trying a fixed list of exact formats. FeatureState
 * uses the config service, which both constructors resolve from the service factory.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SaaS.Shared;
using System.Globalization;
using DataLayer;
using ServiceManager.AppServer.Contract;
using SaaS.WebUI.Services;
using SaaS.WebUI.ServiceAPI;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Logging;
using LogAccess = ServiceManager.Logging.LogAccess;
using LoggingContext = ServiceManager.Logging.LoggingContext;
using SubSystemID = ServiceManager.Logging.SubSystemID;
using System.Configuration;
using System.Linq;
using SaaS.WebUI.RestAPI.Interfaces;
using SmHttpContextWrapper = ServiceManager.HttpContextCore.SmHttpContextWrapper;

namespace SaaS.WebUI.RestAPI.Helpers
{
    /// <summary>
    /// Helper object to update Business Object
    /// </summary>
    public partial class UpdateBusinessObjectHelper : IUpdateBusinessObjectInstance
    {
        private readonly ICommonServiceAPI commonServiceAPIHelper;
        /// <summary>
        /// Static, so every instance writes through the same logger.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();
        /// <summary>
        /// Used only by FeatureState to read the tenant's feature list.
        /// </summary>
        private readonly CentralConfig.Contract.IConfigServiceAPI _configService;
        /// <summary>
        /// Handles ProcessData, FindBusinessObject and FindBinaryData for every operation in this
        /// class.
        /// </summary>
        private IODataTransaction dataTransaction;
        /// <summary>
        /// Create internal instance
        /// </summary>
        public UpdateBusinessObjectHelper()
        {
            // The parameterless constructor builds the concrete helpers itself.
            commonServiceAPIHelper = new CommonServiceAPIHelper();
            dataTransaction = new ODataTransactionHelper();
            this._configService = ServiceManager.Service.Common.ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>();
        }

        /// <summary>
        /// Lets the caller supply both collaborators; the config service still comes from the
        /// service factory, so it cannot be replaced through this constructor.
        /// </summary>
        public UpdateBusinessObjectHelper(ICommonServiceAPI commonServiceAPI, IODataTransaction oDataTransaction)
        {
            commonServiceAPIHelper = commonServiceAPI;
            dataTransaction = oDataTransaction;
            this._configService = ServiceManager.Service.Common.ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>();
        }

        /// <summary>
        /// Check whether the relationship direction is reverse
        /// </summary> 
        public static bool isRelationShipReverse(string relationName, string objectId, ISessionContext sessionContext)
        {
            // The metadata key here is the object id with "#" appended, unlike the link-field
            // lookups below, which normalise the name through FixTableName.
            var tableMetaData = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(objectId + "#", sessionContext);

            // Missing metadata and a missing relationship (below) both give false, so a false
            // result can also mean "not found".
            if (tableMetaData == null || tableMetaData.Relationships == null)
            {
                return false;
            }

            // Matches on DesignerName, skipping null entries; if several relationships share the
            // name, the first one enumerated decides the result.
            var relationShipMetaData = tableMetaData.Relationships
                .Where(rel => rel.Value?.DesignerName == relationName)
                .Select(rel => rel.Value)
                .FirstOrDefault();

            if (relationShipMetaData == null)
            {
                return false; // Relationship not found in metadata
            }

            // Check if RelationShipDirection is Reverse
            return relationShipMetaData.Direction == MetaDataDefinition.Revisions.R1.RelationshipDirection.Reverse;
        }

        /// <summary>
        /// Perform BO Update 
        /// </summary> 
        public OBTATECIntegrationUpdateBOResponse UpdateBusinessObject(ISessionContext Context, string sessionKey, string tenantId, ObjectCommandData commandData, string mode = "Update")

        {
            // Same path as the prompt variant, with promptData left null.
            return UpdateBusinessObjectInternal(Context, sessionKey, tenantId, commandData, mode);
        }

        /// <summary>
        /// Perform update to BO with prompt
        /// </summary> 
        public OBTATECIntegrationUpdateBOResponse UpdateBusinessObjectWithPromptData(ISessionContext context, string sessionKey, string tenantId, ObjectCommandData commandData, List<PromptData> promptData, string mode = "Update")
        {
            // The prompts are attached to the transaction only when commandData.Fields is
            // non-null.
            return UpdateBusinessObjectInternal(context, sessionKey, tenantId, commandData, mode, promptData);
        }

        /// <summary>
        /// Get File Data
        /// </summary>
        public byte[] GetFileBinaryData(ISessionContext context, string recId)
        {
            // Returns whatever the data-transaction helper finds for the record id.
            return dataTransaction.FindBinaryData(context, recId);
        }

        /// <summary>
        /// If any precondition fails (null context or commandData, or a blank sessionKey, tenantId,
        /// ObjectId or ObjectType), the new response is returned without this method setting any
        /// status, recId or obj.
        /// </summary>
        private OBTATECIntegrationUpdateBOResponse UpdateBusinessObjectInternal(ISessionContext Context, string sessionKey, string tenantId, ObjectCommandData commandData, string mode = "Update", List<PromptData> promptData = null)
        {
            SaveAndActionResponse saveAndActionResponse = new SaveAndActionResponse();
            var responseJson = new OBTATECIntegrationUpdateBOResponse();
            OBTATECIntegrationFindBOResponse getBOResponse = new OBTATECIntegrationFindBOResponse();

            if (Context != null && !string.IsNullOrWhiteSpace(sessionKey) && !string.IsNullOrWhiteSpace(tenantId) && commandData != null &&
                !string.IsNullOrWhiteSpace(commandData.ObjectId) && !string.IsNullOrWhiteSpace(commandData.ObjectType))
            {

                // The transaction is disposed when the using block ends, on success and on
                // exception alike.
                using (ObjectTransaction tx = new ObjectTransaction(Context))
                {
                    try
                    {
                        // Collects every per-culture column name of each localizable field; for
                        // example, two localizable fields and three supported cultures give up to
                        // six column names to exclude.
                        List<string> localizableFeildsList = LocalizationController.FindLocalizableFieldsByTable(commandData.ObjectType, Context).ToList();
                        List<string> localizableColumnNames = new List<string>();
                        var cultures = LocalizationController.GetSupportedCultures(true, Context);

                        localizableFeildsList.ForEach(lf => localizableColumnNames.AddRange(LocalizationController.GetLocalizedColumnNames(lf, cultures).Select(kvp => kvp.Value)));

                        // With null Fields no update is queued, but ProcessData below still runs
                        // on the transaction.
                        if (commandData.Fields != null)
                        {
                            // Exclude localizable columns

                            var nonLocalizableFields = commandData.Fields.Where(f => !localizableColumnNames.Contains(f.Name));
                            // AddUpdate is skipped when every supplied field is a localized
                            // column, so no empty update is queued.
                            if (nonLocalizableFields.Any())
                            {
                                tx.AddUpdate(commandData.ObjectType, commandData.ObjectId, nonLocalizableFields, s => s.Name);//update method to update the values
                            }
                            if (promptData != null)
                            {
                                tx.PromptParams = promptData;
                            }
                        }
                        // The queued update and the mode are handed to the data-transaction
                        // helper, which processes the transaction.
                        dataTransaction.ProcessData(Context, tx, commandData, saveAndActionResponse, mode);
                        // Status is set before the read-back, so a failed read-back still leaves
                        // "Success" with obj unset.
                        responseJson.status = "Success";
                        responseJson.recId = commandData.ObjectId;
                        // Re-reads the object so obj shows the stored values and not just the
                        // request fields.
                        getBOResponse = this.dataTransaction.FindBusinessObject(Context, sessionKey, tenantId, commandData.ObjectType, commandData.ObjectId);
                        if (getBOResponse.status == "Success")
                            responseJson.obj = getBOResponse.obj;

                    }
                    catch (Exception ex)
                    {
                        // Any exception, including one from the read-back, is turned into an
                        // "Error" response and logged; nothing is rethrown to the caller.
                        responseJson.status = "Error";
                        responseJson.exceptionReason = ex.Message;
                        // Context is known to be non-null here because of the guard above.
                        _logger.LogError(errorCode: "APP-ODA-04850", subSystemID: SubSystemID.AMS_000, loggingContext: new LoggingContext(Context.ApplicationID()), exception: ex,
                            message: "UpdateBusinessObjectHelper- Exception found at UpdateBusinessObject");
                    }
                }
            }
            return responseJson;
        }

        /// <summary>
        /// Get relationship link field name
        /// </summary>
        /// <param name="relationName"> </param>
        /// <param name="objectId"> </param>
        /// <param name="sessionContext"> </param>
        /// <returns></returns>
        public static IDictionary<string, string> GetLinkFeildNameByRelation(string relationName, string objectId, ISessionContext sessionContext)
        {

            // Returns an empty dictionary when the table has no metadata or no relationship has
            // the given designer name.
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            // Normalises the name before the metadata lookup.
            string objectIdString = ObjectDSPMetadataProvider.FixTableName(objectId);
            var tableMetaData = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(objectIdString, sessionContext);
            if (tableMetaData != null)
            {
                // The loop does not stop at a match; if a second relationship had the same
                // designer name, Add would throw because the three keys already exist.
                foreach (var relationship in tableMetaData.Relationships)
                {
                    if (relationName.Equals(relationship.Value?.DesignerName))
                    {
                        // The keys are added even when ForeignKey is missing, in which case their
                        // values are null.
                        dictionary.Add("FKCategoryField", relationship.Value?.ForeignKey?.FKCategoryField);
                        dictionary.Add("FKField", relationship.Value?.ForeignKey?.FKField);
                        dictionary.Add("PKField", relationship.Value?.ForeignKey?.PKField);
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Get relationship link field name
        /// </summary>
        /// <param name="relationName"> </param>
        /// <param name="objectId"> </param>
        /// <param name="sessionContext"> </param>
        /// <returns></returns>
        public static IDictionary<string, string> GetLinkFeildNameByRelationId(string relationName, string objectId, ISessionContext sessionContext)
        {

            // Same lookup as GetLinkFeildNameByRelation, except that it stops at the first match
            // and leaves out one-to-many relationships.
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            string objectIdString = ObjectDSPMetadataProvider.FixTableName(objectId);
            var tableMetaData = DataLayer.Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(objectIdString, sessionContext);
            if (tableMetaData != null)
            {
                foreach (var relationship in tableMetaData.Relationships)
                {
                    if (relationName.Equals(relationship.Value?.DesignerName))
                    {
                        // A one-to-many match ends the search with an empty dictionary rather than
                        // looking further.
                        if (relationship.Value?.Implementation == MetaDataDefinition.Revisions.R1.RelationshipImplementation.OneToMany)
                        {
                            break;
                        }

                        dictionary.Add("FKCategoryField", relationship.Value?.ForeignKey?.FKCategoryField);
                        dictionary.Add("FKField", relationship.Value?.ForeignKey?.FKField);
                        dictionary.Add("PKField", relationship.Value?.ForeignKey?.PKField);
                        // Stops at the first matching relationship, so repeated designer names
                        // cannot cause a duplicate-key Add.
                        break;
                    }
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Returns the state of the tenant feature whose name matches the EnableRALocalisation app
        /// setting, ignoring case, and "unavailable" when nothing matches or the setting is absent.
        /// </summary>
        public CentralConfig.Contract.TenantFeatureState FeatureState(string tenantId)
        {
            foreach (var featureForTenant in _configService.GetTenantFeatures(tenantId))
            {
                // The setting is read again for each feature; a missing setting makes every
                // comparison fail.
                string enableRALocalisation = ConfigurationManager.AppSettings["EnableRALocalisation"]?.ToString();
                if (enableRALocalisation != null && featureForTenant.FeatureName.ToLower() == enableRALocalisation.ToLower())
                {
                    return featureForTenant.state;
                }
            }
            return CentralConfig.Contract.TenantFeatureState.unavailable;
        }

        /// <summary>
        /// Parse ODT date into C# standard date
        /// </summary>
        /// <param name="value"> </param>
        /// <returns></returns>
        public static string ParseDate(string value)
        {
            // This starting value is always overwritten by the TryParseExact calls below.
            DateTime dateTime = DateTime.Now;
            // A null input is returned as null.
            if (value == null)
            {
                return value;
            }
            // Turns "p.m." into "pm" so that, once uppercased, it can match the tt designator.
            // Example: "05/03/2024 10:15:00 p.m." becomes "05/03/2024 10:15:00 pm". Every dot in
            // the string is removed, not only those in the designator.
            if (value.Contains("a.m.") || value.Contains("p.m."))
            {
                value = value.Replace(".", "");
            }
            // The formats are tried in order with a null provider (the current culture), and the
            // first match wins. Day-first patterns come before "M/dd/yyyy", so "03/04/2024
            // 10:00:00" is read as 3 April.
            if (DateTime.TryParseExact(value.ToUpper(), "dd/MM/yyyy HH:mm:ss", null, DateTimeStyles.None, out dateTime) ||
                                  DateTime.TryParseExact(value.ToUpper(), "dd/M/yyyy HH:mm:ss", null, DateTimeStyles.None, out dateTime) ||
                                  DateTime.TryParseExact(value.ToUpper(), "dd.MM.yyyy HH:mm:ss", null, DateTimeStyles.None, out dateTime) ||
                                  DateTime.TryParseExact(value.ToUpper(), "yyyy/MM/dd HH:mm:ss", null, DateTimeStyles.None, out dateTime) ||
                                  DateTime.TryParseExact(value.ToUpper(), "dd.M.yyyy HH:mm:ss", null, DateTimeStyles.None, out dateTime) ||
                                  DateTime.TryParseExact(value.ToUpper(), "dd.M.yyyy hh:mm:ss tt", null, DateTimeStyles.None, out dateTime) ||
                                  DateTime.TryParseExact(value.ToUpper(), "dd-MM-yyyy HH:mm:ss", null, DateTimeStyles.None, out dateTime) ||
                                 DateTime.TryParseExact(value.ToUpper(), "dd-MM-yyyy hh:mm:ss tt", null, DateTimeStyles.None, out dateTime) ||
                                  DateTime.TryParseExact(value.ToUpper(), "yyyy-MM-dd HH:mm:ss tt", null, DateTimeStyles.None, out dateTime) ||
                                  DateTime.TryParseExact(value.ToUpper(), "yyyy-MM-dd hh:mm:ss tt", null, DateTimeStyles.None, out dateTime) ||
                                  DateTime.TryParseExact(value.ToUpper(), "yyyy-MM-dd H:mm:ss tt", null, DateTimeStyles.None, out dateTime) ||
                                  DateTime.TryParseExact(value.ToUpper(), "yyyy-MM-dd h:mm:ss tt", null, DateTimeStyles.None, out dateTime) ||
                                  DateTime.TryParseExact(value.ToUpper(), "dd/MM/yyyy HH:mm:ss tt", null, DateTimeStyles.None, out dateTime) ||
                                  DateTime.TryParseExact(value.ToUpper(), "dd/MM/yyyy hh:mm:ss tt", null, DateTimeStyles.None, out dateTime) ||
                                 DateTime.TryParseExact(value.ToUpper(), "dd/MM/yyyy H:mm:ss tt", null, DateTimeStyles.None, out dateTime) ||
                                 DateTime.TryParseExact(value.ToUpper(), "dd/MM/yyyy h:mm:ss tt", null, DateTimeStyles.None, out dateTime) ||
                                 DateTime.TryParseExact(value.ToUpper(), "M/dd/yyyy H:mm:ss tt", null, DateTimeStyles.None, out dateTime) ||
                                 DateTime.TryParseExact(value.ToUpper(), "M/dd/yyyy h:mm:ss tt", null, DateTimeStyles.None, out dateTime) ||
                                 DateTime.TryParseExact(value.ToUpper(), "dd/M/yyyy H:mm:ss", null, DateTimeStyles.None, out dateTime) ||
                                 DateTime.TryParseExact(value.ToUpper(), "dd/M/yyyy H:mm:ss tt", null, DateTimeStyles.None, out dateTime) ||
                                 DateTime.TryParseExact(value.ToUpper(), "dd/M/yyyy h:mm:ss tt", null, DateTimeStyles.None, out dateTime) ||
                                 DateTime.TryParseExact(value.ToUpper(), "yyyy/M/dd HH:mm:ss", null, DateTimeStyles.None, out dateTime) ||
                                  DateTime.TryParseExact(value.ToUpper(), "dd-M-yyyy HH:mm:ss", null, DateTimeStyles.None, out dateTime)

                                 )
            {
                // Re-emits a parsed value month-first in 12-hour form; the example above gives
                // "04/03/2024 10:00:00 AM" under a culture with AM/PM designators. Text that
                // matches no format is returned unchanged.
                return dateTime.ToString("MM/dd/yyyy hh:mm:ss tt");
            }
            else return value;
        }
    }
}
