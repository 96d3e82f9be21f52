/*
 * Sends ticket subjects to a classification model over HTTP and reads per-form field mappings for
 * ticket classification from layout metadata. CallNeuronsAPI gets the model endpoint URL from a
 * tenant-scoped cache entry, with ModelAPIURLBuilder passed as the builder for that entry. It then
 * asks that endpoint for an inference endpoint, caches the answer per tenant, posts the subject to
 * it and returns the JSON array reply. GetTCConfig keeps, per tenant and layout, a cached
 * dictionary from form name to field-mapping tokens and calls GetTCConfigFromDB only for forms it
 * does not yet hold. The service and category list methods pass the session straight to the data
 * layer.
 */
using Autofac;
using CentralConfig.Contract;
using DataLayer;
using System;
using System.IO;
using System.Web;
using System.Net;
using System.Linq;
using System.Text;
using System.Configuration;
using HEAT.Cache;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.Services;
using ServiceManager.EDM.Helper;
using ServiceManager.EDM.Interfaces;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using MetaDataDefinition.Revisions.R1;
using Autofac.Core;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using JsonReadWrite;
using MetaDataDefinition;
using static DataLayer.Meta;
using SaaS.WebUI.RestAPI.Resources;
using SaaS.WebUI.RestAPI.Container;
using Writable = MetaDataDefinition.Revisions.R1.Writable;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class TicketClassificationHelper : ITicketClassificationHelper
    {
        /// <summary>
        /// Resolved from the static container each time an instance is created. Static fields are
        /// set before any instance field initialiser runs, so container already holds a value even
        /// though it is declared further down.
        /// </summary>
        public IFormMetaDataHelper _metadatahelper = container.Resolve<IFormMetaDataHelper>();

        /// <summary>
        /// Per-instance cache used only by GetTCConfig to hold the per-layout dictionaries of field
        /// mappings.
        /// </summary>
        private IHeatCacheExtension cacheExtension = new CacheHelper();
        /// <summary>
        /// Static, so it is shared by every instance. GetOrAdd hands back the same object for
        /// repeated calls with the same application ID and creates one only the first time that ID
        /// is seen.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> tenantSyncObject = new ConcurrentDictionary<string, object>();
        public static IContainer container = IoCBuilder.GetContainer();
        private LogAccess _logAccess = new LogAccess();

        #region Constructor
        /// <summary>
        /// Has no body; every field is set by its initialiser.
        /// </summary>
        public TicketClassificationHelper()
        {
        }
        #endregion Constructor

        #region Method

        /// <summary>
        /// This method reads the inference endpoint from the model endpoint.
        /// </summary>
        /// <param name="token">Authentication Key</param>
        /// <param name="modelEP">Model EndPoint URL</param>
        /// <param name="sessionContext">ISessionContext</param>
        /// <returns>string</returns>
        private string GetInferenceEndPointFromModelEP(string token, string modelEP, ISessionContext sessionContext)
        {
            // Stays empty when the reply is a success code other than 200; callers treat an empty
            // value as a missing endpoint.
            string inferenceEP = string.Empty;
            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.CreateHttp(modelEP);

            httpWebRequest.PreAuthenticate = true;
            httpWebRequest.Headers.Add("Authorization", "Bearer " + token);
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "GET";

            // GetResponse throws WebException for error status codes. This call is outside the try
            // block in CallNeuronsAPI, so such a failure leaves CallNeuronsAPI as a WebException
            // rather than one of its ISM codes.
            using (HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            if (httpResponse.StatusCode == HttpStatusCode.OK)
            {
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream(), new UTF8Encoding()))
                {
                    var result = JToken.Parse(streamReader.ReadToEnd());
                    // A reply without an inference_endpoint property makes the indexer return
                    // null, and ToString then throws.
                    inferenceEP = result["inference_endpoint"].ToString();
                }
            }

            return inferenceEP;

        }

        /// <summary>
        /// This method gets web service URL from the ticketclassificationconfig table.
        /// </summary>
        /// <returns>string</returns>
        private string GetModelAPIURL()
        {
            // Returns null both when no configuration exists and when it has no model API URL.
            TicketClassificationConfiguration result = ServiceFactory.GetService<IConfigServiceAPI>().GetTicketClassificationConfiguration();
            if (result != null && result.ModelAPIURL != null)
            {                
                    return result.ModelAPIURL;                
            }
            return null;
        }

        /// <summary>
        /// This method calls the Neurons API Web service.
        /// </summary>
        /// <param name="token">Authentication Key</param>
        /// <param name="subject">Subject</param>
        /// <param name="sessionContext">ISessionContext</param>
        /// <returns>Json Array</returns>
        public JArray CallNeuronsAPI(string token, string subject, ISessionContext sessionContext)
        {
            // A null or empty token, or a null session, skips every request and ends at the final
            // return null.
            if (!string.IsNullOrEmpty(token))
            {
                if (sessionContext != null)
                {                    
                    string applicationID = sessionContext.ApplicationID();                    
                    // The key combines the ticket classification item type, the tenant's
                    // application ID and a fixed name, so each tenant has its own cached model
                    // endpoint.
                    var modelAPIURLCachedItemKey = new HeatCacheKey(HeatCacheItemType.TicketClassification, applicationID, "ModelEPKey");
                    var modelAPIURLObjectSyncLock = tenantSyncObject.GetOrAdd(applicationID, (k) =>
                    {
                        return new object();
                    });
                    // Convert.ToInt32 gives 0 when the setting is absent and throws
                    // FormatException when it is not a number.
                    int jwtExpiration = Convert.ToInt32(ConfigurationManager.AppSettings["LoginAppJWTExpiration"]);
                    string modelEP = HeatCacheController.Cache.GetValue<string>(
                       modelAPIURLCachedItemKey,
                       new ModelAPIURLBuilder());

                    if (!string.IsNullOrEmpty(modelEP))
                    {
                        var inferenceEndPointKey = new HeatCacheKey(HeatCacheItemType.TicketClassification,
                                sessionContext.ApplicationID(), "InferenceEP");
                        // This lookup passes no builder. On a miss the endpoint is fetched once
                        // from the model endpoint and inserted with the default cache
                        // configuration. Later calls for the same tenant reuse it without
                        // contacting the model endpoint. An empty fetch result is inserted as well
                        // and is handled by the empty-endpoint branch below.
                        string inferenceEP = HeatCacheController.Cache.GetValue<string>(inferenceEndPointKey);
                        if (string.IsNullOrEmpty(inferenceEP))
                        {
                            string inferenceEPURL = GetInferenceEndPointFromModelEP(token, modelEP, sessionContext);
                            HeatCacheController.Cache.Insert<string>(inferenceEndPointKey, inferenceEPURL, new HEAT.Cache.Configuration.DefaultCacheConfiguration());
                            inferenceEP = inferenceEPURL;                            
                        }
                        var tenantSyncObject2 = tenantSyncObject.GetOrAdd(sessionContext.ApplicationID(), (k) =>
                        {
                            return new object();
                        });

                        if (!string.IsNullOrEmpty(inferenceEP))
                        {
                            // The POST body is a JSON array holding one object. For example, the
                            // subject "Printer jam" is sent as [{"Subject":"Printer jam"}].
                            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.CreateHttp(inferenceEP);

                            httpWebRequest.PreAuthenticate = true;
                            httpWebRequest.Headers.Add("Authorization", "Bearer " + token);
                            httpWebRequest.ContentType = "application/json";
                            httpWebRequest.Method = "POST";

                            // The request stream is opened and written before the try block, so a
                            // failure to connect here is not turned into an ISM error code.
                            using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                            {
                                var objTest = new Dictionary<string, string>();
                                objTest.Add("Subject", subject);
                                string json = "[" + JsonConvert.SerializeObject(objTest) + "]";
                                streamWriter.Write(json);
                            }
                            try
                            {
                                // Only a 200 reply returns data. Any other success code leaves the
                                // try block and ends at the final return null.
                                using (HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                                if (httpResponse.StatusCode == HttpStatusCode.OK)
                                {
                                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream(), new UTF8Encoding()))
                                    {
                                        return JsonConvert.DeserializeObject<JArray>(streamReader.ReadToEnd());
                                    }
                                }
                            }
                            catch (WebException ex)
                            {
                                // Response is null when no HTTP reply arrived, for example on a
                                // connection failure. webStatusCode is then null and only the role
                                // decides the outcome.
                                HttpWebResponse webResponse = (HttpWebResponse)ex.Response;
                                HttpStatusCode? webStatusCode = webResponse?.StatusCode;
                                webResponse?.Close();
                                RoleDataNameDisplayPair rolechk = SessionController.EnsureRoleIsAvailable(sessionContext.CurrentRole(), sessionContext);
                                // For example, a 400 under the classic UI throws ISM_4000. Any
                                // error under the new UI is only logged, and the method returns
                                // null. A 500 or a missing response under the classic UI throws
                                // ISM_4004.
                                if (webStatusCode == HttpStatusCode.BadRequest && !rolechk.EnableNewUI)
                                {
                                    _logAccess.LogError("APP-ModelEP-0001", SubSystemID.TicketClassification, new LoggingContext(sessionContext.ApplicationID()), "TicketClassificationHelper - Unable to retrieve recommendations", null);
                                    throw new CustomExceptionHandler("ISM_4000", new[] { "Information entered does not meet the valid input criteria set for this field. Please enter the correct details and try again. Refer Online Help for more information." });
                                }
                                else if (rolechk.EnableNewUI)
                                {
                                    _logAccess.LogError("APP-ModelEP-0001", SubSystemID.TicketClassification, new LoggingContext(sessionContext.ApplicationID()), "TicketClassificationHelper - Unable to retrieve recommendations", null);
                                }
                                else
                                {
                                    _logAccess.LogError("APP-ModelEP-0001", SubSystemID.TicketClassification, new LoggingContext(sessionContext.ApplicationID()), "TicketClassificationHelper - Unable to retrieve recommendations", null);
                                    throw new CustomExceptionHandler("ISM_4004", new[] { "Connection failed. URL links for Ticket Classification are not configured correctly. Please contact your System Administrator" });
                                }
                            }
                        }
                        else
                        {
                            // The empty endpoint is removed from the cache before the
                            // configuration error is raised.
                            HeatCacheController.Cache.Delete(inferenceEndPointKey);
                            throw new CustomExceptionHandler("ISM_4004", new[] { "Connection failed. URL links for Ticket Classification are not configured correctly. Please contact your System Administrator" });
                        }
                        
                    }
                    else
                    {
                        // Removes the cached model endpoint so that an empty value is not kept
                        // under this key.
                        HeatCacheController.Cache.Delete(modelAPIURLCachedItemKey);
                        throw new CustomExceptionHandler("ISM_4004", new[] { "Connection failed. URL links for Ticket Classification are not configured correctly. Please contact your System Administrator" });
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Get TicketClassificationConfigDef from cache by calling gettcconfigfromdb
        /// </summary>
        /// <param name="layoutName">Form layout name</param>
        /// <param name="formName">Name of the form to query TC config for</param>
        /// <param name="sessionContext"></param>
        /// <returns></returns>
        public List<JToken> GetTCConfig(string layoutName, string formName, ISessionContext sessionContext)
        {
            // The key joins the parts with no separator. For example, application "app1" and
            // layout "Incident" give "app1IncidentTCConfig".
            string cacheExtensionKey = sessionContext.ApplicationID() + layoutName + "TCConfig";
            Dictionary<string, List<JToken>> formFieldMapDefs;
            List<JToken> fieldMapDefs;

            // A hit needs a cached dictionary that holds the form name, with a null form name
            // stored under the empty string. A stored null list counts as a hit and is returned as
            // it is.
            if (cacheExtension.TryGetValue<Dictionary<string, List<JToken>>>(cacheExtensionKey, out formFieldMapDefs) && formFieldMapDefs != null && formFieldMapDefs.TryGetValue(formName ?? string.Empty, out fieldMapDefs))
            {
                return fieldMapDefs;
            }
            else
            {
                fieldMapDefs = GetTCConfigFromDB(layoutName, formName, sessionContext);

                // A new dictionary is built from the cached one and inserted whole. The instance
                // other callers may already hold is never changed in place.
                formFieldMapDefs = formFieldMapDefs == null ? new Dictionary<string, List<JToken>>() : new Dictionary<string, List<JToken>>(formFieldMapDefs);
                formFieldMapDefs[formName ?? string.Empty] = fieldMapDefs;
                cacheExtension.Insert(cacheExtensionKey, formFieldMapDefs);
                return fieldMapDefs;
            }
        }

        /// <summary>
        /// Retrieving TicketClassificationConfigDef from layout config.
        /// </summary>
        /// <param name="layoutName">Form layout name.</param>
        /// <param name="formName">Name of the form to query TC config for.</param>
        /// <param name="sessionContext"></param>
        /// <returns>Returns value of list of JToken this will map fields to be used for auto classification</returns>
        public virtual List<JToken> GetTCConfigFromDB(string layoutName, string formName, ISessionContext sessionContext)
        {
            List<JToken> fieldMap = new List<JToken>();
            try
            {
                LayoutMetaData layoutData = Writable.Get<LayoutMetaData>(layoutName, sessionContext);
                // Null checks at each step mean a missing layout or views give null here instead
                // of throwing.
                var ticketClassificationViewData = (layoutData?.Views?.Where(t => t is FormViewMetaData))?.Cast<FormViewMetaData>();
                var uxViewData = ticketClassificationViewData?.Where(n => n.MainFormName.Equals(formName)).ToList();

                // When uxViewData is null, the comparison with 0 is false and the fallback is
                // skipped. When no view has the form as its main form, views are matched whose
                // child panels list the form among their main forms.
                if (uxViewData?.Count() == 0)
                    uxViewData = ticketClassificationViewData?.Where(n => n.ChildPanels.Any(cp => cp.MainForms.Any(mf => mf.Value.Equals(formName)))).ToList();

                //Ideally should have one form.
                string tcConfigDef = uxViewData?.Select(f => f.TicketClassificationConfigDef).FirstOrDefault();
                // The definition is JSON. For example, {"FieldMapDefs":[{...},{...}]} yields a
                // list of two tokens. A definition without FieldMapDefs yields null rather than an
                // empty list.
                if (!string.IsNullOrEmpty(tcConfigDef))
                {
                    var tcConfigDefTokens = JObjectCustomWrapper.Parse(tcConfigDef);
                    fieldMap = tcConfigDefTokens?.SelectToken("FieldMapDefs")?.ToList();
                }
            }
            catch (Exception ex)
            {
                // Every failure is logged with the original exception. The caller receives only
                // API_OBJM_0010 with the common message.
                _logAccess.LogError("APP0001", SubSystemID.TicketClassification, new LoggingContext(sessionContext.ApplicationID()), "Unable to classify ticket.", ex);
                throw new CustomExceptionHandler("API_OBJM_0010", new[] { CommonResources.IsmCommonErrorMessage });
            }
            return fieldMap;
        }

        /// <summary>
        /// Retrieves Service Names from the Ticket
        /// </summary>
        /// <returns>List of service names</returns>
        public List<string> getServiceList(ISessionContext sessionContext)
        {
            // Returns the data layer's list as it is; the empty list created first is replaced.
            List<string> serviceList = new List<string>();
            serviceList = DataAccess.GetServiceList(sessionContext);
            return serviceList;
        }

        /// <summary>
        /// Passes the session to the data layer and returns its category list unchanged.
        /// </summary>
        public List<string> getCategoryList(ISessionContext sessionContext)
        {
            List<string> categoryList = new List<string>();
            categoryList = DataAccess.GetCategoryList(sessionContext);
            return categoryList;
        }
        #endregion Method
    }
}
