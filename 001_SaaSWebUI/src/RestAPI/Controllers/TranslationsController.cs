/*
 * These endpoints return localized strings for a language as Records. Get loads every translation
 * string inside a data connection. It appends picklist strings when the PickListExportImport
 * feature exists but is not On, and maps every row to a Record marked "Published".
 * GetPickListString and GetBOStrings pass their arguments straight to LocalizationController and
 * return the records sorted by lastModifiedOn. Only Get updates the tenant request counter and
 * pushes success telemetry. Failures push 500 telemetry, are logged and return ISM_5000.
 */
using SaaS.WebUI.RestAPI.Handlers;
using SaaS.WebUI.RestAPI.Interfaces;
using ServiceManager.Logging.Counters;
using DataLayer.Features;
using SaaS.WebUI.RestAPI.Model;
using SaaS.WebUI.RestAPI.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using ServiceManager.Logging;
using Autofac;
using SaaS.WebUI.RestAPI.Container;

namespace SaaS.WebUI.RestAPI.Controllers
{
    [RoutePrefix("api/rest/Translations")]

    public class TranslationsController : ApiController
    {
        private readonly LogAccess _logAccess = new LogAccess();

        /// <summary>
        /// This initializer uses the static container declared below. Static fields are initialized
        /// before any instance exists, so the order in the source does not matter.
        /// </summary>
        public IApiTelemetry apiTelemetry = container.Resolve<IApiTelemetry>();
        private static IContainer container = IoCBuilder.GetContainer();

        /// <summary>
        /// The same name labels the tenant counter and every telemetry event in this controller.
        /// </summary>
        private static readonly string LocalizationTranslations = "Translations";

        #region Get
        /// <summary>
        /// Get active translations by the language code
        /// </summary>
        /// <param name="languageCode"> parameter for which translations are required </param>
        [HttpGet]
        public IHttpActionResult Get(string languageCode)
        {
            List<StringsGridRow> stringsGridRows = new List<StringsGridRow>();
            var sessionContext = (DataLayer.ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                // The count is added before any data is loaded, so requests that later fail are
                // still counted.
                Logging.Counters.RollupTenantCounter.AddCount(sessionContext.ApplicationID(), TenantCounterObject.APIRequests, LocalizationTranslations, 1);
                // The connection stays open while the strings and picklist strings are read. It is
                // disposed when the block exits, including through the return inside it.
                using (new DataLayer.Connection(sessionContext))
                {
                    stringsGridRows = StringCollector.GetAllStringsGridData(languageCode, sessionContext, false);
                    //Adding this for Picklist changes because Metacompositon was not able to view this strings
                    var picklistFlag = DataLayer.Features.FeatureFactory.Instance.NewService(sessionContext).AllFeatures().Where(flag => flag.Key == "PickListExportImport").Any();
                    // Picklist strings are added only when the flag key exists and its state is
                    // not On. For example, a flag in state Off appends them, while a flag that is
                    // On, or no flag at all, leaves the list unchanged.
                    if (picklistFlag)
                    {
                        // FirstOrDefault cannot fall back to 0 here, because the Any check above
                        // already proved a matching flag exists.
                        var featureState = Convert.ToInt32(DataLayer.Features.FeatureFactory.Instance.NewService(sessionContext).AllFeatures().Where(flag => flag.Key == "PickListExportImport").Select(m => (int)m.State).FirstOrDefault());
                        if (featureState != (int)DataLayer.Features.FeatureState.On)
                        {
                            List<StringsGridRow> pickListWhenFeatureOff = LocalizationController.GetAllPickListLocalizedStrings(languageCode, sessionContext, false);
                            stringsGridRows.AddRange(pickListWhenFeatureOff);
                        }
                    }
                    // Success telemetry is pushed before the rows are mapped into records.
                    apiTelemetry.PushServerEvent(sessionContext, LocalizationTranslations, HttpMethod.Get.ToString(), HttpStatusCode.OK);
                    List<Records> res = new List<Records>();
                    foreach (StringsGridRow row in stringsGridRows)
                    {
                        // Every row gets an empty string for the sixth argument and the literal
                        // "Published" status, whatever its source.
                        res.Add(new Records(row.objectType, row.targetName, row.propertyDisplayName, row.from, row.to, "", "Published"));
                    }
                    return Ok(res);
                }
            }
            catch (Exception exception)
            {
                // The failure path reports 500 telemetry before logging and returning the generic
                // ISM_5000 response.
                apiTelemetry.PushServerEvent(sessionContext, LocalizationTranslations, HttpMethod.Get.ToString(), HttpStatusCode.InternalServerError);
                this._logAccess.LogError("APP-ODA-05300", SubSystemID.ODATA_SERVICE, new LoggingContext(sessionContext.ApplicationID()), exception, "AttachmentController - Exception found at Get attachment by ID");
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }
        #endregion
        [HttpGet]
        [Route("PickListString/{languageCode}")]
        public IHttpActionResult GetPickListString(string languageCode)
        {
            List<Records> stringsGridRows = new List<Records>();
            var sessionContext = (DataLayer.ISessionContext)Request.Properties[ContextConst.SessionContext];
            try
            {
                List<Records> pickListWhenFeatureOn = LocalizationController.GetAllPickListLocalizedRecords(languageCode, sessionContext, false);
                stringsGridRows.AddRange(pickListWhenFeatureOn);
                // OrderBy is deferred, so the ascending sort on lastModifiedOn runs when the
                // response is serialized, after this method has returned.
                return Ok(stringsGridRows.OrderBy(x => x.lastModifiedOn));
            }
            catch (Exception exception)
            {
                apiTelemetry.PushServerEvent(sessionContext, LocalizationTranslations, HttpMethod.Get.ToString(), HttpStatusCode.InternalServerError);
                this._logAccess.LogError("APP-ODA-05300", SubSystemID.ODATA_SERVICE, new LoggingContext(sessionContext.ApplicationID()), exception, "AttachmentController - Exception found at Get attachment by ID");
                return new CustomExceptionHandler("ISM_5000").response;
            }
        }

        /// <summary>
        /// The JSON request body binds to these lower-case property names.
        /// </summary>
        public class TranslationFilterModel
        {
            public string[] objects { get; set; }
            public string[] objectType { get; set; }
            public string toLanguage { get; set; }
        }

        [HttpPost]
        [Route("GetBOStrings")]
        public IHttpActionResult GetBOStrings([FromBody] TranslationFilterModel data)
        {
            var sessionContext = (DataLayer.ISessionContext)Request.Properties[ContextConst.SessionContext];
            // The language goes first, then the object names and object types. This action has no
            // try block, so exceptions are left to the framework's own handling.
            List<Records> stringsGridRows = LocalizationController.GetSBOStringsData(data.toLanguage, sessionContext, false, data.objects,data.objectType);

            return Ok(stringsGridRows.OrderBy(x => x.lastModifiedOn));
        }
    }
}
