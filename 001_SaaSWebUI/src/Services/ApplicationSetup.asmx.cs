/*
 * Exposes the admin application-setup screens as script-callable ASMX web methods, most of which
 * pass the caller's SessionContext to a controller and return its result. Almost every method
 * first runs SessionRightsAssert, which checks the session and then admin rights. Three read
 * methods run only SessionAssert(500). Methods that change business rules also run
 * MetaDataChangeAssert, and several change operations call ChangeLogger.SetTxIdInSessionContext
 * before delegating. Generic load, save, deactivate and remove calls go through
 * ApplicationSetupGenericController, typed by item class. LoadIncidentEscalation,
 * GetCompanyInformation and RenameStandardChangeTemplate do part of their work here instead of in
 * a controller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using DataLayer;
using HEAT.SelfService.Controllers;
using HEAT.SelfService.Models.Locations;
using MetaDataDefinition.Revisions.R1;
using SaaS.WebUI.AdminUI.Controllers.ApplicationSetup;
using SaaS.WebUI.Context;
using SaaS.WebUI.QuickActions;

namespace SaaS.WebUI.Services
{
    /// <summary>
    /// The ScriptService attribute lets browser script call these WebMethods, with arguments and
    /// return values serialized as JSON. Anonymous objects returned by a method therefore reach the
    /// client as plain JSON objects keyed by their property names.
    /// </summary>
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [ScriptService]
    public class ApplicationSetup : AdminUiWebService
    {
        /// <summary>
        /// The parameterless constructor is the one the ASMX handler uses when it creates the
        /// service for a request.
        /// </summary>
        public ApplicationSetup()
        {
        }

        /// <summary>
        /// Hands an ASP.NET Core HttpContext to the base service, so the same methods can run when
        /// the class is hosted outside the classic ASMX pipeline.
        /// </summary>
        public ApplicationSetup(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
        }

        [WebMethod]
        public void SetCompletedPageStatus(string id)
        {
            // The guard runs before the controller call, so a request without a valid admin
            // session fails before any setup page is marked complete.
            SessionRightsAssert();
            ApplicationSetupController.PageCompleted(SessionContext, id);
        }

        [WebMethod]
        public void SetCompletedPageStatuses(string[] ids)
        {
            // Batch form of SetCompletedPageStatus. It runs the rights check once for the whole
            // ids array, then passes the array to the controller in a single call.
            SessionRightsAssert();
            ApplicationSetupController.PagesCompleted(SessionContext, ids);
        }

        [WebMethod]
        public IEnumerable<string> GetCompletedPages()
        {
            SessionRightsAssert();
            return ApplicationSetupController.LoadCompletedPages(SessionContext);
        }

        [WebMethod]
        public object GetSummaryContent(string pageId)
        {
            // Uses only SessionAssert(500), not SessionRightsAssert, so this read does not run
            // AdminRightsAssert. GetOrgUnits and GetOrgUnitsAndExistingSubscriptions follow the
            // same pattern.
            SessionAssert(500);
            return ApplicationSetupController.GetSummaryContent(SessionContext, pageId);
        }

        [WebMethod]
        public void FinishSetup()
        {
            SessionRightsAssert();
            ApplicationSetupController.FinishSetup(SessionContext);
        }

        [WebMethod]
        public void FinishSection(string sectionName)
        {
            SessionRightsAssert();
            // The section name comes before the context in this controller call, the reverse of
            // the argument order used by FinishSetup just above.
            ApplicationSetupController.FinishSection(sectionName, SessionContext);
        }

        //Services Provided Functionality
        [WebMethod]
        public IEnumerable<ServiceProvided> LoadServicesProvided()
        {
            SessionRightsAssert();
            // The type argument picks which list ApplicationSetupGenericController reads. The same
            // generic load, save and remove calls are reused below for teams, segmentation items,
            // service categories, change types and templates.
            return ApplicationSetupGenericController.GetListItems<ServiceProvided>(SessionContext);
        }

        [WebMethod]
        public ServiceProvided SaveServiceProvided(ServiceProvided item)
        {
            SessionRightsAssert();
            // SaveListItem infers its type from the item argument and returns the saved item,
            // which the client receives back.
            return ApplicationSetupGenericController.SaveListItem(SessionContext, item);
        }

        [WebMethod]
        public ServiceProvided DeactivateServiceProvided(string id)
        {
            SessionRightsAssert();
            // Deactivation goes through ApplicationSetupController rather than the generic
            // DeactivateListItem used for teams and segmentation entries.
            return ApplicationSetupController.DeactivateServiceProvided(id, SessionContext);
        }

        [WebMethod]
        public void RemoveServiceProvided(string id)
        {
            SessionRightsAssert();
            ApplicationSetupGenericController.RemoveListItem<ServiceProvided>(SessionContext, id);
        }

        //Lifecycle Status for Service Provisioning Functionality
        [WebMethod]
        public object LoadLifecycleData(string tableRef)
        {
            SessionRightsAssert();
            return ApplicationSetupController.LoadLifecycleData(tableRef, SessionContext);
        }

        //Email settings Context functionality
        [WebMethod]
        public void EnableBusinessRule(string ruleName, bool enable)
        {
            SessionRightsAssert();
            // The metadata-change check runs after the session and admin check and before the rule
            // is toggled. Both checks must pass before EnableBusinessRule is reached.
            MetaDataChangeAssert();
            ApplicationSetupController.EnableBusinessRule(ruleName, enable, SessionContext);
        }

        [WebMethod]
        public List<string[]> ListSpecificQuickActions(string objectType, string qaType, string[] exceptIds)
        {
            SessionRightsAssert();
            // Returns a list of string arrays. The exceptIds argument is passed through unchanged,
            // and its filtering is done entirely by QuickActionsController.
            return QuickActionsController.GetSpecificQuickActions(SessionContext, objectType, qaType, exceptIds);
        }

        [WebMethod]
        public List<string> ListQuickActionTypes(string objectType)
        {
            SessionRightsAssert();
            return QuickActionsController.GetExistingQuickActionTypesForBusinessRules(SessionContext, objectType);
        }

        [WebMethod]
        public object ChangeRuleAction(string tableRef, string oldRuleName, string status, string newActionId)
        {
            SessionRightsAssert();
            // The two checks run in the same order as in EnableBusinessRule: the session and admin
            // check first, then the metadata-change check.
            MetaDataChangeAssert();
            // SetTxIdInSessionContext runs before ChangeRuleAction, so whatever it places on
            // SessionContext is already present when the rule change is made. Moving this line
            // after the controller call would leave that change without it.
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            return ApplicationSetupController.ChangeRuleAction(this.SessionContext, tableRef, oldRuleName, status, newActionId);
        }

        [WebMethod]
        public string PreviewEmail(string id, string tableRef)
        {
            SessionRightsAssert();
            // The preview string comes back from the controller unchanged.
            var result = ApplicationSetupController.PreviewEmail(id, tableRef, this.SessionContext);
            return result;
        }

        //Company Information Functionality
        [WebMethod]
        public CompanyInformation GetCompanyInformation()
        {
            SessionRightsAssert();
            // The controller result is modified below before it is returned, so the object the
            // client receives is not exactly what the controller produced.
            CompanyInformation companyInformation = CompanyInformationController.GetCompanyInformation(SessionContext);
            // HoursOfOperation is built from the classic HttpContext.Current, converted by
            // ContextConverter, rather than from SessionContext. That context must be available on
            // the thread that serves the request.
            HoursOfOperation hoursOfOperation = new HoursOfOperation(ContextConverter.Convert(HttpContext.Current));
            // Adds the time zone list to the company information so the client gets both in one
            // response.
            companyInformation.timezones = hoursOfOperation.GetTimeZones();
            return companyInformation;
        }

        [WebMethod]
        public void SetCompanyInformation(CompanyInformation info, string pageId)
        {
            SessionRightsAssert();
            // The pageId is passed along with the info, so the controller knows which setup page
            // the save came from.
            CompanyInformationController.SetCompanyInformation(info, pageId, SessionContext);
        }

        //Customer Classification Functionality
        [WebMethod]
        public object LoadCustomerClassification()
        {
            SessionRightsAssert();
            return ApplicationSetupController.LoadCustomerClassification(SessionContext);
        }

        [WebMethod]
        public void SaveCustomerClassification(object customerClassification)
        {
            SessionRightsAssert();
            // The classification arrives as an untyped object from the JSON payload, and the
            // controller interprets its shape.
            ApplicationSetupController.SaveCustomerClassification(customerClassification, SessionContext);
        }

        //Segmentation Functionality
        [WebMethod]
        public object LoadSegmentationData()
        {
            SessionRightsAssert();
            return ApplicationSetupController.LoadSegmentationData(SessionContext);
        }

        [WebMethod]
        public void SaveSegmentationClassification(SegmentationClassification classification)
        {
            SessionRightsAssert();
            ApplicationSetupController.SaveSegmentationClassification(SessionContext, classification);
        }

        [WebMethod]
        public SegDepartmentInformation SaveSegmentationDepartment(SegDepartmentInformation item)
        {
            SessionRightsAssert();
            return ApplicationSetupGenericController.SaveListItem(SessionContext, item);
        }

        [WebMethod]
        public SegDepartmentInformation DeactivateSegmentationDepartment(string id, string parentId)
        {
            SessionRightsAssert();
            // Segmentation departments are deactivated with both their own id and a parentId.
            // Teams and change templates are deactivated by id alone.
            return ApplicationSetupGenericController.DeactivateListItem<SegDepartmentInformation>(SessionContext, id, parentId);
        }

        [WebMethod]
        public void RemoveSegmentationDepartment(string id)
        {
            SessionRightsAssert();
            ApplicationSetupGenericController.RemoveListItem<SegDepartmentInformation>(SessionContext, id);
        }

        [WebMethod]
        public SegCompanyInformation SaveSegmentationCompany(SegCompanyInformation item)
        {
            SessionRightsAssert();
            return ApplicationSetupGenericController.SaveListItem(SessionContext, item);
        }

        [WebMethod]
        public SegCompanyInformation DeactivateSegmentationCompany(string id, string parentId)
        {
            SessionRightsAssert();
            // Same generic deactivate call as for departments, typed here to
            // SegCompanyInformation.
            return ApplicationSetupGenericController.DeactivateListItem<SegCompanyInformation>(SessionContext, id, parentId);
        }

        [WebMethod]
        public void RemoveSegmentationCompany(string id)
        {
            SessionRightsAssert();
            ApplicationSetupGenericController.RemoveListItem<SegCompanyInformation>(SessionContext, id);
        }

        //Incident Classification Functionality
        [WebMethod]
        public object LoadIncidentClassification()
        {
            SessionRightsAssert();
            return ApplicationSetupController.LoadIncidentClassification(SessionContext);
        }

        [WebMethod]
        public ServiceCategory SaveServiceCategory(ServiceCategory item)
        {
            SessionRightsAssert();
            return ApplicationSetupGenericController.SaveListItem(SessionContext, item);
        }

        [WebMethod]
        public ServiceCategory DeactivateServiceCategory(string id, string parentId, string title)
        {
            SessionRightsAssert();
            // Service categories are deactivated by ApplicationSetupController and also take a
            // title, unlike the generic deactivate calls.
            return ApplicationSetupController.DeactivateServiceCategory(id, parentId, title, SessionContext);
        }

        [WebMethod]
        public void RemoveServiceCategory(string id)
        {
            SessionRightsAssert();
            ApplicationSetupGenericController.RemoveListItem<ServiceCategory>(SessionContext, id);
        }

        //Incident Escalation Functionality
        [WebMethod]
        public object LoadIncidentEscalation()
        {
            SessionRightsAssert();
            // Declared outside the using block so the list read inside it stays available after
            // the connection is disposed.
            List<HopListItem> hopList;
            // The connection is opened for this one read and disposed at the end of the block,
            // before the escalation matrix is loaded. EscalationController gets only the
            // SessionContext, not this connection.
            using (DataLayer.Connection conn = new DataLayer.Connection(this.SessionContext))
            {
                // GetHopList needs an open connection, so it must run inside the using block.
                hopList = DataLayer.HOPdatabase.GetHopList(conn);
            }

            // Loaded after the connection is closed. The controller gets its data through
            // SessionContext.
            var escalationMatrix = EscalationController.LoadIncidentEscalation(SessionContext);
            // Returns an anonymous object, so the client receives JSON with the keys
            // currencyFormat, holding the hop list, and escalationMatrix.
            return new
            {
                currencyFormat = hopList,
                escalationMatrix
            };
        }

        [WebMethod]
        public void SaveIncidentEscalation(IncidentEscalationServiceLevelPriority item)
        {
            SessionRightsAssert();
            // Saves one service-level and priority entry of the escalation matrix at a time.
            EscalationController.SaveIncidentEscalation(SessionContext, item);
        }

        //Quick actions
        [WebMethod]
        public List<string[]> ListQuickActions(string objectType)
        {
            SessionRightsAssert();
            // Returns the quick actions for objectType as a list of string arrays.
            return ApplicationSetupController.ListQuickActions(this.SessionContext, objectType);
        }

        //Teams Functionality
        [WebMethod]
        public IEnumerable<Team> LoadTeams()
        {
            SessionRightsAssert();
            return ApplicationSetupGenericController.GetListItems<Team>(SessionContext);
        }

        [WebMethod]
        public Team SaveTeam(Team team)
        {
            SessionRightsAssert();
            return ApplicationSetupGenericController.SaveListItem(SessionContext, team);
        }

        [WebMethod]
        public Team DeactivateTeam(string id)
        {
            SessionRightsAssert();
            // Generic deactivate by id alone, with no parentId.
            return ApplicationSetupGenericController.DeactivateListItem<Team>(SessionContext, id);
        }

        [WebMethod]
        public void RemoveTeam(string id)
        {
            SessionRightsAssert();
            // RemoveListItem is typed to Team, so the id is looked up in the team list only.
            ApplicationSetupGenericController.RemoveListItem<Team>(SessionContext, id);
        }

        //Roles & Workspaces Functionality
        [WebMethod]
        public object LoadRolesAndWorkspaces()
        {
            SessionRightsAssert();
            return ApplicationSetupController.LoadRolesAndWorkspaces(SessionContext);
        }

        [WebMethod]
        public void SaveWorkspaceInfo(WorkspaceInfo workspace, string roleName)
        {
            SessionRightsAssert();
            // The workspace is saved against the role given by roleName.
            ApplicationSetupController.SaveWorkspaceInfo(workspace, roleName, SessionContext);
        }

        //Change Classification Functionality
        [WebMethod]
        public object LoadChangeClassification()
        {
            SessionRightsAssert();
            // Same generic load as LoadActiveChangeTypes below, but without the true argument.
            return ApplicationSetupGenericController.GetListItems<ChangeType>(SessionContext);
        }

        [WebMethod]
        public ChangeType DeactivateChangeType(string id)
        {
            SessionRightsAssert();
            return ApplicationSetupController.DeactivateChangeType(id, SessionContext);
        }

        [WebMethod]
        public ChangeType SaveChangeType(ChangeType item)
        {
            SessionRightsAssert();
            // Saving change types goes through ApplicationSetupController instead of the generic
            // SaveListItem.
            return ApplicationSetupController.SaveChangeType(item, SessionContext);
        }

        //CAB functionality
        [WebMethod]
        public object LoadActiveChangeTypes()
        {
            SessionRightsAssert();
            // Differs from LoadChangeClassification only in the extra true passed to GetListItems.
            return ApplicationSetupGenericController.GetListItems<ChangeType>(SessionContext, true);
        }

        [WebMethod]
        public object LinkEmployeeToCAB(string recId, string cabId)
        {
            SessionRightsAssert();
            // Links the employee record recId to the CAB cabId and returns whatever the controller
            // produces.
            return ApplicationSetupController.LinkEmployeeToCAB(recId, cabId, SessionContext);
        }

        [WebMethod]
        public void UnlinkEmployeeFromCAB(string employeeId, string cabId)
        {
            SessionRightsAssert();
            ApplicationSetupController.UnlinkEmployeeFromCAB(employeeId, cabId, SessionContext);
        }

        [WebMethod]
        public object FindChangeApprovalBoardUsers(string searchType, string value)
        {
            SessionRightsAssert();
            // searchType and value are passed straight through. How they are matched is left to
            // the controller.
            return ApplicationSetupController.FindChangeApprovalBoardUsers(searchType, value, SessionContext);
        }

        [WebMethod]
        public object LoadChangeApprovalBoardData()
        {
            SessionRightsAssert();
            return ApplicationSetupController.LoadChangeApprovalBoardData(SessionContext);
        }

        [WebMethod]
        public object DeactivateCAB(string id)
        {
            SessionRightsAssert();
            // CABs use RecoverableDeactivateListItem, a different generic call from the
            // DeactivateListItem used for teams and templates.
            return ApplicationSetupGenericController.RecoverableDeactivateListItem<CAB>(SessionContext, id);
        }

        [WebMethod]
        public object SaveCAB(CAB item)
        {
            SessionRightsAssert();
            return ApplicationSetupController.SaveCAB(SessionContext, item);
        }

        //Change Management Templates
        [WebMethod]
        public object LoadActiveBriefChangeTypes()
        {
            SessionRightsAssert();
            // Uses GetDropDownList rather than GetListItems, giving a reduced list of change types
            // for drop-downs, with the same true argument as LoadActiveChangeTypes.
            return ApplicationSetupGenericController.GetDropDownList<ChangeType>(SessionContext, true);
        }

        //Standard Change Templates Functionality
        [WebMethod]
        public object LoadChangeStandardTemplates()
        {
            SessionRightsAssert();
            return ApplicationSetupGenericController.GetListItems<StandardChangeTemplateItem>(SessionContext);
        }

        [WebMethod]
        public StandardChangeTemplateItem DeactivateChangeStandardTemplate(string id)
        {
            SessionRightsAssert();
            // Standard change templates are deactivated by id through the generic controller.
            return ApplicationSetupGenericController.DeactivateListItem<StandardChangeTemplateItem>(SessionContext, id);
        }

        [WebMethod]
        public void RenameStandardChangeTemplate(StandardChangeTemplateItem item)
        {
            SessionRightsAssert();
            // Fetches the template's writable metadata by the item's id, typed as
            // TemplateItemActionMetaData. Only the id and title of the incoming item are used.
            var qa = DataLayer.Meta.Writable.Get<TemplateItemActionMetaData>(item.id, SessionContext);
            // A null result means no template has that id. That case goes to the exception below
            // instead of an update.
            if (qa != null)
            {
                ((QuickActionMetaData)qa).Name = item.title;
                // Writes the renamed metadata back as QuickActionMetaData, the same cast used to
                // set Name above.
                DataLayer.Meta.Writable.Update((QuickActionMetaData)qa, SessionContext);
            }
            else
            {
                // Throwing makes the web method fail, so a caller renaming a missing template gets
                // an error instead of a silent no-op.
                throw new Exception("Standard Change Template was not found.");
            }
        }

        [WebMethod]
        public StandardChangeTemplateItem SaveStandardChangeTemplateItem(StandardChangeTemplateItem item)
        {
            SessionRightsAssert();
            // New and edited templates use the generic SaveListItem, which returns the saved item.
            return ApplicationSetupGenericController.SaveListItem(SessionContext, item);
        }

        //Change Dashboard Functionality
        [WebMethod]
        public object LoadChangeDasboardList()
        {
            SessionRightsAssert();
            // The method name LoadChangeDasboardList matches the controller method name exactly,
            // including its spelling.
            return ApplicationSetupController.LoadChangeDasboardList(SessionContext);
        }

        [WebMethod]
        public ChangeDashboardPart DeactivateChangeDashboardPart(string id)
        {
            SessionRightsAssert();
            // Called before each dashboard-part change, as in ChangeRuleAction, so the context
            // already carries it when the change is made.
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            return ApplicationSetupController.DeactivateChangeDashboardPart(id, SessionContext);
        }

        [WebMethod]
        public ChangeDashboardPart ActivateChangeDashboardPart(string id)
        {
            SessionRightsAssert();
            // Same ordering as in DeactivateChangeDashboardPart: SetTxIdInSessionContext first,
            // then the state change.
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            return ApplicationSetupController.ActivateChangeDashboardPart(id, SessionContext);
        }

        [WebMethod]
        public ChangeDashboardPart RenameChangeDashboardPart(string id, string newName)
        {
            SessionRightsAssert();
            // Renaming a dashboard part follows the same order as activation and deactivation.
            ChangeLogger.SetTxIdInSessionContext(SessionContext);
            return ApplicationSetupController.RenameChangeDashboardPart(id, newName, SessionContext);
        }

        //Change Request Settings Functionality
        [WebMethod]
        public object LoadChangeConfigurationItems()
        {
            SessionRightsAssert();
            // Loads the configuration items shown on the change request settings page.
            return ApplicationSetupController.LoadChangeConfigurationItems(SessionContext);
        }

        [WebMethod]
        public void SetChangeControlForTable(string tableRef, bool changeControl)
        {
            SessionRightsAssert();
            // changeControl is applied to the single table named by tableRef.
            ApplicationSetupController.SetChangeControlForTable(tableRef, changeControl, SessionContext);
        }

        //Request Offerings Management functionality
        [WebMethod]
        public object LoadRequestOfferings()
        {
            SessionRightsAssert();
            // Offerings are returned grouped by category, as the controller name says.
            return ApplicationSetupController.LoadRequestOfferingsByCategory(SessionContext);
        }

        [WebMethod]
        public void RenameRequestOffering(string offeringId, string newName)
        {
            SessionRightsAssert();
            ApplicationSetupController.RenameRequestOffering(SessionContext, offeringId, newName);
        }

        [WebMethod]
        public void DeactivateRequestOffering(string offeringId)
        {
            SessionRightsAssert();
            // Deactivation takes only the offering id. Subscriptions are handled separately by
            // ActivateRequestOfferingAndSubscribe.
            ApplicationSetupController.DeactivateRequestOffering(SessionContext, offeringId);
        }

        [WebMethod]
        public void ActivateRequestOffering(string offeringId)
        {
            SessionRightsAssert();
            ApplicationSetupController.ActivateRequestOffering(SessionContext, offeringId);
        }

        [WebMethod]
        public void ActivateRequestOfferingAndSubscribe(string offeringId, List<string> orgUnitIds)
        {
            SessionRightsAssert();
            // Activates the offering and subscribes the given org units in one controller call,
            // instead of two separate requests from the client.
            ApplicationSetupController.ActivateRequestOfferingAndSubscribe(SessionContext, offeringId, orgUnitIds);
        }

        [WebMethod]
        public List<OrgUnit> GetOrgUnits()
        {
            SessionAssert(500);
            // Returns the full org-unit tree. Like GetSummaryContent, it runs only the session
            // check.
            return OrganizationalUnitController.GetFullOrgUnitsTree(SessionContext);
        }

        [WebMethod]
        public object GetOrgUnitsAndExistingSubscriptions(string offeringId)
        {
            SessionAssert(500);
            // Returns the org units together with the existing subscriptions for offeringId in one
            // response.
            return ApplicationSetupController.GetOrgUnitsAndExistingSubscriptions(SessionContext, offeringId);
        }

        //Branding (self service) Functionality
        [WebMethod]
        public object LoadBranding()
        {
            SessionRightsAssert();
            // Loads the self-service branding settings.
            return ApplicationSetupController.LoadBranding(SessionContext);
        }

        [WebMethod]
        public void SaveSelfServiceLogo(string logoImage)
        {
            SessionRightsAssert();
            // The logo arrives as a string and is passed to the controller unchanged.
            ApplicationSetupController.SaveSelfServiceLogo(logoImage, SessionContext);
        }

        //Self Service Dashboards Functionality
        [WebMethod]
        public object GetSelfServiceDashboards()
        {
            SessionRightsAssert();
            // Lists the self-service dashboards. SetSelfServiceDefaultDashboard takes one of their
            // ids.
            return ApplicationSetupController.GetSelfServiceDashboards(SessionContext);
        }

        [WebMethod]
        public void SetSelfServiceDefaultDashboard(string dashId)
        {
            SessionRightsAssert();
            // dashId becomes the default self-service dashboard.
            ApplicationSetupController.SetSelfServiceDefaultDashboard(SessionContext, dashId);
        }

        //User management functionality
        [WebMethod]
        public object LoadUsersData()
        {
            SessionRightsAssert();
            // Loads the data shown on the user-management page.
            return ApplicationSetupController.LoadUsersData(SessionContext);
        }

        [WebMethod]
        public string SaveUser(EmployeeInfo userData)
        {
            SessionRightsAssert();
            // Returns the string the controller produces for the saved user.
            return ApplicationSetupController.SaveUser(userData, SessionContext);
        }

        [WebMethod]
        public void RemoveUser(string id)
        {
            SessionRightsAssert();
            // Removes the user by id.
            ApplicationSetupController.RemoveUser(id, SessionContext);
        }

        [WebMethod]
        public void RevokeUser(string recidUser, string recidRole)
        {
            SessionRightsAssert();
            // Takes both a user record id and a role record id, so the controller can act on that
            // one user-role pair.
            ApplicationSetupController.RevokeUser(recidUser, recidRole, SessionContext);
        }

        [WebMethod]
        public List<string[]> GetTeams()
        {
            SessionRightsAssert();
            // Returns teams as string arrays, unlike LoadTeams, which returns Team objects.
            return ApplicationSetupController.GetTeams(SessionContext);
        }

        /// <summary>
        /// Shared guard for almost every method here. SessionAssert(500) runs first, so
        /// AdminRightsAssert is only reached once the session check has passed.
        /// </summary>
        private void SessionRightsAssert()
    {
        SessionAssert(500);
        AdminRightsAssert();
    }
    }
}
