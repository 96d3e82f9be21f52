/*
 * Handles an admin upload of a metadata package, checks it step by step, and then either previews
 * its impact or validates and applies it as a patch. Every outcome is written as a JSON object
 * inside an HTML body. Failures carry the keys completed, applied, errors and warnings, and each
 * failed check returns at once. The uploaded bytes are read once into a buffer and reused twice:
 * parsed into an XDocument for the patch request, and wrapped in a new MemoryStream for the
 * preview path. After validate or apply, warnings about non-matched conditions are moved out into
 * a separate summarized field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using DataLayer;
using DataLayer.Security;
using SaaS.WebUI.Context;
using SaaS.WebUI.Handlers;
using Newtonsoft.Json;
using System.Xml;
using System.Xml.Linq;


namespace SaaS.WebUI.AdminUI.handlers
{
	public class PackageImportHandler : SaaSWebHandler, IHttpHandler
	{
		#region Implementation of IHttpHandler

		public void ProcessRequest(HttpContext context)
		{
		    // The admin check runs before SessionAssert and before anything is written, and a
		    // failure throws a SaaSException rather than producing a JSON result.
		    if (!Authorization.CanRunAdminTool(new SessionContext(ContextConverter.Convert(HttpContext.Current))))
		        throw new SaaSException("User does not have Admin Privileges to import the package. Please check the user rights or please contact the Administrator ");
			SessionAssert();
			var response = context.Response;
			// Buffering, then clearing the content and headers, means only the single JSON payload
			// written below reaches the client.
			response.BufferOutput = true;
			response.Clear();
			response.ClearHeaders();
			response.ContentType = "text/html";

            Services.JSObject jsObj = new Services.JSObject();
			var errorList = new List<string>();
		    SessionContext sessionContext = new SessionContext(ContextConverter.Convert(context));
            // The name checked below comes from the inputFile request parameter, not from the
            // uploaded file, so both the parameter and at least one posted file must be present.
            string fileName = context.Request.Params["inputFile"];
			if (context.Request.Files.Count == 0 || string.IsNullOrEmpty(fileName))
			{
				errorList.Add("No package file provided");
                jsObj = new Services.JSObject {{"completed", false}, {"applied", false}, {"errors", errorList}, {"warnings", new string[]{}}};
				response.Write(@"<html><body>" + Newtonsoft.Json.JsonConvert.SerializeObject(jsObj) + @"<body></html>");
				return;
			}
			int extensionIndex = fileName.LastIndexOf(".", StringComparison.InvariantCulture);
			// The extension starts at the last dot and is lower-cased, e.g. "Site.MetadataPatch"
			// gives ".metadatapatch"; a name with no dot gives an empty string, which fails the
			// check below.
			string fileType = extensionIndex < 0 ? string.Empty : fileName.ToLowerInvariant().Substring(extensionIndex);
			if (!fileType.Equals(".metadatapatch") && !fileType.Equals(".metadatapackage"))
			{
				errorList.Add(string.Format("The selected package file ({0}) is not a valid package.", fileName));
				jsObj = new Services.JSObject { { "completed", false }, { "applied", false }, { "errors", errorList }, { "warnings", new string[] { } } };
				response.Write(@"<html><body>" + Newtonsoft.Json.JsonConvert.SerializeObject(jsObj, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml }) + @"<body></html>");
				return;
			}

			string operationFlag = context.Request.Params["opFlag"];
            // A missing opFlag means validateNapply. The values acted on later are preview,
            // validate, apply and validateNapply; any other value runs neither step and reports
            // completed true and applied false.
            if(string.IsNullOrEmpty(operationFlag))
                operationFlag = "validateNapply";

		    bool showDetail = false;
            string detailFlag = context.Request.Params["showDetail"];
            if (!String.IsNullOrEmpty(detailFlag))
                showDetail = Boolean.Parse(detailFlag);

            byte[] buffer = new byte[0];
            try
		    {
		        buffer = ReadInputStream(context);
            }
		    catch (Exception ex)
		    {
				errorList.Add(string.Format("The selected package file ({0}) cannot be read by the server: {1}.", fileName, ex.Message));
                jsObj = new Services.JSObject { { "completed", false }, { "applied", false }, { "errors", errorList }, { "warnings", new string[] { } } };
				response.Write(@"<html><body>" + Newtonsoft.Json.JsonConvert.SerializeObject(jsObj, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml }) + @"<body></html>");
				return;
            }
		    XDocument xdoc = new XDocument();
		    try
		    {
                using (MemoryStream ms = new MemoryStream(buffer))
                using (XmlTextReader reader = new XmlTextReader(ms) { XmlResolver = null })
                    xdoc = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
            }
		    catch (Exception ex)
		    {
				errorList.Add(string.Format("The selected package file ({0}) does not contain a patch content: {1}.", fileName, ex.Message));
                jsObj = new Services.JSObject { { "completed", false }, { "applied", false }, { "errors", errorList }, { "warnings", new string[] { } } };
				response.Write(@"<html><body>" + Newtonsoft.Json.JsonConvert.SerializeObject(jsObj, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml }) + @"<body></html>");
				return;
		    }
		    // XName compares against the plain strings with no namespace, so a root such as
		    // Metadata in a namespace fails this check.
		    if (xdoc.Root == null || ((xdoc.Root.Name != "Metadata") && (xdoc.Root.Name != "Package")))
			{
				errorList.Add(string.Format("The selected package file ({0}) does not contain the required root XML tag - Metadata.", fileName));
                jsObj = new Services.JSObject { { "completed", false }, { "applied", false }, { "errors", errorList }, { "warnings", new string[] { } } };
				response.Write(@"<html><body>" + Newtonsoft.Json.JsonConvert.SerializeObject(jsObj, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml }) + @"<body></html>");
				return;
			}

		    // The migration changes the parsed document, which is what the patch request uses; the
		    // preview path below reads the raw buffer instead.
		    ApplyRecIdMigration(xdoc);

			if (operationFlag == "preview")
			{
				try
				{
                    String backupFileName = fileName;
                    // Keeps only the part after the last backslash, e.g.
                    // "C:\pkgs\a.metadatapackage" becomes "a.metadatapackage".
                    if (fileName.Contains(@"\"))
                        backupFileName = fileName.Substring(fileName.LastIndexOf(@"\", StringComparison.InvariantCulture) + 1);
                    
                    jsObj = PackageImpactSummaryHandler.GetPackageImpactDetails(new MemoryStream(buffer), sessionContext, showDetail, backupFileName);
                }
				catch (Exception ex)
				{
					errorList.Add(string.Format("The selected package file ({0}) run inro error - {1}.", fileName, ex.Message));
                    jsObj = new Services.JSObject { { "completed", false }, { "applied", false }, { "errors", errorList }, { "warnings", new string[] { } } };
					response.Write(@"<html><body>" + Newtonsoft.Json.JsonConvert.SerializeObject(jsObj, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml }) + @"<body></html>");
					return;
				}

				// The preview object is written as returned, without the warning split used for
				// validate and apply.
				response.Write(@"<html><body>" + Newtonsoft.Json.JsonConvert.SerializeObject(jsObj, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml }) + @"<body></html>");
				return;
			}

		    try
		    {
                var userId = sessionContext.LoginID();
		        var request = new MetadataServices.PatchRequest
		        {SessionCookie = "", Patch = xdoc.Root, BackupDatabase = false, DataFlags = new HashSet<string>(), OpFlag = operationFlag };
		        // The result starts with empty arrays, so result.Errors.Any() below works even
		        // when no validation pass ran.
		        var result = new MetadataServices.PatchResponse { Errors = new string[] { }, Warnings = new string [] { }, Applied = false, Status = Extensions.HttpAuthStatus.OK };
			    bool validate = operationFlag == "validate" || operationFlag == "validateNapply";
                // validate runs only the first call, apply only the second, and validateNapply
                // both, with apply skipped if validation left any errors.
                bool apply = operationFlag == "apply" || operationFlag == "validateNapply";
			    var ret = true;
				// The thread-level command timeout set here is put back to 0 in the finally block,
				// which also runs after the returns inside this try.
				DataLayer.Command.SetThreadLevelCommandTimeout(DDL.GetConfiguredThreadLevelDbDmlTimeoutSeconds());
		        if (validate)
			    {
					// The same request and result objects go to both ApplyPatch calls, so errors
					// collected here block the apply step.
					ret = (new MetadataServices.MetadataManager()).ApplyPatch(request, sessionContext, userId, result);
                    Management.ManagementInstance.ValidateSession(sessionContext.SessionKey(), true, sessionContext.LoginID());
			    }
			    bool applied = false;
                if (apply && !result.Errors.Any())
			    {
					// The last argument is true only for a pure apply, that is, when no validation
					// pass ran first.
					ret = (new MetadataServices.MetadataManager()).ApplyPatch(request, sessionContext, userId, result, true, operationFlag == "apply");
			       // applied reflects only the return value of the apply call; completed reflects
			       // whichever call ran last.
			       applied = ret;
                    Management.ManagementInstance.ValidateSession(sessionContext.SessionKey(), true, sessionContext.LoginID());
			    }
                jsObj = new Services.JSObject { { "completed", ret }, { "applied", applied }, { "errors", result.Errors }, { "warnings", result.Warnings } };
                jsObj = CheckandUpdateNonMatchConditionsWarnings(jsObj);
                response.Write(@"<html><body>" + Newtonsoft.Json.JsonConvert.SerializeObject(jsObj,new JsonSerializerSettings{StringEscapeHandling = StringEscapeHandling.EscapeHtml}) + @"<body></html>");
				return;
			}
		    catch (Exception ex)
		    {
		        var logAccess = new ServiceManager.Logging.LogAccess();
		        logAccess.LogError(ServiceManager.Logging.SubSystemID.AAN_WEB_USER_INTERFACE, new ServiceManager.Logging.LoggingContext(new SessionContext(ContextConverter.Convert(HttpContext.Current)).ApplicationID()), ex);
                errorList.Add(ex.Message);
                jsObj = new Services.JSObject { { "completed", false }, { "applied", false }, { "errors", errorList }, { "warnings", new string[] { } } };
                response.Write(@"<html><body>" + Newtonsoft.Json.JsonConvert.SerializeObject(jsObj) + @"<body></html>");
                return;
		    }
		    finally
		    {
		        DataLayer.Command.SetThreadLevelCommandTimeout(0);
		        sessionContext.ClearAdditionalData();
		    }
		}

	    /// <summary>
	    /// Allocates a buffer of the file stream's Length and reads until it is full or Read
	    /// returns 0, so a short stream leaves the remaining bytes at zero. Failures are logged and
	    /// rethrown as a plain Exception with a prefixed message, which ProcessRequest puts into
	    /// its error text.
	    /// </summary>
	    private byte[] ReadInputStream(HttpContext context)
	    {
	        try
	        {
	            HttpRequest request = context.Request;
	            byte[] buff = new byte[request.Files[0].InputStream.Length];
	            Stream input = request.Files[0].InputStream;
	            int offset = 0, read;
	            while (offset < buff.Length && (read = input.Read(buff, offset, buff.Length - offset)) > 0)
	                offset += read;
	            return buff;
	        }
	        catch (Exception ex)
	        {
            	const string errMsg = "Input stream read error - "; 
	            string message = errMsg + ex.Message;
                var logAccess = new ServiceManager.Logging.LogAccess();
                logAccess.LogError(ServiceManager.Logging.SubSystemID.AAN_WEB_USER_INTERFACE, new ServiceManager.Logging.LoggingContext(new SessionContext(ContextConverter.Convert(HttpContext.Current)).ApplicationID()), ex, message);
	            throw new Exception(message);
	        }
	    }

		/// <summary>
		/// Returning false makes ASP.NET use a new instance for each request.
		/// </summary>
		public bool IsReusable
		{
			get { return false; }
		}

        /// <summary>
        /// Returns a copy of the object in which warnings that IsNonMatchedConditionWarning matches
        /// are removed from "warnings" and summarized under "nonMatchedConditions". For example,
        /// ["A", "cond"] where only "cond" matches gives warnings ["A"] and a summary built from
        /// ["cond"]. A null input returns null, and any exception returns the original object
        /// unchanged.
        /// </summary>
        public Services.JSObject CheckandUpdateNonMatchConditionsWarnings(Services.JSObject jsObj)
        {
            if (jsObj != null)
            {
                Services.JSObject newJsObj = new Services.JSObject(jsObj);
                var warnings = new List<string>();
                try
                {
                    // If the stored warnings value is not a string[], this cast throws, and the
                    // catch returns the input unchanged.
                    var packageWarnings = (string[]) jsObj["warnings"];
                    warnings.AddRange(packageWarnings);
                    var nonMatchCondtionWarnings = warnings?.FindAll(warn => MetadataServices.PredicateOrMatchedTenantId.ConditionsStringHandler.IsNonMatchedConditionWarning(warn));
                    var remainingWarnings = warnings?.FindAll(warn => MetadataServices.PredicateOrMatchedTenantId.ConditionsStringHandler.IsNonMatchedConditionWarning(warn) == false);
                    newJsObj["warnings"] = remainingWarnings?.ToArray();
                    newJsObj["nonMatchedConditions"] =
                        MetadataServices.PredicateOrMatchedTenantId.ConditionsStringHandler
                            .GetNonMatchedConditionsStringsSummary(nonMatchCondtionWarnings?.ToArray());
                    return newJsObj;
                }
                catch (Exception)
                {
                    return jsObj;
                }
            }
            else
                return null;
        }

		#endregion
	}

}
