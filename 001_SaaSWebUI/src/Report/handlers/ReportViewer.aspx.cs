/*
 * Shows a report from a remote report server in the ReportViewer control and passes its setup to
 * client script through hidden form fields. Page_Load runs InitializePage first. That checks the
 * session and the user's role, loads the report record, points the viewer at the report server and
 * parses the report's saved parameter values. Page_Load then picks one of four mode handlers from
 * the Mode request value. Each handler decides whether a parameter screen is flagged, whether the
 * viewer is visible and which values are applied to the server report. Header helpers emit
 * scripts, styles and JavaScript constants from the page profile, and any exception in the load
 * flow hides the viewer and reports its message in ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Script.Serialization;
using Microsoft.Reporting.WebForms;
using DataLayer;
using SaaS.WebUI.layout;
using SaaS.WebUI.Context;
using SaaS.WebUI.HandlersAssistant.report;
using SaaS.WebUI.Report.HandlersAssistant;
using HEAT.ServiceHelpers.Report;
using HEAT.SessionCacheHelpers;
using HttpCookie = System.Web.HttpCookie;

namespace SaaS.WebUI.Report.handlers
{
    /// <summary>
    /// Web Forms code-behind. Head1, RptForm and SaaSRptViewer are the markup controls, and the
    /// Context region reads per-request values from HttpContext.Items.
    /// </summary>
    public class ReportViewer : System.Web.UI.Page
    {
        private string _ProfileId;        
        private PageProfile _PageProfile;
        private List<string> _PageScripts;
        private string _PathToRoot;
        private static readonly ServiceManager.Logging.LogAccess _logger = new ServiceManager.Logging.LogAccess();

        protected System.Web.UI.HtmlControls.HtmlHead Head1;
        protected System.Web.UI.HtmlControls.HtmlForm RptForm;
        protected Microsoft.Reporting.WebForms.ReportViewer SaaSRptViewer;

        /// <summary>
        /// Page behaviour chosen from the Mode request value by GetScreenMode. Unknown or missing
        /// values fall back to RunReport.
        /// </summary>
        public enum ScreenMode
        {
            RunReport,
            ExtParam,
            Preview,QuickAction
        };

        private ScreenMode Mode;
        private Microsoft.Reporting.WebForms.ReportParameterInfoCollection ParamInfo;
        /// <summary>
        /// Saved parameter values of the report, deserialized from ParamValues at the end of
        /// InitializePage. It is null when the report has none, or in Preview with an empty
        /// ReportId.
        /// </summary>
        private RptParamValues parameters;//To Fullfill previous parameters
        /// <summary>
        /// Raw JSON of the report's saved parameter values, copied from the report record and
        /// echoed to the client in ParamValues fields.
        /// </summary>
        private string ParamValues;

        /// <summary>
        /// Reads _PageProfile and _PathToRoot, so it only works after InitializePage has set them.
        /// </summary>
        public string IncludeScripts()
        {
            DataLayer.ISessionContext _Context = (DataLayer.ISessionContext)Context.Items[ContextConst.SessionContext];
            return _PageProfile.GetScripts(_PathToRoot, _PageScripts, _Context);
        }

        protected string IncludeLinks()
        {
            return _PageProfile.GetFavIcon(_PathToRoot) + _PageProfile.GetCSS(_PathToRoot, _PageProfile.Id);
        }

        protected string IncludeStyleCustomization()
        {
            CurrentRequest _CurrentReq = new CurrentRequest(ContextConverter.Convert(System.Web.HttpContext.Current).Request);
            return AppLoaderConfig.StyleCustomization(_PageProfile.Id, _CurrentReq.ApplicationId, true);
        }

        /// <summary>
        /// Builds JavaScript variable declarations. When the application was resolved by path,
        /// ApplicationPath and UrlPrefix switch to the stored application path, while
        /// ApplicationRoot keeps the resolved "~/" root written first.
        /// </summary>
        protected string IncludeConstants()
        {
            Microsoft.AspNetCore.Http.HttpContext _HttpC = ContextConverter.Convert(System.Web.HttpContext.Current);
            string _AppPath = UrlResolver.ResolveUrl(_HttpC.Request, "~/");

            System.Text.StringBuilder _DefaultConstants = new System.Text.StringBuilder();

            _DefaultConstants.AppendFormat("var ApplicationRoot='{0}';\n", _AppPath);

            if (Context.Items[ContextConst.AppIdByPath] != null)
            {
                if ((bool)Context.Items[ContextConst.AppIdByPath])
                {
                    _DefaultConstants.AppendFormat("var AppByPath={0};\n", "true");
                    // Falls back to "/" when AppIdByPath is true but no application path was
                    // stored.
                    _AppPath = (Context.Items[ContextConst.ApplicationPath] as string) ?? "/";
                }
            }            

            _DefaultConstants.AppendFormat("var ApplicationPath='{0}';\n", _AppPath);
            //path to root from physical
            _DefaultConstants.AppendFormat("var UrlPrefix='{0}';\n", UrlResolver.ResolveServerUrl(_HttpC.Request, _AppPath));
            //path to root from current page
            _DefaultConstants.AppendFormat("var PathToRoot='{0}';\n", _PathToRoot);
            //Load Constants from PageProfile.xml
            _DefaultConstants.Append(_PageProfile.GetVariables(_PathToRoot));


            return _DefaultConstants.ToString();
        }

        //Load Constants here : Include before AppLoader
        protected string IncludeTopConstants()
        {
            System.Text.StringBuilder _s = new System.Text.StringBuilder();
            CurrentRequest _CurrentReq = new CurrentRequest(ContextConverter.Convert(System.Web.HttpContext.Current).Request);
            _s.AppendFormat("window._$SessionLocale='{0}';\n", _CurrentReq.SessionContext.LanguageId());
            _s.AppendFormat("window._$SessionLanguagePack='{0}';\n", _CurrentReq.SessionContext.LanguagePack());

            //Default Theme
            _s.AppendFormat("var ui_theme_skin='{0}';\n", AppLoaderConfig.DefaultSkinID);

            //NDays value to default the Last Modified time of SavedSearch
            _s.AppendFormat("var def_savedsearch_lastmod_Ndays={0};\n", ConfigurationManager.AppSettings["DefaultSavedSearchLastModNDays"]);

            return _s.ToString();
        }

        /// <summary>
        /// Convert the Localized string.
        /// </summary>
        public string GetLocalizedString(string value)
        {
            return DataLayer.S._S(value);
        }

        /// <summary>
        /// Normalises multi-value parameters in place. Each value is split on newlines, the pieces
        /// are trimmed and empty pieces dropped, and single-line values are trimmed. For example
        /// ["a\n b\n", "", " c"] becomes ["a", "b", "c"]. A null Params or a null ParamValues list
        /// leaves everything unchanged.
        /// </summary>
        private static void CorrectMultiValueParameters(RptParamValues Params)
        {
            if (Params != null && Params.ParamValues != null)
            {
                List<RptParamValue> multiParams = Params.ParamValues.FindAll(x => x.IsMultivalue);
                foreach (RptParamValue param in multiParams)
                {
                    List<string> newValues = new List<string>();
                    //in case multiple values is missed some \n
                    for (int i = 0; i < param.Values.Count; i++)
                    {
                        string value = param.Values[i];
                        if (!string.IsNullOrEmpty(value))
                        {
                            if (value.Contains("\n"))
                            {
                                foreach (var v in value.Split('\n'))
                                {
                                    string trimed = v.Trim();
                                    if (!string.IsNullOrEmpty(trimed))
                                    {
                                        newValues.Add(trimed);
                                    }
                                }
                            }
                            else
                            {
                                newValues.Add(value.Trim());
                            }
                        }
                    }
                    param.Values = newValues;
                }
            }
        }

        /// <summary>
        /// Handles a submit from the client parameter screen. The posted ParamValue JSON is echoed
        /// back in ParamValues, normalised, merged with the saved parameters by
        /// ReportHelper.Setparameters and applied to the server report, so the viewer renders with
        /// the submitted values.
        /// </summary>
        private void SetExtJSMode()
        {
            ScriptManager.RegisterHiddenField(Page, "Mode", "ExtParam");
            
            JavaScriptSerializer jsSerializer = new JavaScriptSerializer();

            string paramValues = Request.Form["ParamValue"];           
            ScriptManager.RegisterHiddenField(Page, "ParamValues", paramValues);

            RptParamValues params_ = jsSerializer.Deserialize<RptParamValues>(paramValues);

            CorrectMultiValueParameters(params_);

            List<ReportParameter> _reportParam = ReportHelper.Setparameters(ParamInfo, params_,this.parameters, this.SessionContext);

            SaaSRptViewer.ServerReport.SetParameters(_reportParam);

            SaaSRptViewer.Visible = true;
            ScriptManager.RegisterHiddenField(Page, "ShowParamScreen", "true");
            
        }
        
        /// <summary>
        /// Previews a report, which may have no stored record. CanShowParameterScreen uses the
        /// server's parameter info and the posted values, plus the saved ones when they exist, to
        /// decide whether a screen is needed. Its out values tell whether parameters are required
        /// or optional, and the four branches below cover those combinations.
        /// </summary>
        private void SetPreviewMode()
        {
            ScriptManager.RegisterHiddenField(Page, "Mode", "Preview");

            JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
            string paramValues = Request.Form["ParamValue"];
            ScriptManager.RegisterHiddenField(Page, "ParamValues", paramValues);            

            RptParamValues params_ = jsSerializer.Deserialize<RptParamValues>(paramValues);
            CorrectMultiValueParameters(params_);
            bool RequireParameter, OptionalParameter;
            bool DisplayScreen = false;

            // The overload taking saved values is used only when the report record carried
            // parameter values.
            if (parameters == null)
            {
                DisplayScreen = ReportHelper.CanShowParameterScreen(ParamInfo, params_, out RequireParameter, out OptionalParameter);
            }
            else
            {
                DisplayScreen = ReportHelper.CanShowParameterScreen(ParamInfo, params_, parameters, out RequireParameter, out OptionalParameter);
            }


            if (DisplayScreen && !OptionalParameter)
            {
                // Screen with no optional parameters: the viewer stays hidden, and saved values,
                // if any, are sent so the screen can be filled in.
                SaaSRptViewer.Visible = false;

                if (parameters != null)
                {
                    ScriptManager.RegisterHiddenField(Page, "ParamValues", ParamValues);
                }
                
                ScriptManager.RegisterHiddenField(Page, "ShowParamScreen", "true");
            }
            else if (!DisplayScreen && RequireParameter)
            {
                // No screen but required parameters: the values are applied at once and the report
                // renders.
                ScriptManager.RegisterHiddenField(Page, "ShowParamScreen", "false");

                SaaSRptViewer.ServerReport.SetParameters(ReportHelper.Setparameters(ParamInfo, params_, parameters, this.SessionContext));
                SaaSRptViewer.Visible = true;

            }
            else if (DisplayScreen && OptionalParameter)
            {
                // Screen with optional parameters: the values are applied and the report renders,
                // and the screen flag is still set.
                ScriptManager.RegisterHiddenField(Page, "ShowParamScreen", "true");

                SaaSRptViewer.ServerReport.SetParameters(ReportHelper.Setparameters(ParamInfo, params_, parameters, this.SessionContext));

                if (parameters != null)
                {
                    ScriptManager.RegisterHiddenField(Page, "ParamValues", ParamValues);
                }
                SaaSRptViewer.Visible = true;
            }
            else
            {
                // Neither a screen nor required parameters: the report renders without setting any
                // parameters.
                ScriptManager.RegisterHiddenField(Page, "ShowParamScreen", "false");
                SaaSRptViewer.Visible = true;
            }
        }

        /// <summary>
        /// Quick action run. ParamValue holds a JSON array of parameter sets. Exactly one set is
        /// used as is; any other count, including zero, goes to
        /// ReportHelper.ProcessQAMultiparameter to be merged. The parameter screen flag is always
        /// false in this mode.
        /// </summary>
        private void SetQAMode()
        {
            ScriptManager.RegisterHiddenField(Page, "Mode", "QuickAction");

            JavaScriptSerializer jsSerializer = new JavaScriptSerializer();

            string paramValues = Request.Form["ParamValue"];
            ScriptManager.RegisterHiddenField(Page, "ParamValues", paramValues);

            RptParamValues[] params_ = jsSerializer.Deserialize<RptParamValues[]>(paramValues);
            RptParamValues finalParams = null;
            if (params_.Length == 1)
            {
                finalParams = params_[0];
            }
            else
            {
                finalParams = ReportHelper.ProcessQAMultiparameter(params_);
            }

            List<ReportParameter> _reportParam = ReportHelper.Setparameters(ParamInfo, finalParams, parameters,this.SessionContext);

            SaaSRptViewer.ServerReport.SetParameters(_reportParam);

            SaaSRptViewer.Visible = true;
            ScriptManager.RegisterHiddenField(Page, "ShowParamScreen", "false");

            
        }

        /// <summary>
        /// Direct run. Only the saved parameters from the report record are considered, and nothing
        /// is read from the posted form. The final false argument selects CanShowParameterScreen's
        /// behaviour for this mode.
        /// </summary>
        private void SetRunNowMode()
        {            
            ScriptManager.RegisterHiddenField(Page, "Mode", "RunReport");
            bool requireParameter, optionalParameter;

            bool displayScreen = ReportHelper.CanShowParameterScreen(ParamInfo, parameters, out requireParameter, out optionalParameter,false);

            if (displayScreen && !optionalParameter)//Screen and No Optional
            {
                SaaSRptViewer.Visible = false;

                if (parameters != null)
                {
                    //making date format to browser date format
                    ScriptManager.RegisterHiddenField(Page, "ParamValues", RptParamValues.ConvertParamToClient(ParamValues, this.SessionContext));
                }

                ScriptManager.RegisterHiddenField(Page, "ShowParamScreen", "true");
                // SubmitScreen is false here and true in the optional-parameter branch below; only
                // those two branches set it.
                ScriptManager.RegisterHiddenField(Page, "SubmitScreen", "false");

            }
            else if (!displayScreen && requireParameter)//No Screen and Required
            {
                ScriptManager.RegisterHiddenField(Page, "ShowParamScreen", "false");
                // Uses the overload without posted values, since this mode has only the saved
                // ones.
                SaaSRptViewer.ServerReport.SetParameters(ReportHelper.Setparameters(ParamInfo, parameters, this.SessionContext));
                SaaSRptViewer.Visible = true;
            }
            else if (displayScreen && optionalParameter)//Screen and Optional to display
            {
                ScriptManager.RegisterHiddenField(Page, "ShowParamScreen", "true");
                ScriptManager.RegisterHiddenField(Page, "SubmitScreen", "true");
                if (parameters != null)
                {
                    RptParamValues.ConvertParamToClient(parameters, this.SessionContext);
                    ScriptManager.RegisterHiddenField(Page, "ParamValues", RptParamValues.ConvertParamToClient(ParamValues, this.SessionContext));
                }
            }
            else//No Screen and No Optional
            {
                ScriptManager.RegisterHiddenField(Page, "ShowParamScreen", "false");
                SaaSRptViewer.Visible = true;
            }            
        }

        /// <summary>
        /// A non-empty posted form value wins. Otherwise the Request indexer searches query string,
        /// form, cookies and server variables. For example, an empty ReportId form field with
        /// ReportId=7 in the query string yields "7".
        /// </summary>
        private string GetValue(string Id)
        {
            if (!string.IsNullOrEmpty(Request.Form[Id])) return Request.Form[Id];
            return Request[Id];
        }

        /// <summary>
        /// The match is case-sensitive. A null, empty or unrecognised value yields RunReport.
        /// </summary>
        private ScreenMode GetScreenMode(string p)
        {
            ScreenMode mode = ScreenMode.RunReport;
            switch (p)
            {
                case ("ExtParam"):
                    mode = ScreenMode.ExtParam;
                    break;
                case ("QuickAction"):
                    mode = ScreenMode.QuickAction;
                    break;

                case ("Preview"):
                    mode = ScreenMode.Preview;
                    break;
                default:
                    mode = ScreenMode.RunReport;
                    break;
            }
            return mode;
        }

        private void InitializePage()
        {
            string _ProfileId = "Report";
            // _PathToRoot and _PageProfile are set before the header DataBind, so binding
            // expressions in the header can read them. Binding errors are swallowed.
            _PathToRoot = ResolveClientUrl("~");
            _PageProfile = Global.PageProfile[_ProfileId];
            try
            {
                this.Page.Header.DataBind();
            }
            catch (Exception)
            {
            }


            //Validate session
            try
            {
                // A missing session token or an empty role sends the user to the error page
                // instead of continuing.
                SessionAssert();
            }
            catch (Exception)
            {
                Response.Redirect("ReportErrorHandler.aspx");
            }


            // Attached before any report processing, so errors raised by the server report reach
            // the handler below.
            SaaSRptViewer.ReportError += SaaSRptViewer_ReportError;
            this.Mode = this.GetScreenMode(Request["Mode"]);

            string ReportId = GetValue("ReportId");
            string ReportPath = "";
            string DisplayName = "";                        

            // The session's CSRF token is passed to the client in a hidden field.
            string _CSRFToken = Services.SecurityController.GetSessionCsrfTokenString(DataLayer.SessionInfo.Get(this.SessionContext.ApplicationID(), this.SessionContext.SessionId()));
            ScriptManager.RegisterHiddenField(Page, "CSRFToken", _CSRFToken);   

            ReportItem Report = ReportHelper.GetReport(ReportId,this.SessionContext);

            //Check for authorization
            if (!Report.PublishedTo.Contains(this.AppRole))
            {
                // The current role must be in the report's PublishedTo list. AppRole is "" when no
                // role is stored.
                Response.Redirect("ReportUnauthorizedRole.aspx");
            }
            // Preview with an empty ReportId takes both the report path and the display name from
            // the ReportName request value instead of the stored record. ParamValues then stays
            // unset, so no saved parameters apply.
            if (Mode == ScreenMode.Preview && ReportId == "")
            {
                ReportPath = GetValue("ReportName");
                DisplayName = GetValue("ReportName");
                ScriptManager.RegisterHiddenField(Page, "ReportId", "");
            }
            else
            {
                ReportPath = Report.Name;
                DisplayName = Report.DisplayName;
                ScriptManager.RegisterHiddenField(Page, "ReportId", Report.Id.Trim());
                this.ParamValues = Report.ParameterValues;
            }

           
            string ReportServer = ReportHelper.GetReportServer(this.SessionContext);
            string ReportFolder = ReportHelper.GetReportFolder(this.SessionContext);

            this.SaaSRptViewer.ServerReport.ReportServerUrl = new Uri(ReportServer);
            // The path is the report folder plus "/" plus the report name: folder "/Reports" and
            // name "Sales" give "/Reports/Sales". Page_Load strips the same folder prefix from
            // error messages.
            this.SaaSRptViewer.ServerReport.ReportPath = ReportFolder  + "/" + ReportPath;            
            this.SaaSRptViewer.ProcessingMode = ProcessingMode.Remote;
            // Parameter metadata comes from the report server, so this call needs the URL and path
            // set above. Every mode handler reads ParamInfo.
            this.ParamInfo = this.SaaSRptViewer.ServerReport.GetParameters();

            Title = "View Report :" + DisplayName;

            ScriptManager.RegisterHiddenField(Page, "ReportName", ReportPath);
            ScriptManager.RegisterHiddenField(Page, "DisplayName", DisplayName);//Send as Session or QueryString
            ScriptManager.RegisterHiddenField(Page, "ReportParam", "");
            ScriptManager.RegisterHiddenField(Page, "ParamValueLimit", ConfigurationManager.AppSettings["ReportParameterValueLimit"]);
            // Reset, then filled only when saved values exist. The mode handlers treat null as no
            // saved parameters.
            parameters = null;
            if (!string.IsNullOrEmpty(ParamValues))
            {
                JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
                parameters = jsSerializer.Deserialize<RptParamValues>(ParamValues);
            }
        }

        #region "Context"

        /// <summary>
        /// Always true, so AppAssert never throws and IsConnected is always true.
        /// </summary>
        public bool IsAvailable
        {
            get
            {
                return true;
            }
        }

        public bool IsAuthorized
        {
            get
            {
                // Only the presence of a session token is checked, not its value.
                return Context.Items[ContextConst.SessionToken] != null;
            }
        }

        public bool IsConnected
        {
            get
            {
                return IsAvailable;
            }
        }

        public bool AppAware
        {
            get
            {
                // A missing AppAware entry counts as false.
                return Context.Items[ContextConst.AppAware] != null && (bool)Context.Items[ContextConst.AppAware];
            }
        }

        public bool AppRoleApplied
        {
            get
            {
                // The role must be present and non-empty.
                return Context.Items[ContextConst.SessionRole] != null && ((string)Context.Items[ContextConst.SessionRole]).Length > 0;
            }
        }

        public string AppRole
        {
            get
            {
                if (Context.Items[ContextConst.SessionRole] == null)
                {
                    return "";
                }
                return (string)Context.Items[ContextConst.SessionRole];
            }
        }

        public string AppUser
        {
            get
            {
                if (Context.Items[ContextConst.SessionUser] == null)
                {
                    return "";
                }
                return (string)Context.Items[ContextConst.SessionUser];
            }
        }

        public string ApplicationId
        {
            get
            {
                return (string)Context.Items[ContextConst.ApplicationId];
            }
        }

        public string AppPath
        {
            get
            {
                Microsoft.AspNetCore.Http.HttpContext _HttpC = ContextConverter.Convert(System.Web.HttpContext.Current);
                // Uses the stored application path when there is one, otherwise the resolved "~/"
                // root.
                return ((string)Context.Items[ContextConst.ApplicationPath]) ?? UrlResolver.ResolveUrl(_HttpC.Request, "~/");
            }
        }

        public List<HttpCookie> SendCookies
        {
            get
            {
                // Null when no list was stored under this key.
                return (List<HttpCookie>)Context.Items["_SEND_COOKIES_"];
            }
        }

        public ISessionContext SessionContext
        {
            get
            {
                return (ISessionContext)Context.Items[ContextConst.SessionContext];
            }
        }

        public bool AppAttached
        {
            get
            {
                return Context.Items[ContextConst.AppAvailable] != null;
            }
        }

        protected void AppAssert()
        {
            if(IsAvailable)
                return;
            throw new Exceptions.UserInterfaceException(S._E("Application is not available, try to connect later !"));
        }

        protected void AuthAssert()
        {
            AppAssert();
            if(IsAuthorized)
                return;
            throw new Exceptions.UserInterfaceException(S._E("User session is not found!"));

        }

        /// <summary>
        /// The checks run in order: availability, session token, then a non-empty role. AppAssert
        /// runs twice because AuthAssert repeats it, and each failed check throws
        /// UserInterfaceException.
        /// </summary>
        protected void SessionAssert() { 
            AppAssert();
            AuthAssert();
            if(AppRoleApplied)
                return;
            throw new Exceptions.UserInterfaceException(S._E("User session is not found!"));
        }
        #endregion
        /// <summary>
        /// Logs every viewer error. If the message lacks the exact lowercase word "parameter", the
        /// error is treated as an expired session: an alert script is registered and the response
        /// ends. Parameter errors are left for the viewer to display.
        /// </summary>
        private void SaaSRptViewer_ReportError(object sender, Microsoft.Reporting.WebForms.ReportErrorEventArgs e)
        {
            _logger.LogError(ServiceManager.Logging.SubSystemID.REPORT_FE, new ServiceManager.Logging.LoggingContext(this.SessionContext.ApplicationID()), e.Exception, "Error in Viewing Report");
            if (!e.Exception.Message.Contains("parameter"))
            {
                string clientblock = "<script>alert ('Your session Expired!Please relogin to view the report')</script>";
                Page.RegisterClientScriptBlock("keyClientBlock", clientblock);
                Response.End();
            }
        }
        /// <summary>
        /// A mode handler runs only after InitializePage succeeds. The default branch registers an
        /// empty ParamValues, but GetScreenMode only ever returns the four listed modes.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {

            try
            {
                InitializePage();

                switch (Mode)
                {
                    case ScreenMode.RunReport:
                        SetRunNowMode();
                        break;

                    case ScreenMode.ExtParam:
                        SetExtJSMode();
                        break;

                    case ScreenMode.Preview:
                        SetPreviewMode();
                        break;
                  
                    case ScreenMode.QuickAction:
                        SetQAMode();
                        break;
                        
                    default:
                        ScriptManager.RegisterHiddenField(Page, "ParamValues", "");
                        break;

                 }                

                // On success ErrorMessage is registered empty; the catch below fills it instead.
                ScriptManager.RegisterHiddenField(Page, "ErrorMessage", "");

            }
            catch (Exception ex)
            {
                SaaSRptViewer.Visible = false;
                ScriptManager.RegisterHiddenField(Page, "ShowParamScreen", "false");
                // Removes the report folder from the message. With folder "/Reports", "Report
                // /Reports/Sales not found" becomes "Report Sales not found".
                ScriptManager.RegisterHiddenField(Page, "ErrorMessage", ex.Message.Replace(ReportHelper.GetReportFolder(this.SessionContext) + "/", ""));
            }
        }
    }
}

namespace SaaS.WebUI.Report.constants
{
    /// <summary>
    /// Static, writable string settings shared across the whole process. The instance constructor
    /// does nothing.
    /// </summary>
    public class ReportServerConstants
    {
        public ReportServerConstants() { }
        public static string UserStringValue = "ITSM";
        public static string AppCookieName = "AppCookie";
    }
}
