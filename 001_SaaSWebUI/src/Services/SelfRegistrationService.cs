/*
 * Exposes self-registration as script-callable web methods that delegate to
 * SelfRegistrationController. Every settings and lookup method first calls SessionAssert(500) and
 * then AdminRightsAssert before reaching the controller. RegisterGuestUser has neither check; it
 * relies on the controller's API-key session and the tenant's self-registration flag.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Web.Script.Services;

using DataLayer;
using SaaS.ComponentConfigDefinition;
using HEAT.ServiceHelpers.Security;
using ServiceManager.Service.Common;

using CentralConfig.Contract;

using System.Web.UI;
using System.Resources;

using SaaS.WebUI;
using System.ServiceModel;
using Microsoft.AspNetCore.Http;
using System.Web.UI.WebControls;
using MetaDataDefinition;

using MetaDataDefinition.Revisions.R1;
using HEAT.ServiceHelpers;
using System.Web.Services.Protocols;
using DataLayer.Security.Password;
using DataLayer.SynchProcedures;
using DataLayer.StandardizedMetadata;
using SaaS.WebUI.QuickActions;


namespace SaaS.WebUI.Services;

[WebService(Namespace = "http://tempuri.org/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
[System.ComponentModel.ToolboxItem(false)]
[ScriptService]
public class SelfRegistrationService : AppWebService
{
    public SelfRegistrationService()
    {
    }

    /// <summary>
    /// Lets the service be created with an explicit ASP.NET Core HttpContext, which is handed to
    /// the base class.
    /// </summary>
    public SelfRegistrationService(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) { }

    /// <summary>
    /// The controller's boolean result is discarded, so callers see success unless an exception is
    /// thrown.
    /// </summary>
    [WebMethod]
    public void RegisterGuestUser(string tenantId, SelfRegisterData userdata)
    {
        SelfRegistrationController.RegisterGuestUser(tenantId, userdata);
        return;
    }

    [WebMethod]
    public SelfRegistrationSettings GetSelfRegistrationSettings()
    {
        SessionAssert(500);
        AdminRightsAssert();
        return SelfRegistrationController.GetSelfRegistrationSettings(SessionContext);
    }

    [WebMethod]
    public void SaveSelfRegistrationSettings(SelfRegistrationSettings settings)
    {
        SessionAssert(500);
        AdminRightsAssert();
        // The controller saves the enabled flag and the remaining fields to separate stores.
        SelfRegistrationController.SaveSelfRegistrationSettings(this.SessionContext, settings);
    }

    [WebMethod]
    public List<String[]> GetAvailableTeams()
    {
        SessionAssert(500);
        AdminRightsAssert();
        return SelfRegistrationController.GetAvailableTeams(this.SessionContext);
    }

    [WebMethod]
    public List<String[]> GetAvailableUserStatus()
    {
        SessionAssert(500);
        AdminRightsAssert();
        return SelfRegistrationController.GetAvailableUserStatus(this.SessionContext);
    }

    [WebMethod]
    public List<String[]> GetAvailableQAEmails()
    {
        SessionAssert(500);
        AdminRightsAssert();

        return SelfRegistrationController.GetAvailableQAEmails(this.SessionContext);
    }

    [WebMethod]
    public string PreviewQAEmail(string id)
    {
        SessionAssert(500);
        AdminRightsAssert();

        // An unknown id or a non-email action id yields an empty string rather than an error.
        return SelfRegistrationController.PreviewQAEmail(this.SessionContext, id);
    }
}
