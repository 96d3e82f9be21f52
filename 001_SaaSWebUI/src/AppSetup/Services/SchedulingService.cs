/*
 * Script-callable web service that passes schedule validation lookups and schedule saves straight
 * to a SchedulingServiceImpl. That implementation is created on first use and kept for the
 * lifetime of the instance. Both web methods turn off session state and return the
 * implementation's result unchanged.
 */
using DataLayer;
using SaaS.Shared;
using SaaS.WebUI.Context;
using SaaS.WebUI.Services;
using System.Web;
using System.Web.Services;

namespace SaaS.WebUI.AppSetup.Services
{
    /// <summary>
    /// Summary description for SchedulingService
    /// </summary>
    [WebService(Namespace = "SaaS.WebUI.AppSetup.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class SchedulingService : AppWebService
    {
        public SchedulingService() : base() { }

        public SchedulingService(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) { }

        private ISchedulingService m_service;

        /// <summary>
        /// Creates the implementation the first time either web method needs it.
        /// </summary>
        private ISchedulingService Service
        {
            get
            {
                if (this.m_service == null)
                {
                    this.m_service = new SchedulingServiceImpl();
                }
                return this.m_service;
            }
        }

        [WebMethod(Description = "returns validation data for schedule type)", EnableSession = false)]
        public SerializableDictionary<string, ValidationListClientDataContainer> GetValidationData(string scheduleEntryType)
        {
            // The implementation decides what a null or unrecognised scheduleEntryType returns; no
            // check happens here.
            return Service.GetValidationData(scheduleEntryType);

        }

        [WebMethod(Description = "saves the new schedule)", EnableSession = false)]
        public ScheduleEntryResult Save(ScheduleEntry data)
        {
           // No validation is done here, so the ScheduleEntryResult from the implementation is
           // exactly what the client receives.
           return Service.Save(data);
        }
    }
}
