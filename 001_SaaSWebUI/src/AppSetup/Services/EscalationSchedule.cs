/*
 * Script-callable web service that loads and saves escalation schedule settings, passing all
 * storage work to one IEscalationService created on first use. GetInitialEscalationData loads the
 * resolution and response escalations for the given parent ids. For each list it takes the field
 * name of the first non-default entry, falling back to Priority, and fetches validation values for
 * that field through GetFieldValidationList. It then writes quick action display names onto the
 * entries before returning everything in one anonymous object. The update, delete and hop-list web
 * methods hand their work straight to the same service instance.
 */
using DataLayer;
using Newtonsoft.Json;
using SaaS.Localization.Infrastructure.Controllers;
using SaaS.WebUI.Context;
using SaaS.WebUI.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;

namespace SaaS.WebUI.AppSetup.Services
{
    /// <summary>
    /// Summary description for EscalationSchedule
    /// </summary>
    [WebService(Namespace = "SaaS.WebUI.AppSetup.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class EscalationSchedule : AppWebService
    {
        /// <summary>
        /// Field used for validation lists when an escalation list has no non-default entry, which
        /// includes an empty list.
        /// </summary>
        private const string DefaultEscScheduleField = "Priority";

        public EscalationSchedule() : base() { }

        public EscalationSchedule(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) { }

        private IEscalationService m_service;

        /// <summary>
        /// Creates an EscalationService on first access and reuses it for every later call on this
        /// web service instance.
        /// </summary>
        private IEscalationService Service
        {
            get
            {
                if (this.m_service == null)
                {
                    this.m_service = new EscalationService();
                }
                return this.m_service;
            }
        }

        [WebMethod]
        public object GetInitialEscalationData(string parentResolutionEscId,string parentResponseEscId)
        {
            // ToList runs each query once, so the lists can be searched, combined and returned
            // without asking the service again.
            var resolution = GetEscalations(EscalationType.Resolution, parentResolutionEscId).ToList();
            var response = GetEscalations(EscalationType.Response, parentResponseEscId).ToList();
            var resolutionEnabledEscalation = resolution.FirstOrDefault(x => !x.IsDefaultEntry);
            // Example: if every resolution entry has IsDefaultEntry set,
            // resolutionEnabledEscalation is null and the resolution validation list is fetched
            // for Priority.
            var resolutionFieldName = resolutionEnabledEscalation != null ? resolutionEnabledEscalation.FieldName : DefaultEscScheduleField;
            var responseEnabledEscalation = response.FirstOrDefault(x => !x.IsDefaultEntry);
            var responseFieldName = responseEnabledEscalation !=  null ? responseEnabledEscalation.FieldName : DefaultEscScheduleField;
            var dictQuickActions = Service.GetQuickActionList();
            // Names are written onto the entry objects themselves, so the resolution and response
            // lists returned below carry them. Union only feeds both lists through one pass.
            PopulateQuickActionName(resolution.Union(response), dictQuickActions);

            return new
            {
                Resolution = resolution,
                Response = response,
                ResolutionValidationLists = GetFieldValidationList(resolutionFieldName),
                ResponseValidationLists = GetFieldValidationList(responseFieldName),
                AllValidatedFieldsList = Service.GetValidatedFieldList(),
                HopList = Service.GetHOPList(),
                DateTimeFields =Service.GetDateTimeFields()
            };
        }

        [WebMethod]
        public object GetHopList()
        {
            return new
            {
                HopList = Service.GetHOPList()
            };
        }

        [WebMethod]
        public object UpdateEscalationData(UpdatePackage<EscalationDetails> package)
        {
            // A null package is skipped, but the same empty object is returned, so the client gets
            // no signal that nothing was saved.
            if (package != null)
            {
                Service.UpdateEscalationData(package);
            }
            
            return new { };
        }

        [WebMethod]
        public IEnumerable<DisplayValueHolder> GetFieldValidationList(string fieldName)
        {
            List<DisplayValueHolder> lstFieldDropDownValues = new List<DisplayValueHolder>();
            // The session is built from the current System.Web request, not from the AspNetCore
            // context given to the constructor.
            SessionContext session = new SessionContext(ContextConverter.Convert(HttpContext.Current));
            Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>("Incident#", session, null);

            // Asks for the values of fieldName on the Incident# table with a "%" filter and no
            // condition. A null result leaves the returned list empty.
            ValidationListClientDataContainer fieldValues = ValidationListDataController.GetValidationListDataWithoutCondition("Incident#", fieldName, "%", string.Empty, session);
            if (fieldValues != null)
            {
                foreach (object[] row in fieldValues.Data)
                {
                    // The first and second cells of each row are passed to DisplayValueHolder, in
                    // that order.
                    lstFieldDropDownValues.Add(new DisplayValueHolder(row[0].ToString(), row[1].ToString()));
                }
            }

            return lstFieldDropDownValues;
        }

        [WebMethod]
        public object DeleteAllExceptions(string escalationTypeString, string parentEscId)
        {
            EscalationType escalationType = EscalationType.Resolution;
            // If parsing fails, TryParse sets escalationType to default(EscalationType), the
            // enum's zero value, and that replaces the Resolution assignment above. Enum parsing
            // here is case-sensitive and also accepts numeric strings.
            Enum.TryParse<EscalationType>(escalationTypeString, out escalationType);
            Service.DeleteAllExceptions(escalationType, parentEscId);
            return new { };
        }

        #region Private

        /// <summary>
        /// Populates Quick Action Name Property from Quick Action dictionary
        /// </summary>
        private void PopulateQuickActionName(IEnumerable<EscalationDetails> schedules, Dictionary<string, DisplayValueHolder> dictQuickActions)
        {
            foreach (var e in schedules)
            {
                // Each of the four action ids is looked up on its own, and an id missing from the
                // dictionary leaves that name empty.
                e.BreachActionName = GetQuickActionName(e.BreachActionId, dictQuickActions);
                e.L1ActionName = GetQuickActionName(e.L1ActionId, dictQuickActions);
                e.L2ActionName = GetQuickActionName(e.L2ActionId, dictQuickActions);
                e.L3ActionName = GetQuickActionName(e.L3ActionId, dictQuickActions);
            }
        }

        private string GetQuickActionName(string id, Dictionary<string, DisplayValueHolder> dictQuickActions)
        {
            string actionName = string.Empty;
            DisplayValueHolder quickAction = null;
            // A null id makes Dictionary.TryGetValue throw ArgumentNullException. An unknown id
            // returns string.Empty.
            if (dictQuickActions.TryGetValue(id, out quickAction))
            {
                actionName = quickAction.DisplayValue;
            }
            return actionName;
        }

        /// <summary>
        /// Routes both escalation lists in GetInitialEscalationData through the lazily created
        /// Service.
        /// </summary>
        private IEnumerable<EscalationDetails> GetEscalations(EscalationType escalationType,string parentEscId)
        {
            return Service.GetEscalations(escalationType,parentEscId);
        }

        #endregion
    }
}
