/*
 * Serves the service catalog designer as an ASP.NET script web service. Browser code calls its web
 * methods to list services, validation lists, business object fields, quick actions, languages,
 * locations and org units, and to load, save, copy and remove request offerings, drafts and
 * parameter templates. It also parses parameter expressions and reads and writes access-control
 * items. Most methods first assert the session, and the publication methods also assert the
 * service catalog license, before passing the request's SessionContext and, where needed, the
 * ASP.NET Core HttpContext to static controllers. Writes either commit a Connection transaction
 * only on success, or run an scObjectTransaction (execute, check errors, assign real ids, commit,
 * then save change-log data). Small private static helpers are handed to controllers as callbacks,
 * and GetRequestOfferings over-fetches grid rows that TransformGridRows filters by access rights
 * and trims back to the page size.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script;
using System.Web.Script.Services;
using System.Web.Services;
using System.Web.Script.Serialization;
using System.Configuration;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using CentralConfig.Contract;

using SaaS.Localization.Infrastructure.Controllers;
using SaaS.Shared;
using SaaS.Shared.CodeContracts;
using SaaS.Shared.DataContracts;
using SaaS.Shared.Extensions;
using SaaS.Shared.Http;
using SaaS.Shared.LicenseService;
using SaaS.Shared.Offering;
using SaaS.Shared.ServiceAPIAdapter;
using SaaS.WebUI.Action;
using SaaS.WebUI.AttachmentBrowser;
using SaaS.WebUI.Attachments;
using SaaS.WebUI.DatePicker;
using SaaS.WebUI.Diagram;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.FileLoader;
using SaaS.WebUI.FileUploadHandler;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.ImageLibrary;
using SaaS.WebUI.KnownFolders;
using SaaS.WebUI.Licensing;
using SaaS.WebUI.ListTemplate;
using SaaS.WebUI.MetadataServices;
using SaaS.WebUI.ObjectWorkspace;
using SaaS.WebUI.Objects;
using SaaS.WebUI.Services;
using SaaS.WebUI.Settings;
using SaaS.WebUI.WorkspaceLayout;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.Bundles;
using SaaS.WebUI.Manifest;

using DataLayer;
using DataLayer.ExpressionParsing;
using static DataLayer.ExpressionStatus;
using static DataLayer.ExpressionFunction;
using DataLayer.Mapping;
using static DataLayer.Meta;
using DataLayer.MetaTranslator;
using DataLayer.Modeling;
using DataLayer.Modeling.MetaMeta.Associations;
using DataLayer.Modeling.MetaMeta.Domains.Schema;
using DataLayer.Modeling.MetaMeta.Domains.U2Application;
using DataLayer.Modeling.StandardTypes;
using DataLayer.Modeling.StandardTypes.Expression.ArgumentCheck;
using DataLayer.Objects.SnapShot;
using DataLayer.TableDef;
using DataLayer.Security;
using DataLayer.Features;

using DataContracts = SaaS.Shared.DataContracts;

using HEAT.KnowledgeBase;
using HEAT.KnowledgeBase.Controllers;
using HEAT.ObjectMatching;
using HEAT.ObjectMatching.Controllers;
using HEAT.ObjectMatching.Models;
using HEAT.SelfService;
using HEAT.SelfService.Controllers;
using HEAT.ServiceCatalog.Models;
using HEAT.ServiceCatalog.Models.Access;
using HEAT.ServiceCatalog.Models.Fulfillment;
using HEAT.ServiceCatalog.Models.Offering;
using HEAT.ServiceCatalog.Models.Publication;
using HEAT.ServiceCatalog.Models.ServiceReqLayoutDefinition;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using HEAT.ServiceCatalog.Models.Subscription;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Validation;
using HEAT.ValidationList;
using HEAT.ValidationList.Models;
using HEAT.ValidationList.Controllers;
using HEAT.WebUI.ChangeLogger;

using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.Snapshot;
using SaaS.WebUI.Context;
using ExpressionHelper = HEAT.Form.FormServiceController.ExpressionHelper;
using HEAT.ServiceCatalog.Utility;
using AppServer.Contract;
using Authorization = global::DataLayer.Security.Authorization;

namespace SaaS.WebUI.ServiceCatalog
{
	#region DEF
	/// <summary>
	/// ScriptService lets browser script call the WebMethods below with JSON; every method marked
	/// WebMethod becomes a callable endpoint, while public methods without the attribute, such as
	/// RemoveServiceReqTemplate and ParseValidationConstraints, are not exposed that way.
	/// </summary>
	[ScriptService]
	public class ServicePublication : ServiceCatalogService
	{
		/// <summary>
		/// ASP.NET Core form of the current request's context, set once by whichever constructor
		/// runs; it is passed to controllers for drafts, publication saves, template removal,
		/// copying and change logging.
		/// </summary>
		private Microsoft.AspNetCore.Http.HttpContext _httpContextCore;

        public ServicePublication() : base()
        {
            // The ASMX runtime creates the service through this parameterless constructor, so the
            // classic HttpContext.Current is converted into the Core context that the controllers
            // expect.
            _httpContextCore = ContextConverter.Convert(System.Web.HttpContext.Current);
        }
        public ServicePublication(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
            // Used when a caller already holds a Core HttpContext; the same instance goes to the
            // base class and is kept here.
            _httpContextCore = httpContext;
        }

		/// <summary>
		/// Status texts for the lifecycle states of a publication, exposed as public constants.
		/// </summary>
		public const string StatusPublishedAuto = "Published (Automatic)";
		public const string StatusPublished = "Published";
		public const string StatusDesign = "Design";
		public const string StatusDraft = "Draft";


		[WebMethod(EnableSession = false, Description = "Return list of QA")]
		public List<string[]> GetObjectQuickActionsByType(string tableRef, string type)
		{
			SessionAssert();
            
            // The list always starts with a "none" entry whose label is localized, so the caller
            // gets at least that one option even when tableRef or type is empty and no lookup
            // happens.
            List<string[]> result = new List<string[]>() { new string[] { "none", S._S("None") } };
			if (!string.IsNullOrEmpty(tableRef) && !string.IsNullOrEmpty(type))
			{
				// Actions are filtered by type for the current application user, and each one
				// becomes a two-item array of action id and name, placed after the "none" entry.
				List<ActionListItem> actions = ActionController.GetActionsListByType(tableRef, this.AppUser, type, this.SessionContext);
                
				result.AddRange(actions.Select(item => new string[] { item.ActionId.ToString(), item.Name }));
			}
            
            return result;
		}


		[WebMethod(EnableSession = false, Description = "Return list of available services")]
		public List<Array> GetServices(string query)
		{
			SessionAssert();
			// The third argument is true here, whereas GetServicesForFilters passes false for the
			// same query.
			return ServiceController.GetServices(this.SessionContext, query, true);
		}


		[WebMethod]
		public List<Array> GetRelatedObjects(string tableRef)
		{
			SessionAssert();
            // The resolver that maps a validation list full name to its name is passed as a method
            // group, so the search controller can call back into the validation list controller
            // while it builds the related-object list.
            return SearchController.GetXToOneRelatedObjects(tableRef, SCValidationListController.GetValidationListNameByFullName, this.SessionContext);
		}


		[WebMethod(EnableSession = false, Description = "Return list of available services")]
		public List<Array> GetServicesForFilters(string query)
		{
			SessionAssert();

			// The controller result is a fresh list that is changed in place by the insert below.
			List<Array> result = ServiceController.GetServices(this.SessionContext, query, false); //false does not process SC9
			// An "All Services" entry with id "1" goes in at index 0, so filter dropdowns offer it
			// before any real service.
			result.Insert(0, new string[] { "1", S._S("All Services") });
			return result;
		}


		[WebMethod(EnableSession = false, Description = "Return list of validation lists")]
		public List<Array> GetValidationLists(string query)
		{
			SessionAssert();
			// The query text is passed through unchanged; filtering is left to the validation list
			// controller.
			return SCValidationListController.GetValidationLists(query, this.SessionContext);
		}


		[WebMethod(EnableSession = false, Description = "Return list of validation lists")]
		public ValidationListsResult GetValidationListsWithFields(string query)
		{
			SessionAssert();

			ValidationListsResult result = SCValidationListController.GetValidationListsWithFields(query, this.SessionContext);
			// Any errors the controller collected are cleared before the result is returned, so
			// the client receives the lists without an error payload.
			result.errors.Clear();
			return result;
		}


		[WebMethod]
		public List<Array> GetBusinessObjectFields(string tableRef)
		{
			SessionAssert();
            // Each field row carries its type name in column index 2, and only rows of the listed
            // scalar types are kept; a field of any other type is dropped from the list.
            return SearchController.GetFieldsList(tableRef, string.Empty, SCValidationListController.GetFieldsFromValidationListByFullName, this.SessionContext)
				.Where(r => r.GetValue(2) == "string"
					|| r.GetValue(2) == "list"
					|| r.GetValue(2) == "date"
					|| r.GetValue(2) == "datetime"
					|| r.GetValue(2) == "boolean"
					|| r.GetValue(2) == "number"
					|| r.GetValue(2) == "float"
					|| r.GetValue(2) == "time")
				.ToList();
		}

		[WebMethod]
		public List<Array> GetBusinessObjectFieldsWithBinary(string tableRef)
		{
			SessionAssert();
			// Same filter as GetBusinessObjectFields, with "binary" added as one more accepted
			// type.
			return SearchController.GetFieldsList(tableRef, string.Empty, SCValidationListController.GetFieldsFromValidationListByFullName, this.SessionContext)
				.Where(r => r.GetValue(2) == "string"
					|| r.GetValue(2) == "list"
					|| r.GetValue(2) == "date"
					|| r.GetValue(2) == "datetime"
					|| r.GetValue(2) == "boolean"
					|| r.GetValue(2) == "number"
					|| r.GetValue(2) == "float"
					|| r.GetValue(2) == "time"
					|| r.GetValue(2) == "binary")
				.ToList();
		}

		[WebMethod(EnableSession = false, Description = "Return list of validation lists")]
		public List<string[]> GetNumberFieldsByTableRef(string query, string validationListId)
		{
			SessionAssert();
			// The validationListId narrows the number fields returned for the given query.
			List<string[]> result = SCValidationListController.GetNumberFieldsByTableRef(query, validationListId, this.SessionContext);
			// An entry with an empty id and a localized "None" label is prepended, so the user can
			// pick no field.
			result.Insert(0, new string[] { "", S._S("None") });
			return result;
		}


		/// <summary>
		/// HEAT-35969 : Fetches pricelist object link fields.
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Return list of links to FRS_PriceListItem table")]
		public List<string[]> GetPriceListLinkFieldsByTableRef(string query, string validationListId)
		{
			SessionAssert();
			// Same pattern as GetNumberFieldsByTableRef: the controller list gets a "None" entry
			// with an empty id at the top.
			List<string[]> result = SCValidationListController.GetPriceListLinkFieldsByTableRef(query, validationListId, this.SessionContext);
			result.Insert(0, new string[] { "", S._S("None") });
			return result;
		}


		[WebMethod(EnableSession = false, Description = "Return ValidationLisDef for a recId")]
		public SCValidationListDef GetValidationListDef(string recId)
		{
			SessionAssert();
			// The connection exists only for this one lookup and is disposed as soon as the
			// definition has been read.
			using (var conn = new Connection(this.SessionContext))
			{
                return SCValidationListController.GetValidationDef(recId, conn);
			}
		}

		[WebMethod(EnableSession = false, Description = "Return Business Object for a recId")]
		public Dictionary<string, object> GetBOFieldValues(string vlistRecId, string recId, List<string> fieldList)
		{
			SessionAssert();
			// The requested field names are passed on unchanged; the dictionary maps those fields
			// to the values read for the record.
			return ServiceReqController.GetBOFieldValues(vlistRecId, recId, fieldList, this.SessionContext);
		}

		[WebMethod(EnableSession = false, Description = "Get the attachment ID associated with a specific business object")]
		public string GetAttachmentIdForBusinessObject(string boName, string boRecId, string attachmentIdField)
		{
			SessionAssert();
			// Resolves the attachment id held in the named field of the given business object
			// record.
			return AttachmentController.GetAttachmentIdForBusinessObject(this.SessionContext, boName, boRecId, attachmentIdField);
		}

		[WebMethod(EnableSession = false, Description = "Return List of ValidationLisDefs for a List of recIds")]
		public List<SCValidationListDef> GetValidationDefs(List<string> recIds)
		{
			SessionAssert();
			// Each id goes through GetValidationListDef, which asserts the session and opens its
			// own connection per id; entries for which it returns null are dropped, so the result
			// can be shorter than the input and keeps the input order.
			return recIds
				.Select(GetValidationListDef)
				.Where(def => def != null)
				.ToList();
		}


		[WebMethod(EnableSession = false, Description = "Return a FieldsTreeData for a tableRef")]
		public TableOrRef GetFieldsTreeDataTableDef(string tableRef)
		{
			SessionAssert();
            // The full FieldsTreeData is built, and only its TableDef part is returned to the
            // caller.
            return GetFieldsTreeData(tableRef).TableDef;
		}


		[WebMethod(EnableSession = false, Description = "Return FieldsTreeData for a tableRef")]
		public FieldsTreeData GetFieldsTreeData(string tableRef)
		{
            SessionAssert();

            // An empty string is passed as the second argument of the designer controller call.
            return DesignerController.GetFieldsTreeData(tableRef, string.Empty, SessionContext);
		}


		[WebMethod(EnableSession = false, Description = "Return Dictionary map of FieldsTreeData for a list of vlist recIds")]
		public List<TableOrRef> GetFieldsTreeDataTableDefList(List<string> vlistRecIds)
		{
			SessionAssert();

            List<TableOrRef> result = new List<TableOrRef>();
            // For each validation list id, the definition is looked up, ids with no definition are
            // skipped, and the fields tree of that list's TableRef is loaded; each step opens its
            // own connection, so a long id list costs a connection per call.
            foreach (string vlistRecId in vlistRecIds)
			{
                SCValidationListDef vlistDef = GetValidationListDef(vlistRecId);
                if (vlistDef != null)
                {
                    var fieldsSetData = GetFieldsTreeData(vlistDef.TableRef);
                    result.Add(fieldsSetData.TableDef);
                }
			}
			return result;
		}


		[WebMethod(EnableSession = false, Description = "Get publication data draft")]
		public ServiceReqTemplateData GetPublicationDraft(string strOrigRecId)
		{
			// The license check runs before the session check, so an unlicensed tenant fails on
			// the license even with a valid session.
			LicensedFeatures.AssertServiceCatalog();
			SessionAssert();

			// CreatExecuteAction is passed as a factory, so the draft controller can create a new
			// DataLayer ExecuteAction whenever it needs one.
			return DraftController.GetPublicationDraft(
				this.SessionContext,
                _httpContextCore,
				strOrigRecId,
				new LocalizationBaseController(),
				CreatExecuteAction);
		}


		[WebMethod(EnableSession = false, Description = "Get publication data")]
		public ServiceReqTemplateData GetPublication(string strRecId)
		{
			LicensedFeatures.AssertServiceCatalog();
			SessionAssert();

			using (var conn = new Connection(this.SessionContext))
			{
				// The template is loaded as type Publication, with null as the second argument and
				// a new localization controller for translated texts.
				return ServiceReqTemplateController.GetRequestTemplate(
					strRecId, 
					null, 
					conn, 
					ServiceReqTemplateType.Publication, 
					this.SessionContext, 
					new LocalizationBaseController());
			}
		}


		/// <summary>
		/// Save As publication
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Save As publication")]
		public PublicationBrief SaveAsPublication(string strOriginalRecId, string strNewServiceName)
		{
			LicensedFeatures.AssertServiceCatalog();
			SessionAssert();

			// Besides the execute-action factory, the controller receives GetSessionCsrfToken and
			// ThrowUserException as callbacks; it can read the session's CSRF token and abort with
			// a user validation error without depending on this web layer.
			return ServicePublicationController.SaveAsPublication(
				this.SessionContext,
				_httpContextCore,
				strOriginalRecId,
				strNewServiceName,
				new LocalizationBaseController(),
				CreatExecuteAction,
				GetSessionCsrfToken,
				ThrowUserException);
		}


		/// <summary>
		/// Update publication
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Update publication")]
		public PublicationBrief UpdatePublication(ServiceReqTemplateData data, bool bDraft, bool bNew, List<AccessItem> accessItems, bool autoSubscribe)
		{
			LicensedFeatures.AssertServiceCatalog();
			SessionAssert();

            // The flags decide between a draft save and a new publication, and autoSubscribe
            // together with accessItems are passed on too; attachments configuration and
            // expression parsing are supplied as callbacks.
            return ServicePublicationController.UpdatePublication(
				this.SessionContext,
				_httpContextCore,
				data,
				bDraft,
				bNew,
				accessItems,
				autoSubscribe,
				new LocalizationBaseController(),
				CreatExecuteAction,
				GetAttachmentsConfiguration,
				ParseExpression,
				ThrowUserException);
		}


		[WebMethod(EnableSession = false, Description = "Get Default Service Request Layout")]
		public string GetDefaultServiceReqLayoutString()
		{
			LicensedFeatures.AssertServiceCatalog();
			SessionAssert();

			// The default layout definition is read for the current session.
			ServiceReqLayoutDefiniton layout = ServiceReqTemplateController.GetDefaultLayoutDef(this.SessionContext);
			// The layout is serialized to a JSON string here, so the client receives a string that
			// it has to parse itself instead of an object.
			return new JavaScriptSerializer().Serialize(layout);
		}


		[WebMethod(Description = "Remove publication")]
		public bool RemoveDesign(string strRecId)
		{
			LicensedFeatures.AssertServiceCatalog();
			SessionAssert();

			// Removal runs inside one transaction on this connection, which is disposed when the
			// block exits on any path.
			using (var conn = new Connection(this.SessionContext))
			{
				ITransaction trans = conn.StartTransaction();

				// An empty id short-circuits the condition, so the controller is never called and
				// the transaction is rolled back.
				if (!string.IsNullOrEmpty(strRecId) && ServiceReqTemplateController.RemoveDesignReqTemplate(strRecId, this.SessionContext.LoginID(),
                    this.SessionContext, _httpContextCore, conn, new LocalizationBaseController()))
				{
					// The commit happens only when the controller reports success; a false result
					// falls through to the rollback and the method returns false.
					trans.Commit();
					return true;
				}
				trans.Rollback();
				return false;
			}
		}


		[WebMethod(EnableSession = false, Description = "Remove draft")]
		public bool RemoveDraft(string strRecId)
		{
			LicensedFeatures.AssertServiceCatalog();
			SessionAssert();

			// Delegates to RemoveServiceReqTemplate with the Draft type; the license and session
			// checks run again inside it.
			return RemoveServiceReqTemplate(strRecId, ServiceReqTemplateType.Draft);
		}


		/// <summary>
		/// Shared removal path for a template of the given type; it is public but has no WebMethod
		/// attribute, and it returns true only when the controller confirms removal and the
		/// transaction commits.
		/// </summary>
		public bool RemoveServiceReqTemplate(string strRecId, ServiceReqTemplateType ptype)
		{
			LicensedFeatures.AssertServiceCatalog();
			SessionAssert();

			using (var conn = new Connection(this.SessionContext))
			{
				var trans = conn.StartTransaction();

				// The admin role names are put in a case-insensitive set, so a role named
				// "administrator" would match "Administrator".
				var globalRoles = new HashSet<string>(SecurityAdministration.GetAdminRoles(), StringComparer.InvariantCultureIgnoreCase);
				// isAdmin is true when any role of the current user is in that set; it is passed
				// to the draft controller along with the login id.
				var isAdmin = Authorization.GetCurrentUserRoleNames(this.SessionContext).Any(p => globalRoles.Contains(p.Name));

				if (!string.IsNullOrEmpty(strRecId))
				{
					// With an empty strRecId the controller is skipped and the transaction is
					// rolled back, giving false.
					if (DraftController.RemoveDraftReqTemplate(strRecId, this.SessionContext.LoginID(), ptype, this.SessionContext,
						conn, isAdmin))
					{
						trans.Commit();
						return true;
					}
				}
				trans.Rollback();
				return false;
			}
		}


        /// <summary>
        /// Returns the request offering grid as a JSON string: the grid loads up to 1000 rows, the
        /// query is adjusted through the OnQueryCreated hook, and TransformGridRows then filters
        /// the rows by per-offering access rights and trims them to the caller's page size.
        /// </summary>
        [WebMethod(Description = "Return list of request templates")]
        public string GetRequestOfferings(List<SearchSource> sources, List<SearchCondition> searchQuery, GridParams gp)
        {
            LicensedFeatures.AssertServiceCatalog();
            SessionAssert();

            ITableMetaData tableDef;
            bool hasObjectLevelRightForAllOfferingsBo;
            //add the necessary fields if not already added
            gp.GridDefName = "WebUIServiceReqTemplate";
            gp.AddFields = new List<string>() { "RecId", "CreatedDateTime", "IsFormOffering", "IsExternal",
                "[ServiceReqTemplateEntityAccess#.EntityAccess]CanCopy", "[ServiceReqTemplateEntityAccess#.EntityAccess]CanEdit", "[ServiceReqTemplateEntityAccess#.EntityAccess]CanDelete"};

            // The session context is captured in a local so that the query lambda below uses this
            // value.
            var context = this.SessionContext; //used in the lamda expressions

            using (var cs = new Connection(context))
            {
                // The access business object must exist before any grid work starts; without it a
                // localized UserInterfaceException tells the user to update the database.
                if (!AccessController.IsNewSettingsExist(context, cs))
                {
                    throw new UserInterfaceException(S._E("BO Frs_ServiceCatalog_Access is not found. Update your database"));
                }
            }

            // "_Top_" and "_All_" are marker conditions recognised by their FieldValue; they are
            // found here and removed from searchQuery inside the query hook.
            var top = searchQuery.FirstOrDefault(condition => condition.FieldValue == "_Top_");
            var all = searchQuery.FirstOrDefault(condition => condition.FieldValue == "_All_");
            // The caller's page size is kept for the final trim, with 0 meaning a default of 50.
            int pageSize = gp.PageSize == 0 ? 50 : gp.PageSize;

            // The grid then loads 1000 rows, so rows that are later removed for missing rights or
            // duplicate ids can still leave enough to fill the requested page.
            gp.PageSize = 1000;

            //load data and adjust the totals to account for any DB specific filter logic
            var gd = new GridData2(gp, this.SessionContext);
            string user, userId;
            List<string> orgUnits = new List<string>() { "7160555EEB234EEEB774827F541D700C" };

            tableDef = Readonly.Get<ITableMetaData>("ServiceReqTemplate#", SessionContext, null);
            // Whether the user holds the Create right on the ServiceReqTemplate# table is passed
            // to the access-rights lookup below.
            hasObjectLevelRightForAllOfferingsBo = Authorization.HasObjectRight(SessionContext, tableDef, SecurityRight.Create);

            using (var unitOfWorkConnection = new Connection(context))
            {
                // The user name from this call is passed to the access-rights lookup; the user id
                // is not used afterwards.
                UserInfoController.RetrieveUserInfo(out user, out userId, context);
                string locationId = LocationController.GetLocationIdCurrentUserBelongsTo(SessionContext);
                Dictionary<string, Tuple<bool, bool, bool, bool, bool>> accessRightsNew;
                if (LocationController.IsLocationServiceEnabled(unitOfWorkConnection, SessionContext))
                {
                    Dictionary<string, HEAT.SelfService.Models.Locations.Location> linkableLocationsMap = new Dictionary<string, HEAT.SelfService.Models.Locations.Location>();
                    if(locationId != null)
                    {
                        LocationController.BuildUnitOfWorksTree(SessionContext, linkableLocationsMap);
                        if (linkableLocationsMap.ContainsKey(locationId))
                        {
                            orgUnits.AddRange(linkableLocationsMap[locationId].GetChildrenIds());
                        }
                    }
                }
                // The result maps offering RecId to five flags; TransformGridRows reads Item1 as
                // copy, Item2 as edit (and as the condition for keeping the row) and Item3 as
                // delete.
                accessRightsNew = ServiceReqTemplateController.GetAccessRightsNew(SessionContext, unitOfWorkConnection, null, user, context.LoginID(), hasObjectLevelRightForAllOfferingsBo);

                // Runs when the grid builds its query. The full-text condition is added first,
                // while searchQuery still holds any marker conditions; the markers are then
                // removed from the caller's list before the remaining conditions become search
                // info.
                gd.OnQueryCreated += query =>
                                {
                                    KnowledgeController.AddFulltextCondition(context, query, "ServiceReqTemplate#", searchQuery, false, true);

                                    if (top != null)
                                    {
                                        searchQuery.Remove(top);
                                        // With "_Top_", offerings are ordered by UsageCount
                                        // descending before any other ordering added below.
                                        query.AddOrderBy(r => r.tf["UsageCount"], OrderByDirection.OrderByDesc);
                                    }
                                    if (all != null)
                                    {
                                        searchQuery.Remove(all);
                                    }

                                    // The remaining conditions are applied to the query's first
                                    // table as search info for ServiceReqTemplate#.
                                    GridData2.AddSearchInfoToQuery(context, query, query.FirstTable, new GridSearchInfo { ObjectName = "ServiceReqTemplate#", Query = searchQuery }, false, null);

                                    //add sorting
                                    if (gp.SortField != "CreatedDateTime")
                                        query.AddOrderBy(r => r.of["ServiceReqTemplate", "CreatedDateTime"], OrderByDirection.OrderByDesc);
                                };
                // GetRows returns the grid JSON, which is rewritten for access rights and the
                // original page size before it goes back to the client.
                return TransformGridRows(gd.GetRows(), pageSize, accessRightsNew, this.SessionContext);
            }             
        }


		/// <summary>
		/// Rewrites grid JSON in place. Rows with a RecId already seen, with no entry in
		/// accessValues, or whose Item2 flag is false are removed; kept rows get their copy, edit
		/// and delete columns overwritten from the flags; the list is then cut to pageSize and the
		/// paging counts are recomputed. Example: pageSize 50, startRow 0, 1000 rows loaded and 120
		/// passing gives 50 rows, numberRows 50 and totalRows 120; with 30 passing, all counts are
		/// 30.
		/// </summary>
		private static string TransformGridRows(string rows, int pageSize, Dictionary<string, Tuple<bool, bool, bool, bool, bool>> accessValues, ISessionContext sessionContext = null)
		{
			// Holds the RecIds already kept, so a second row for the same offering is dropped and
			// the set size equals the number of kept rows.
			HashSet<string> checkedOfferings = new HashSet<string>();

			// The feature flag key comes from the RequestOfferingBulkUpload app setting; the state
			// starts as Deleted, so the select column is added only when a flag with that key
			// exists in a non-Deleted state.
			var featureFlag = Convert.ToString(ConfigurationManager.AppSettings["RequestOfferingBulkUpload"]);
			UserFeatureState featureflagState = UserFeatureState.Deleted;

			// If parsing yields null, the original string is returned unchanged at the end.
			JObject resultRows = JsonReadWrite.JObjectCustomWrapper.Parse(rows, null);
			if (resultRows != null)
			{
				var metaData = resultRows.SelectToken("metaData");
				if (metaData != null)
				{
					var pagingInfo = metaData.SelectToken("pagingInfo");
					// The requested page size replaces the 1000 used for loading, so the client
					// pages with its own size.
					pagingInfo["pageSize"] = pageSize;
					// startRow is the offset of this page, added to the kept count for the total
					// figures below.
					int startRow = pagingInfo["startRow"].Value<int>();

					var fields = metaData.SelectToken("fields");

					if (fields != null)
					{
						// Each field entry has a name and a mapping, and the mapping is the key
						// under which the row stores that field's value.
						var recIdField = fields.FirstOrDefault(p => p.SelectToken("name").Value<string>() == "RecId");
						var canCopyField = fields.FirstOrDefault(p => p.SelectToken("name").Value<string>() == "[ServiceReqTemplateEntityAccess#.EntityAccess]CanCopy");
						var canEditField = fields.FirstOrDefault(p => p.SelectToken("name").Value<string>() == "[ServiceReqTemplateEntityAccess#.EntityAccess]CanEdit");
						var canDeleteField = fields.FirstOrDefault(p => p.SelectToken("name").Value<string>() == "[ServiceReqTemplateEntityAccess#.EntityAccess]CanDelete");

						if (recIdField != null && canCopyField != null && canEditField != null && canDeleteField != null)
						{
							string recIdMapping = recIdField.SelectToken("mapping").Value<string>();
							string canCopyMapping = canCopyField.SelectToken("mapping").Value<string>();
							string canEditMapping = canEditField.SelectToken("mapping").Value<string>();
							string canDeleteMapping = canDeleteField.SelectToken("mapping").Value<string>();

							var rowsToken = resultRows.SelectToken("rows");
							if (rowsToken != null)
							{
								int count = rowsToken.Count();
								int itemIndex = 0;
								// The index advances only when a row is kept, because removing a
								// row shifts the later rows down; count is decreased at the same
								// time so the loop stops at the new end.
								while (itemIndex < count)
								{
									var row = rowsToken[itemIndex];

									var recId = row.SelectToken(recIdMapping).Value<string>();

									if (checkedOfferings.Contains(recId))
									{
										row.Remove();
										count--;
										continue;
									}

									// A row stays only when its RecId has access values and the
									// Item2 (edit) flag is true; otherwise it is removed exactly
									// like a duplicate.
									if (!accessValues.TryGetValue(recId, out var values) || !values.Item2)
									{
										row.Remove();
										count--;
										continue;
									}

									// The id is recorded only for kept rows, so a later row with
									// the same RecId counts as a duplicate.
									checkedOfferings.Add(recId);
									itemIndex++;

									row[canCopyMapping] = values.Item1;
									row[canEditMapping] = values.Item2;
									row[canDeleteMapping] = values.Item3;
								}

								// The kept rows are in row order, so removing everything past the
								// first pageSize kept rows leaves exactly one page.
								if (checkedOfferings.Count > pageSize)
								{
									// ToList materializes the rows to be removed first, so the
									// array is not changed while Skip is still enumerating it.
									rowsToken.Skip(pageSize).ToList().ForEach(p => p.Remove());
								}

								// numberRows is capped at pageSize, while totalRows and pagingRows
								// count every kept row after startRow; with startRow 100 and 70
								// kept, both totals are 170.
								pagingInfo["numberRows"] = checkedOfferings.Count > pageSize ? pageSize : checkedOfferings.Count;
								pagingInfo["totalRows"] = startRow + checkedOfferings.Count;
								pagingInfo["pagingRows"] = startRow + checkedOfferings.Count;

								if (!string.IsNullOrEmpty(featureFlag)) {
									// The flag is searched among all features of this session's
									// feature service; if no flag with that key exists, the state
									// stays Deleted.
									if (FeatureFactory.Instance.NewService(sessionContext).AllFeatures()
								   .Where(flag => flag.Key == featureFlag)
								   .Any())
									{
										featureflagState = FeatureFactory.Instance.NewService(sessionContext).AllFeatures()
													   .Where(flag => flag.Key == featureFlag)
													   .Select(m => m.State)
													   .FirstOrDefault();
									}
									if (featureflagState != UserFeatureState.Deleted) {
										// The checkbox column is inserted at index 0 of
										// metaData.columns, so it renders as the first grid column
										// with dataIndex "select".
										var selectAll = new JObject() { 
											{ "header", "<div class='x-grid3-check-col'></div>"},
											{"dataIndex", "select" },
											{"width", 80},
											{"sortable", true},
											{"isCheckColumn", true},
											{"id", "chkSelectAll" },
											{"type", "boolean"},
											{"columnRenderer", "checkbox"}
                                         };
										var columnsToken = metaData.SelectToken("columns");
										((JArray)columnsToken).Insert(0, selectAll);
									}
								}

								// Returns the filtered JSON. The other return below serves cases
								// where metaData, fields, the four access columns or rows are
								// missing; any pageSize change already made is kept there.
								return resultRows.ToString();
							}
						}
					}
				}
				return resultRows.ToString();
			}
			return rows;
		}


		/// <summary>
		/// Get list of supported languages
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Get list of supported languages")]
		public List<string[]> GetLanguagePacks()
		{
			SessionAssert();

			using (var connection = new Connection(this.SessionContext))
			{
				// The language packs are read for the current application id over a connection
				// that is disposed right after.
				return LocalizationController.GetSupportedLanguagePacks(connection, this.SessionContext.ApplicationID());
			}
		}


		[WebMethod]
		public LayoutData GetLayoutDataByName(string name)
		{
			// The layout is looked up by name in read-only metadata; a missing layout throws a
			// plain Exception with a localized message naming it.
			var layoutDef = Readonly.Get<ILayoutMetaData>(name, this.SessionContext);
			if (layoutDef == null)
			{
				throw new Exception(S._S("GetLayoutDataByName: Layout {0} is not found", name));
			}
			// The layout's default list view is found first and is passed along with the layout to
			// build the returned LayoutData.
			var listViewDef = WorkspaceDef.FindDefaultListView(layoutDef);
			return WorkspaceDef.GetLayoutData(layoutDef, listViewDef);
		}


		/// <summary>
		/// Return list of business objects, including system ones
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Return list of business objects, including system ones")]
		public List<string[]> GetSupportedBusinessObjects(string name)
		{
			SessionAssert();

			// The first workspace of type "MyItemsSelfService" in the current role's window
			// options supplies the configuration; if the role has none, a UserInterfaceException
			// is thrown.
			var workspaceConfig = Readonly.Get<IRoleWindowOptions>(this.SessionContext.CurrentRole(), this.SessionContext).Workspaces.FirstOrDefault(wc => wc.workspaceType == "MyItemsSelfService");
			if (workspaceConfig == null)
			{
				throw new UserInterfaceException(S._E("My Items workspace configuration is not found."));
			}

			var myItemsConfigurationStr = workspaceConfig.jsonConfig;
			// The workspace's jsonConfig string is deserialized, and its myItemsConfig map must be
			// present, otherwise a second UserInterfaceException is thrown.
			var config = JsonReadWrite.JsonSerializer.Instance.Deserialize<HEAT.MyItems.Models.MyItemsConfig>(myItemsConfigurationStr);

			var myItemsConfig = config.myItemsConfig;
			if (myItemsConfig == null)
			{
				throw new UserInterfaceException(S._E("My Items workspace is not configured properly or empty."));
			}

			var result = new List<string[]>();
			foreach (var pair in myItemsConfig)
			{
				// ServiceReq# entries are excluded; every other configured item is kept when
				// GetBODisplayInfo matches it against the name filter.
				if (pair.Value.TableRef != "ServiceReq#")
				{
					var bo = GetBODisplayInfo(this.SessionContext, pair.Value, name);
					if (bo != null)
					{
						result.Add(bo);
					}
				}
			}
			return result;
		}


		/// <summary>
		/// Returns a two-item array of table ref and display name when the table metadata exists
		/// and either search is empty or the display name starts with it, both lowercased; for
		/// example search "Inc" matches display name "Incident". In every other case it returns
		/// null.
		/// </summary>
		private static string[] GetBODisplayInfo(ISessionContext sessionContext, HEAT.MyItems.Models.ItemConfig itemConfig,
			string search)
		{
			var boTableRef = itemConfig.TableRef;
			var tableDef = Readonly.Get<ITableMetaData>(boTableRef, sessionContext);
			if (tableDef != null)
			{
				search = !string.IsNullOrEmpty(search) ? search.ToLower() : null;
				string displayName = tableDef.DisplayName;
				if ((!string.IsNullOrEmpty(search)
					&& displayName.ToLower().StartsWith(search))
					|| string.IsNullOrEmpty(search))
				{
					return new string[] { boTableRef, displayName };
				}
			}
			return null;


		}


		/// <summary>
		/// Get a specific Quick Action
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Get a specific Quick Action")]
		public IQuickActionMetaData GetQuickAction(string actionId)
		{
			SessionAssert();

			// The quick action definition is looked up by id for the current session.
			return QuickActions.QuickActionsController.GetActionDefinition(actionId, this.SessionContext);
		}


        /// <summary>
        /// Get parameter template definition
        /// </summary>
        [WebMethod(EnableSession = false, Description = "Get parameter template definition")]
        public string GetEnglishNameByTemplateId(string offeringId)
        {
            // Delegates to the service request template controller with the session context.
            return HEAT.ServiceCatalog.Controllers.ServiceReqTemplateController.GetEnglishNameByTemplateId(offeringId, this.SessionContext);
        }


		/// <summary>
		/// Get FulfillmentDefinition
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Get FulfillmentDefinition")]
		public FulfillmentDefinition GetFulfillmentById(string strRecId, string type)
		{
			LicensedFeatures.AssertServiceCatalog();
			SessionAssert();

			using (var conn = new Connection(this.SessionContext))
			{
				// The connection is scoped to this one lookup by record id and type.
				return FulfillmentController.GetFulfillmentById(strRecId, type, conn, this.SessionContext);
			}
		}


		/// <summary>
		/// Return org unit id for current user
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Return org unit id for current user")]
		public string GetCurrentOrgUnit()
		{
			SessionAssert();

			string user;
			string currentOrgUnitId;

			using (var unitOfWorkConnection = new Connection(this.SessionContext))
			{
				// The second out value of RetrieveUserInfo is taken as the current org unit id;
				// the connection is closed before the value is returned.
				RetrieveUserInfo(unitOfWorkConnection, out user, out currentOrgUnitId);
			}

			return currentOrgUnitId;
		}


		[WebMethod(EnableSession = false, Description = "Return org unit id for current user")]
		public HEAT.SelfService.Models.Locations.OrgUnit GetCurrentOrgUnitData()
		{
			SessionAssert();

			string user, currentOrgUnitId;
			using (var unitOfWorkConnection = new Connection(this.SessionContext))
			{
				RetrieveUserInfo(unitOfWorkConnection, out user, out currentOrgUnitId);
			}

			// The same org unit id is resolved into full org unit data after the connection block
			// has ended.
			return OrganizationalUnitController.GetOrgUnitById(currentOrgUnitId, this.SessionContext);
		}


		/// <summary>
		/// Return location id for current user
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Return location id for current user")]
		public string GetCurrentLocationId()
		{
			SessionAssert();

			string user, user_id;
			using (var unitOfWorkConnection = new Connection(this.SessionContext))
			{
				RetrieveUserInfo(unitOfWorkConnection, out user, out user_id);
			}

			// The returned location id comes from LocationController for the current session
			// context.
			return LocationController.GetLocationIdCurrentUserBelongsTo(this.SessionContext);
		}


		/// <summary>
		/// Return Any location data
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Return Any location data")]
		public HEAT.SelfService.Models.Locations.Location GetAnyLocationData()
		{
			SessionAssert();
			// A fixed location id is looked up; when nothing is found, a new Location with the
			// same id and the display name "Any location" is returned, so the caller never gets
			// null.
			var locationData = LocationController.GetLocationById("7160555EEB234EEEB774827F541D700C", this.SessionContext);
			return locationData ?? new HEAT.SelfService.Models.Locations.Location("7160555EEB234EEEB774827F541D700C", null, "Any location");
		}


		/// <summary>
		/// Return is Location service enabled
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Return is Location service enabled")]
		public bool IsLocationServiceEnabled()
		{
			SessionAssert();
			using (IConnection connection = new Connection(this.SessionContext))
			{
				// The location service setting is read over a connection that is disposed once the
				// answer is known.
				return LocationController.IsLocationServiceEnabled(connection, this.SessionContext);
			}
		}

		[WebMethod(BufferResponse = true, Description = "Copies template by provied id and assignes new name for it")]
		public string CopyTemplate(string offeringId, string newName)
		{
			LicensedFeatures.AssertServiceCatalog();
			SessionAssert();
			// A change-log transaction id is set on the session context before any copy work runs.
			ChangeLogger.SetTxIdInSessionContext(this.SessionContext);

			// Template names must be unique; a duplicate name throws a plain Exception with a
			// localized message before the source offering is even loaded.
			if (!ServiceReqTemplateController.IsTemplateNameUnique(newName, this.SessionContext))
			{
				throw new Exception(S._S("Template with the same name already exists"));
			}

			// The source offering is loaded with a workflow export callback, so its workflow can
			// be exported as part of the definition.
			var def = new OfferingDefinition(
				offeringId,
				this.SessionContext,
				new LocalizationBaseController(),
				WorkflowController.ExportWorkflow);

			// SaveCopy receives the expression parser and the workflow trigger and workflow update
			// helpers as callbacks, and returns the controller's string result to the client.
			return def.SaveCopy(
				new LocalizationBaseController(),
				newName,
				CreatExecuteAction,
				ParseExpression,
				OfferingDefinitionUtils.UpdateWorkflowTrigger,
				OfferingDefinitionUtils.UpdateWorkflow,
				this.SessionContext,
				_httpContextCore);
		}


		/// <summary>
		/// Save parameter template definition
		/// </summary>
		[WebMethod(EnableSession = false, Description = "Save parameter template definition")]
		public PubParameterTemplateBrief SaveTemplate(PubParameterTemplate data, bool bOverride, bool bPrivate)
		{
			LicensedFeatures.AssertServiceCatalog();
			SessionAssert();

			// bOverride and bPrivate are passed through unchanged, together with the
			// execute-action factory and a new localization controller.
			return ServicePublicationController.SaveTemplate(
				this.SessionContext,
                _httpContextCore,
				data,
				bOverride,
				bPrivate,
				CreatExecuteAction,
				new LocalizationBaseController());
		}


		/// <summary>
		/// Pairs an expression's source text with its parse tree serialized as JSON; strTree stays
		/// empty until the source is parsed.
		/// </summary>
		public class PublicationParameterExpression
		{
			public string strSource;
			public string strTree;
		}


		/// <summary>
		/// The raw expression texts sent by the client for one parameter, with any number of
		/// validation constraints.
		/// </summary>
		public class PublicationParameterExpressions
		{
			public string autoFillExpression;
			public string requiredExpression;
			public List<string> validationConstraints;
			public string valueExpression;
			public string visibilityExpression;
		}


		/// <summary>
		/// Response of ParseParameterOptions: every expression as a source and tree pair, plus bOK
		/// and strMessage, which describe the outcome of all parses together.
		/// </summary>
		public class PublicationParameterParsedExpressions
		{
			public PublicationParameterExpression autoFillExpression;
			public bool bOK;
			public PublicationParameterExpression requiredExpression;
			public string strMessage;
			public List<PublicationParameterExpression> validationConstraints;
			public PublicationParameterExpression valueExpression;
			public PublicationParameterExpression visibilityExpression;

			/// <summary>
			/// Copies each source and starts every tree as an empty string, and bOK as false, so
			/// unparsed or empty expressions come back with an empty tree.
			/// </summary>
			public PublicationParameterParsedExpressions(PublicationParameterExpressions s)
			{
				visibilityExpression = new PublicationParameterExpression { strSource = s.visibilityExpression, strTree = "" };
				requiredExpression = new PublicationParameterExpression { strSource = s.requiredExpression, strTree = "" };
				valueExpression = new PublicationParameterExpression { strSource = s.valueExpression, strTree = "" };
				autoFillExpression = new PublicationParameterExpression { strSource = s.autoFillExpression, strTree = "" };

				validationConstraints = new List<PublicationParameterExpression>();
				// A null constraint list from the client gives an empty list instead of a null.
				if (s.validationConstraints != null)
				{
					foreach (string strConstraint in s.validationConstraints)
					{
						validationConstraints.Add(new PublicationParameterExpression { strSource = strConstraint, strTree = "" });
					}
				}

				bOK = false;
				strMessage = "";
			}
		}


		/// <summary>
		/// Parses each non-empty expression against tableRef and stores its serialized tree. All
		/// parses share one Status, so errors from every expression build up there, and bOK and the
		/// message describe the whole set.
		/// </summary>
		[WebMethod(EnableSession = false)]
		public PublicationParameterParsedExpressions ParseParameterOptions(PublicationParameterExpressions options, string tableRef)
		{
			LicensedFeatures.AssertServiceCatalog();
			SessionAssert();

			PublicationParameterParsedExpressions res = new PublicationParameterParsedExpressions(options);

            // The Status is bound to this session and tableRef and set up before any parsing,
            // since each parse below reuses it.
            DataLayer.ExpressionStatus.Status eStatus = new DataLayer.ExpressionStatus.Status(this.SessionContext, tableRef, null, null);
			eStatus.doNotCheckFields = false;
			eStatus.doDetailedValidation = false;
			eStatus.functionEvalContext = EvalContext.ManagerPortal;

			// An empty or null expression is skipped and keeps the empty tree set by the
			// constructor.
			if (!string.IsNullOrEmpty(options.visibilityExpression))
				res.visibilityExpression.strTree = JsonReadWrite.JsonSerializer.Instance.Serialize(ExpressionParser2.ParseExpression(options.visibilityExpression, eStatus));
			if (!string.IsNullOrEmpty(options.requiredExpression))
				res.requiredExpression.strTree = JsonReadWrite.JsonSerializer.Instance.Serialize(ExpressionParser2.ParseExpression(options.requiredExpression, eStatus));
			if (!string.IsNullOrEmpty(options.valueExpression))
				res.valueExpression.strTree = JsonReadWrite.JsonSerializer.Instance.Serialize(ExpressionParser2.ParseExpression(options.valueExpression, eStatus));
			if (!string.IsNullOrEmpty(options.autoFillExpression))
				res.autoFillExpression.strTree = JsonReadWrite.JsonSerializer.Instance.Serialize(ExpressionParser2.ParseExpression(options.autoFillExpression, eStatus));

			// Validation constraints are parsed with the same Status, so their errors also count
			// toward bOK.
			ParseValidationConstraints(res.validationConstraints, tableRef, eStatus);

			res.bOK = eStatus.Ok();
			if (!res.bOK)
				res.strMessage = eStatus.ComposeMessage();

			return res;
		}


		/// <summary>
		/// Fills strTree in place for each constraint with non-empty source; constraints with an
		/// empty source keep their tree unchanged, and parse problems are recorded in the passed
		/// status.
		/// </summary>
		public void ParseValidationConstraints(List<PublicationParameterExpression> constraints, string tableRef, DataLayer.ExpressionStatus.Status status)
		{
			foreach (var item in constraints.Where(e => !string.IsNullOrEmpty(e.strSource)))
			{
				item.strTree = JsonReadWrite.JsonSerializer.Instance.Serialize(ExpressionParser2.ParseExpression(item.strSource, status));
			}
		}


		[WebMethod]
		public scServiceReqSubscription ProcessExpressions(scServiceReqSubscription data)
		{
			using (var conn = new Connection(this.SessionContext))
			{
				// The current user's id comes from the session and is used by the field resolver.
				string userId = UserInfoController.RetrieveUserInfoEx(SessionContext).Id;

				// The resolver is built for this user, template record id and parameter
				// categories; it parses expressions before setting default values, and it is
				// disposed before the connection closes.
				using (var resolver = RequestFieldResolver.Create(this.SessionContext, conn, userId, data.strRecId, data.lstParamCategories))
				{
					resolver.ParseExepressions();
					resolver.SetDefaultValues();
				}

				// The same data object is returned with strUserName set to the session login id.
				data.strUserName = this.SessionContext.LoginID();
			}

			return data;
		}


		[WebMethod(Description = "", EnableSession = false)]
		public AccessItemsBundle GetAccessConfiguration(string serviceReqTemplateId = null)
		{
			using (var conn = new Connection(this.SessionContext))
			{
				// Like GetRequestOfferings, this needs the access business object to exist and
				// throws a localized UserInterfaceException otherwise.
				if (!AccessController.IsNewSettingsExist(this.SessionContext, conn))
				{
					throw new UserInterfaceException(S._E("BO Frs_ServiceCatalog_Access is not found. Update your database"));
				}
				var context = AccessController.GetAccessItemsContext(this.SessionContext, conn);
				// The items are loaded with the same context that supplies the link fields,
				// optionally limited to one template id.
				var items = AccessController.GetAccessItems(this.SessionContext, conn, context, serviceReqTemplateId);

				// RelatedObjectsList is filled from the values of each item's RelatedObjects.
				items.ForEach(p => p.RelatedObjectsList = p.RelatedObjects.Select(r => r.Value).ToList());

				context.AccessConfiguration.ForEach(p =>
				{
					// Each link field gets its selector from its relationship; a link field whose
					// relationship is not in the context keeps whatever Selector it already had.
					if (context.Relationships.TryGetValue(p.Relationship, out var relationship))
					{
						p.Selector = AccessController.GetSelectorType(p.Relationship, relationship);
						// A checked-tree validation selector falls back to a plain validation
						// selector when multiple selection is not allowed, so a single-choice
						// field gets a single-value picker.
						if (p.Selector == AccessControlSelectorType.ValidationCheckedTree
							&& p.IsAllowMultipleSelection == false)
						{
							p.Selector = AccessControlSelectorType.Validation;
						}
					}
				});


				// LinkFields describe the columns of the access grid, and AccessItems are its
				// current rows.
				return new AccessItemsBundle
				{
					LinkFields = context.AccessConfiguration,
					AccessItems = items
				};
			}
		}


		[WebMethod(Description = "Get empty access configuration row", EnableSession = false)]
		public dynamic GetEmptyAccessRow(string serviceReqTemplateId = null)
		{
			//re-using action-related functionality
			var config = GetAccessConfiguration(serviceReqTemplateId);
			// A new access row grants all six rights by default, and RelatedObjects is an ordered
			// dictionary so the link fields keep their configuration order.
			dynamic data = new
			{
				CanView = true,
				CanSubscribe = true,
				CanCopy = true,
				CanEdit = true,
				CanDelete = true,
				CanPublish = true,
				RelatedObjects = new OrderedDictionary()
			};


			foreach (var linkField in config.LinkFields)
			{
				// Each link field gets an entry keyed by its relationship; fields that allow any
				// category start with no items, while the others start with the first available
				// value.
				data.RelatedObjects[linkField.Relationship] = new
				{
					IsNewScheme = true,
					Items = linkField.IsAnyCategoryAllowed ? new object[0] : GetFirstAccessItem(linkField),
					relationship = linkField.Relationship,
				};
			}
			return data;
		}


		/// <summary>
		/// Returns a one-element array with recId and displayValue for the first value that has a
		/// non-empty RecId: tree selectors read the tree values and validation selectors read the
		/// validation values. Any other selector, or no usable value, gives an empty array.
		/// </summary>
		private object[] GetFirstAccessItem(AccessConfiguration linkField)
		{
			AccessControlSelectorType selectorType = linkField.Selector;
			switch (selectorType)
			{
				case AccessControlSelectorType.Tree:
				case AccessControlSelectorType.CheckedTree:
					{
						var firstNode = GetValuesAsTree(linkField.Relationship, linkField.ValidationListId)
							.FirstOrDefault(p => !string.IsNullOrEmpty(p.RecId));
						if (firstNode != null)
						{
							return new[] { new { recId = firstNode.RecId, displayValue = firstNode.text } };
						}
						return new object[0];
					}
				case AccessControlSelectorType.Validation:
				case AccessControlSelectorType.ValidationCheckedTree:
					{
						var firstValue = GetValidationValues(linkField.ValidationListId, linkField.Relationship)
							.FirstOrDefault(p => !string.IsNullOrEmpty(p.RecId));
						if (firstValue != null)
						{
							return new[] { new { recId = firstValue.RecId, displayValue = firstValue.DisplayName } };
						}
						return new object[0];
					}
				default:
					return new object[0];
			}  
		}


		[WebMethod(Description = "", EnableSession = false)]
		public List<AccessItem> GetAccessItems(string serviceReqTemplateId = null)
		{
			using (var conn = new Connection(this.SessionContext))
			{
				// Access items are read over a connection scoped to this call, optionally limited
				// to one template.
				return AccessController.GetAccessItems(this.SessionContext, conn, serviceReqTemplateId);
			}
		}


		[WebMethod(Description = "", EnableSession = false)]
		public AccessItem GetAccessItemById(string id)
		{
			// Null is passed for both the connection and the context arguments; only the id
			// identifies the item.
			return AccessController.GetAccessItemById(this.SessionContext, null, null, id);
		}


		[WebMethod(Description = "", EnableSession = false)]
		public void InsertAccessItems(List<AccessItem> accessItems)
		{
			// The controller queues inserts in the object transaction and collects change-log
			// records. Execute then runs them and fills response.errors; any error throws with its
			// message before commit. Real ids are assigned before the commit, and the change-log
			// data is saved only after the commit has happened.
			using (var otr = new HEAT.SelfService.Models.scObjects.scObjectTransaction(this.SessionContext))
			{
				ChangeLogHelper clHelper = new ChangeLogHelper(this.SessionContext, _httpContextCore);
				List<ChangeLoggerRecord> globalChangeLogRecords = new List<ChangeLoggerRecord>();
				AccessController.InsertAccessItems(this.SessionContext, accessItems, otr, clHelper, globalChangeLogRecords);
				SaveAndActionResponse response = new SaveAndActionResponse();
				otr.Execute(response.errors, new ExecuteAction(), response);
				if (response.errors.HasErrors())
				{
					throw new Exception(response.errors.GetMessageText());
				}
				otr.AssignRealIds();
				otr.Commit();
				ChangeLogHelper.SaveChangeLogData(otr, otr.GetConnection(), clHelper, globalChangeLogRecords);
			}
		}


		[WebMethod(Description = "", EnableSession = false)]
		public void UpdateAccessItems(List<AccessItem> accessItems)
		{
			using (var otr = new HEAT.SelfService.Models.scObjects.scObjectTransaction(this.SessionContext))
			{
                // Same transaction sequence as InsertAccessItems, with the controller queuing
                // updates.
                ChangeLogHelper clHelper = new ChangeLogHelper(this.SessionContext, _httpContextCore);
                List<ChangeLoggerRecord> globalChangeLogRecords = new List<ChangeLoggerRecord>();
                AccessController.UpdateAccessItems(this.SessionContext, accessItems, otr, clHelper, globalChangeLogRecords);
                SaveAndActionResponse response = new SaveAndActionResponse();
                otr.Execute(response.errors, new ExecuteAction(), response);
                if (response.errors.HasErrors())
                {
                    throw new Exception(response.errors.GetMessageText());
                }
                otr.AssignRealIds();
                otr.Commit();
                ChangeLogHelper.SaveChangeLogData(otr, otr.GetConnection(), clHelper, globalChangeLogRecords);
            }
		}


		[WebMethod(Description = "", EnableSession = false)]
		public void DeleteAccessItems(List<string> ids)
		{
			using (var otr = new HEAT.SelfService.Models.scObjects.scObjectTransaction(this.SessionContext))
			{
                ChangeLogHelper clHelper = new ChangeLogHelper(this.SessionContext, _httpContextCore);
                List<ChangeLoggerRecord> globalChangeLogRecords = new List<ChangeLoggerRecord>();
                // A null ids list becomes an empty list; the items are loaded inside the
                // transaction's own connection so the delete works on their stored state.
                var accessItems = AccessController.GetAccessItems(this.SessionContext, otr.GetConnection(), ids ?? new List<string>());
                AccessController.DeleteAcessItems(this.SessionContext, accessItems, otr, clHelper, globalChangeLogRecords);
                SaveAndActionResponse response = new SaveAndActionResponse();
                otr.Execute(response.errors, new ExecuteAction(), response);
                if (response.errors.HasErrors())
                {
                    throw new Exception(response.errors.GetMessageText());
                }
                otr.AssignRealIds();
                otr.Commit();
                ChangeLogHelper.SaveChangeLogData(otr, otr.GetConnection(), clHelper, globalChangeLogRecords);
            }
		}


		[WebMethod(Description = "", EnableSession = false)]
		public void UpdateBunchOfAccessItems(List<AccessItem> accessItems, string serviceReqTemplateId = null)
		{
			using (var otr = new HEAT.SelfService.Models.scObjects.scObjectTransaction(this.SessionContext))
			{
                // Same sequence as InsertAccessItems, with all updates scoped to the given
                // template id.
                ChangeLogHelper clHelper = new ChangeLogHelper(this.SessionContext, _httpContextCore);
                List<ChangeLoggerRecord> globalChangeLogRecords = new List<ChangeLoggerRecord>();
                AccessController.UpdateBunchOfAccessItems(this.SessionContext, accessItems, serviceReqTemplateId, otr, clHelper, globalChangeLogRecords);
                SaveAndActionResponse response = new SaveAndActionResponse();
                otr.Execute(response.errors, new ExecuteAction(), response);
                if (response.errors.HasErrors())
                {
                    throw new Exception(response.errors.GetMessageText());
                }
                otr.AssignRealIds();
                otr.Commit();
                ChangeLogHelper.SaveChangeLogData(otr, otr.GetConnection(), clHelper, globalChangeLogRecords);
            }
		}


		[WebMethod(Description = "", EnableSession = false)]
		public void BulkUpdateBunchOfAccessItems(List<AccessItem> accessItems, List<string> serviceReqTemplateIds)
		{
			using (var otr = new HEAT.SelfService.Models.scObjects.scObjectTransaction(this.SessionContext))
			{
                // This change-log helper is built without the session context and HttpContext,
                // unlike the other access writes.
                ChangeLogHelper clHelper = new ChangeLogHelper();
                List<ChangeLoggerRecord> globalChangeLogRecords = new List<ChangeLoggerRecord>();
                foreach (var serviceReqTemplateId in serviceReqTemplateIds)
                {
                    // The same item objects are reused for every template: their
                    // ServiceReqTemplateLink is overwritten on each pass, so after the loop they
                    // point at the last template id. All passes go into one transaction that is
                    // executed and committed once.
                    accessItems.ForEach(p => p.ServiceReqTemplateLink = serviceReqTemplateId);
                    AccessController.UpdateBunchOfAccessItems(this.SessionContext, accessItems, serviceReqTemplateId, otr, clHelper, globalChangeLogRecords);
                }
                SaveAndActionResponse response = new SaveAndActionResponse();
                otr.Execute(response.errors, new ExecuteAction(), response);
                if (response.errors.HasErrors())
                {
                    throw new Exception(response.errors.GetMessageText());
                }
                otr.AssignRealIds();
                otr.Commit();
                ChangeLogHelper.SaveChangeLogData(otr, otr.GetConnection(), clHelper, globalChangeLogRecords);
            }
		}

		[WebMethod(Description = "", EnableSession = false)]
		public List<AccessValue> GetValidationValues(string validationListId, string relationship)
		{
			// Also used by GetFirstAccessItem to find the first value of a validation-based link
			// field.
			return AccessController.GetValidationValues(this.SessionContext, validationListId, relationship);
		}


		[WebMethod(Description = "", EnableSession = false)]
		public List<TreeViewSelectorElement> GetValuesAsTree(string relationship, string validationListId)
		{
			// Also used by GetFirstAccessItem to find the first node of a tree-based link field.
			return AccessController.GetValuesAsTree(this.SessionContext, relationship, validationListId);
		}


		/// <summary>
		/// Passed as a factory delegate; each call returns a new DataLayer ExecuteAction.
		/// </summary>
		private static IExecuteAction CreatExecuteAction()
		{
			return new global::DataLayer.ExecuteAction();
		}

		private DataLayer.AttachmentsConfiguration GetAttachmentsConfiguration()
		{
			// The attachments configuration is derived from the application id of the current
			// session.
			return this.SessionContext.ApplicationID().GetDLAttachmentsConfiguration();
		}

		private static void ThrowUserException(ExceptionMessage message)
		{
			// Passed to controllers as a callback, so a validation failure in them surfaces as a
			// UserInputValidationException carrying the message.
			throw new UserInputValidationException(message);
		}

		private static ExpressionMetaData ParseExpression(string expression, ISessionContext sessionContext)
		{
			// Parses against the ServiceReqTemplate# table in the ManagerPortal evaluation
			// context, with an empty second argument and null for the fourth.
			return ExpressionHelper.ParseExpression(expression, string.Empty, "ServiceReqTemplate#", null, sessionContext, false, EvalContext.ManagerPortal);
		}


		private static string GetSessionCsrfToken(SessionKey sessionKey)
		{
			// The session is looked up by the key's tenant and session ids, and its CSRF token is
			// returned as a string.
			return SecurityController.GetSessionCsrfTokenString(SessionInfo.Get(sessionKey.TenantID, sessionKey.SessionID));
		}

	}

	#endregion
}
