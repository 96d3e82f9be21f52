/*
 * Script service the admin UI uses to read, save and test the EMSS integration settings. Each
 * method first calls SessionAssert(500) and AdminRightsAssert, then hands the work to
 * EMSSConfigController. Reading and saving pass the caller's SessionContext to the controller. The
 * connection test passes only the submitted configuration.
 */
namespace SaaS.WebUI.Services
{
    using System.Web;
    using System.Web.Services;
    using System.Web.Script.Services;
    using SaaS.WebUI.ServiceAPI.EMSS;

    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [ScriptService]
    public class EmssIntegration : AdminUiWebService
    {
        public EmssIntegration() : base() { }

        public EmssIntegration(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
        }

        [WebMethod]
        public EMSSConfiguration GetConfig()
        {
            SessionAssert(500);
            AdminRightsAssert();

            EMSSConfiguration emssConfigData = EMSSConfigController.GetEMSSConfig(SessionContext);

            // When no configuration is stored, placeholder values are returned so the admin form
            // has something to show. Nothing is saved at this point.
            if (emssConfigData == null)
                emssConfigData = new EMSSConfiguration() { EMSSWebServiceUserName = "user", EMSSWebServicePassword = "password", EMSSWebServiceURL="http://localhost/Integration" };

            return emssConfigData;
        }

        [WebMethod]
        public void SaveConfig(EMSSConfiguration config)
        {
            SessionAssert(500);
            AdminRightsAssert();

            EMSSConfigController.SaveEMSSConfig(config, SessionContext);
        }

        [WebMethod]
        public EMSSTestResult TestEMSSConnection(EMSSConfiguration config)
        {
            SessionAssert(500);
            AdminRightsAssert();

            // The test uses the configuration sent by the caller, not the stored one, so settings
            // can be tried before they are saved.
            return EMSSConfigController.TestEMSSConnection(config);
        }
    }
}
