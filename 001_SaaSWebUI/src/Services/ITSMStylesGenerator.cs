/*
 * Exposes one script-callable web method that turns a style definition dictionary and a profile id
 * into CSS text, passing both unchanged to StylesGeneratorController.GetPreviewStyleForITSM and
 * returning the string it produces.
 */
using System.Collections.Generic;
using System.Web.Services;
using System.Web.Script.Services;
using SaaS.WebUI;
using JsonReadWrite;
using DataLayer;
using Microsoft.Data.SqlClient;
using SaaS.WebUI.Services.Controllers;

namespace SaaS.WebUI.Services
{
    [WebService]
    [ScriptService]
    public class ITSMStylesGenerator : AppWebService
    {
		public ITSMStylesGenerator() { }
		public ITSMStylesGenerator(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) { }
		[WebMethod]
        public string GenerateCssFromDefinition(Dictionary<string, object> definition, string profileId)
        {
            return StylesGeneratorController.GetPreviewStyleForITSM(definition, profileId);
        }
	}
}
