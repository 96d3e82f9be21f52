/*
 * Validates the query-string parameters of a workspace page, then has the master page emit script
 * assignments for the workspace id, layout name and data-import locale, optionally turning off
 * style customization.
 */
using DataLayer.BAL;
using SaaS.WebUI.Context;
using ServiceManager.Extensions;
using ServiceManager.Platform.Shared;
using ServiceManager.ServiceHelpers;
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using AppServerContext = Microsoft.AspNetCore.Http.HttpRequest;

namespace SaaS.WebUI.AdminUI
{
  public class WorkspaceLoader : Page
  {
    protected void Page_Load(object sender, EventArgs e)
    {
      QueryString.AssertLength("Id", 1, 64);
      QueryString.AssertText("LayoutName", 0, 64);
      QueryString.AssertText("Profile", 1, 64);
      QueryString.AssertLength("TabId", 0, 128);

      Main main = (Main)Master;
      main.AddStringAssignmentScript("__WorkspaceId", Request.QueryString["Id"]);
      main.AddStringAssignmentScript("__LayoutName", Request.QueryString["LayoutName"]);
      if (Request.QueryString["NoUICustomization"] == "true") main.DisableStyleCustomization = true;
      HttpCookie cookie = HttpContext.Current.Request.Cookies[ContextConst.CultureCookie];

      var requestConvert = ContextConverter.Convert(HttpContext.Current);
      AppServerContext context = requestConvert != null ? requestConvert.Request : null;
      var currentRequest = new CurrentRequest(context);
      // The culture cookie's value wins when the cookie is present; otherwise the session language
      // of the converted current request is used.
      main.AddStringAssignmentScript("__dataImportMainLocale", cookie == null ? currentRequest.SessionLanguageId : cookie.Value);

    }
  }
}
