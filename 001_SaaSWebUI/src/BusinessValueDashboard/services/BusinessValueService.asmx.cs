/*
 * Exposes the business value dashboard operations as script-callable web methods for the browser.
 * Each method first calls SessionAssert and then hands the request's SessionContext, with the
 * caller's arguments, to BVDController, which does the work. Every method sets EnableSession to
 * false, so ASP.NET session state is not loaded.
 */
using HEAT.ServiceCatalog.Internal;
using JsonReadWrite;
using SaaS.WebUI.Services;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Web.Services;

namespace SaaS.WebUI.BusinessValueDashboard.services
{
    [System.Web.Script.Services.ScriptService]
    public class BusinessValueService : AppWebService
    {
        public BusinessValueService() { }

        /// <summary>
        /// Passes the given HttpContext to the AppWebService base, as an alternative to the
        /// parameterless constructor.
        /// </summary>
        public BusinessValueService(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) { }

        [WebMethod(EnableSession = false)]
        public List<BVDReportTypeItem> GetReports()
        {
            SessionAssert();

            return BVDController.GetReports(SessionContext);
        }

        [WebMethod(EnableSession = false)]
        public List<BVDParameterItemWithSampleValues> GetConfiguration(string reportId)
        {
            SessionAssert();

            return BVDController.GetConfiguration(reportId, SessionContext);
        }

        [WebMethod(EnableSession = false)]
        public List<BVDCalculationTypeItem> GetCalculationTypes()
        {
            SessionAssert();

            return BVDController.GetCalculationTypes(SessionContext);
        }

        [WebMethod(EnableSession = false)]
        public List<string[]> GetAvailableFunctions()
        {
            SessionAssert();

            return BVDController.GetAvailableFunctions(SessionContext);
        }

        [WebMethod(EnableSession = false)]
        public List<BVDDisplayFormatItem> GetDisplayFormats()
        {
            SessionAssert();

            return BVDController.GetDisplayFormats(SessionContext);
        }

        [WebMethod(EnableSession = false)]
        public string SaveConfiguration(string reportId, string reportName, string reportSettings,
            List<BVDParameterItemWithSampleValues> configItems)
        {
            SessionAssert();

            return BVDController.SaveConfiguration(reportId, reportName, reportSettings, configItems, SessionContext);
        }

        [WebMethod(EnableSession = false)]
        public bool DeleteConfiguration(string reportId)
        {
            SessionAssert();

            return BVDController.DeleteConfiguration(reportId, SessionContext);
        }

        [WebMethod(EnableSession = false)]
        public bool DeleteParameters(string reportId, List<BVDParameterItemWithSampleValues> deletedItems)
        {
            SessionAssert();

            return BVDController.DeleteParameters(reportId, deletedItems, SessionContext);
        }

        /// <summary>
        /// Passes configItems exactly as sent, with no fallback to the saved configuration, unlike
        /// CalculateAndSaveData.
        /// </summary>
        [WebMethod(EnableSession = false)]
        public BVDReportData CalculateAndGetData(string reportId, DateTime startDate, DateTime endDate,
            List<BVDParameterItemWithSampleValues> configItems)
        {
            SessionAssert();

            return BVDController.CalculateAndGetData(reportId, startDate, endDate, configItems, SessionContext);
        }

        [WebMethod(EnableSession = false)]
        public bool CalculateAndSaveData(string reportId, DateTime startDate, DateTime endDate,
            List<BVDParameterItemWithSampleValues> configItems, bool isBaselineChange)
        {
            SessionAssert();

            // When the client sends no items, the saved configuration for the report is loaded
            // through GetConfiguration, which repeats the session check.
            if (configItems == null)
            {
                configItems = GetConfiguration(reportId);
            }

            // The method returns whatever bool CalculateAndSaveDataAsync gives back.
            return BVDController.CalculateAndSaveDataAsync(reportId, startDate, endDate, configItems, SessionContext,
                isBaselineChange);
        }

        [WebMethod(EnableSession = false)]
        public string UpdateReport(string reportId, string reportName, string reportSettings)
        {
            SessionAssert();

            // Opens its own connection, which the using block disposes once SaveReport returns. A
            // new SaveResponseErrors instance is passed in and is not read here afterwards.
            using (var c = new DataLayer.Connection(SessionContext))
            {
                return BVDController.SaveReport(reportId, reportName, reportSettings, SessionContext, c,
                    new DataLayer.SaveResponseErrors());
            }
        }
    }
}
