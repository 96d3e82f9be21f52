/*
 * Script-callable pass-through to FlexListController: both web methods forward their arguments
 * unchanged and append the request's SessionContext, so all list and attachment retrieval happens
 * in the controller.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Web.Services;
using System.Data.SqlClient;
using DataLayer;
using DataLayer.Builders;
using DataLayer.Extensions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.Extensions;
using SaaS.WebUI;
using DataLayer.Presentation;
using MetaDataDefinition.Extensions;
using HEAT.Form;

namespace SaaS.WebUI.Services
{
  [ScriptService]
  [GenerateScriptType(typeof(Currency))]
  public class FlexListService : AppWebService
  {
    public FlexListService() { }
    public FlexListService(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext) { }

    [WebMethod(Description = "")]
    public List<Dictionary<string, object>> GetContentForList(string parentTableRef, string parentRecId,
      Dictionary<string, List<string>> tablesWithFields, string relationTag, Dictionary<string, Dictionary<string, int>> fieldsLengthRestrictions,
      Dictionary<string, List<string>> relationShips, Dictionary<string, string> SavedSearches)
    {
      // Parent table and record, per-table field lists, relation tag, length restrictions,
      // relationships and saved searches are passed in the same order they arrive, with
      // SessionContext added last.
      return FlexListController.GetContentForList(parentTableRef, parentRecId, tablesWithFields, relationTag, fieldsLengthRestrictions,
        relationShips, SavedSearches, SessionContext);
    }

    [WebMethod(Description = "")]
    public List<Dictionary<string, object>> GetAttachmentsForObjects(string objectType, string parentRecId, 
      List<string> fields, string relation)
    {
      return FlexListController.GetAttachmentsForObjects(objectType, parentRecId, fields, relation, SessionContext);
    }
  }
}
