/*
 * Serves the service catalog's script-callable web methods for subscriptions, service level
 * packages, service requests and drafts, validation list lookups, categories, org units,
 * locations, attachments and price lists. Most methods assert the licensed feature and the session
 * first, then pass the work to a static controller along with SessionContext. The grid methods
 * build a GridData2 from GridParams and attach query and row handlers through shared private
 * helpers for category, full-text and org unit filtering. Each grid method ends with GetRows,
 * whose string result is returned. The write paths pass factory and lookup callbacks (action
 * executor, attachment configuration, SMTP configuration, attachment content) so the controllers
 * call back into this class for them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using HEAT.ServiceCatalog.Models;
using HEAT.ServiceCatalog.Models.Configs;
using HEAT.ServiceCatalog.Models.Subscription;
using HEAT.ServiceCatalog.Models.ServiceReq;
using HEAT.ServiceCatalog.Models.ServiceLevelPackage;
using HEAT.ServiceCatalog.Controllers;
using HEAT.Email;
using DataLayer;
using DataLayer.Mapping;
using DataLayer.Expressions;
using DataLayer.Extensions;
using DataLayer.Html;
using DataLayer.SQLExpressions;
using DataLayer.SQLSearch;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using SaaS.WebUI.Action;
using SaaS.WebUI.ObjectWorkspace;
using SaaS.WebUI.ScriptBuilder;
using SaaS.WebUI.Grids;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.src;
using SaaS.WebUI.Security;
using SaaS.WebUI.Attachments;
using SaaS.WebUI.Licensing;
using SaaS.WebUI.ACE.Grids;
using SaaS.WebUI.Actions;
using SaaS.WebUI.VueServices;
using System.Linq.Expressions;
using SaaS.WebUI.Extensions;
using SaaS.WebUI.ServiceCatalog;
using DataLayer.Financial.Actions;
using DataLayer.Products.UIbinding;
using DataLayer.Products;
using DataLayer.Security;
using DataLayer.Financial;
using HEAT.ServiceCatalog.Auth;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;
using HEAT.SelfService.Controllers;
using HEAT.SelfService.Models.Locations;
using HEAT.ValidationList.Controllers;
using HEAT.ValidationList.Models;
using SaaS.Localization.Infrastructure.Controllers;
using DataLayer.Security.SaaS;
using HEAT.Email.Submit;

namespace SaaS.WebUI.ServiceCatalog
{
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    [System.Web.Script.Services.GenerateScriptType(typeof(MetaDataDefinition.Revisions.R1.Currency))]
    public partial class ServiceSubscription : ServiceCatalogService
    {
        /// <summary>
        /// Core-style request context that is handed to the category insert, update, reorder and
        /// delete controllers. Whichever constructor runs sets it once.
        /// </summary>
        private Microsoft.AspNetCore.Http.HttpContext _httpContextCore;
        private decimal _mFParamPrice;
        private decimal _mFRecurParamPrice;

        /// <summary>
        /// Used when the classic pipeline creates the service. It converts the classic
        /// HttpContext.Current into the Core context kept in _httpContextCore.
        /// </summary>
        public ServiceSubscription()
        {
            _httpContextCore = SaaS.WebUI.Context.ContextConverter.Convert(HttpContext.Current);
        }

        /// <summary>
        /// Used when a Core HttpContext is already available. The context goes to the base service
        /// and is also kept for the category methods.
        /// </summary>
        public ServiceSubscription(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
            _httpContextCore = httpContext;
        }

        [WebMethod(EnableSession = false)]
        public void IncreaseUsageCounter(string serviceReqTemplateId)
        {
            // The order used throughout the class is: feature license assertion first, then
            // SessionAssert, then the controller call with SessionContext.
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            // The whole counter update is delegated to the controller. The template id is passed
            // on as given, with no null or empty check here.
            ServiceReqSubscriptionController.IncreaseUsageCounter(serviceReqTemplateId, SessionContext);
        }

        [WebMethod(EnableSession = false)]
        public ServiceCatalogConfig GetServiceCatalogWorkspace()
        {
            LicensedFeatures.AssertSelfServiceServiceCatalog();

            SessionAssert();
            return ServiceCatalogController.GetServiceCatalogWorkspace(SessionContext);
        }

        [WebMethod]
        public List<scServiceReqTemplateParamCategory> GetTemplateParamCategoriesByTemplateId(string templateId)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            return ServiceReqTemplateController.GetTemplateParamCategoriesByTemplateId(templateId, SessionContext);
        }

        [WebMethod(Description = "Return list of object field values")]
        public List<List<object>> GetValidationListValuesPaging(string strRecId, string strValidationRecId, string strValidationName, string strCustomerLocation, ValidationListConfig parameterConfig,List<ValidationListAdditionalField> lstAdditionalFields, List<ValidationListConstraint> constraintParams, int pageSize, int pageNumber)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            // Asks the controller for the first pageSize * pageNumber matching rows, then drops
            // the earlier pages in memory. Example: pageSize 20 and pageNumber 3 request up to 60
            // rows, and index = min(40, count). With 55 rows back, the result is rows 40 to 54. If
            // fewer rows come back than the page start, index equals Count and an empty list is
            // returned. pageNumber is expected to start at 1, because 0 gives a negative start
            // index, which List.GetRange rejects.
            List<List<object>> output = SCValidationListController.QueryValidParameterValues(strRecId, strValidationRecId, strValidationName, string.Empty, strCustomerLocation, parameterConfig, constraintParams, pageSize * pageNumber, null, SessionContext);
            int index = Math.Min(pageSize * (pageNumber - 1), output.Count);
            return output.GetRange(index, output.Count - index); ;
        }

        [WebMethod(Description = "Return list of object field values")]
        public List<List<object>> GetSpecifiedValidationListValues(string strRecId, string strValidationRecId, string strValidationName, string strCustomerLocation, ValidationListConfig parameterConfig, List<ValidationListAdditionalField> lstAdditionalFields, List<ValidationListConstraint> constraintParams, List<string> values)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            // Instead of returning a page of search results, returns the rows that match the given
            // values list under the same validation list, location and constraint settings.
            return SCValidationListController.QuerySpecificValidationListValues(strRecId, strValidationRecId, strValidationName, strCustomerLocation, parameterConfig, constraintParams, values, SessionContext);
        }

        [WebMethod(Description = "Return list of object field values")]
        public List<List<object>> GetValidationListValues(string strRecId, string strValidationRecId, string strValidationName, string query, string strCustomerLocation, ValidationListConfig parameterConfig,  List<ValidationListConstraint> constraintParams, List<string> values)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();

            // Turns user wildcards into SQL LIKE wildcards, so "net*" becomes "net%". A null query
            // stays null because of the null-conditional call.
            query = query?.Replace("*", "%");
            
            // Unlike the paging variant, the row limit is fixed at 200 and the values list is
            // passed on to the controller.
            return SCValidationListController.QueryValidParameterValues(strRecId, strValidationRecId, strValidationName, query, strCustomerLocation, parameterConfig, constraintParams, 200, values, SessionContext);
        }

        [WebMethod()]
        public List<scServiceLevelPackage> GetServiceLevelPackagesByRequestTemplate(string requestTemplateId)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            return ServiceLevelPackageController.GetServiceLevelPackagesByRequestTemplate(requestTemplateId, SessionContext);
        }

        [WebMethod(Description = "Return list of subscriptions", EnableSession = false)]
        public string GetSubscriptions(int comboFilter, string categoryId, string serviceId, string textSearch, GridParams gp)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            // "[join:Sub]RecId" adds the subscription RecId from the table aliased Sub. The
            // handlers below refer to the same Sub alias.
            List<string> fieldsToAdd = new List<string> { "[join:Sub]RecId" };

            // The grid definition and the extra fields overwrite whatever the client sent. A page
            // size of 0 falls back to 50.
            gp.GridDefName = "WebUI.Subscriptions";
            gp.AddFields = fieldsToAdd;

            if (gp.PageSize == 0) gp.PageSize = 50;
            GridData2 gd = new GridData2(gp, SessionContext);

            // Group subscriptions
            if (comboFilter == 1)
            {
                // comboFilter 1 limits the list to subscriptions of the user's org units; any
                // other value adds no org unit filter. The connection is used only to read the
                // login id and is disposed before the query is built.
                List<string> us;
                using (var conn = new Connection(SessionContext))
                {
                    string loginId;
                    string sessionInfo;
                    RetrieveUserInfo(conn, out loginId, out sessionInfo);
                    us = HEAT.SelfService.Controllers.OrganizationalUnitController.GetOrgUnitsIdsByUserId(loginId, true, SessionContext);
                }

                // A null or empty org unit list throws instead of filtering. A user whose unit was
                // removed therefore gets an error rather than an unfiltered list.
                if (us != null && us.Count > 0)
                {
                    // Need to filter on related record!!!
                    gd.OnQueryCreated += delegate (ObjectQuery query)
                    {
                        query.AddWhere((Record r) => SQLFunctions.In((DataValue)r.tf["Sub.OrgUnitLink_RecID"], us));
                    };
                    // This second handler on the same event sorts by template RecId in descending
                    // order. Multicast handlers run in subscription order, so the where clause
                    // above is added first.
                    gd.OnQueryCreated += delegate (ObjectQuery query)
                    {
                        query.AddOrderBy((Record r) => r.tf["ServiceReqTemplate.RecId"], OrderByDirection.desc, true);
                    };
                }
                else
                {
                    throw new Exception(S._S("User is assigned to Organizational Unit which doesn't exist anymore."));
                }
            }

            // Left-outer-joins OrganizationalUnit# as Org on Sub.OrgUnitLink_RecID and registers
            // Org as a relation of the query's first table before the column metadata is added.
            // Because the join is left outer, subscriptions without an org unit are kept.
            gd.OnBeforeColumnMetaDataAdded +=
                delegate (ObjectQuery query)
                {
                    string strAlias = "Org";
                    string strCatTableKey = "OrganizationalUnit#";
                    ObjectTable srcTable = query.FindObjectTable("Sub");

                    query.AddJoin(strAlias, strCatTableKey, srcTable, QueryJoinKind.LeftOuter, (Record r) => r.tf["Org.RecId"] == r.tf["Sub.OrgUnitLink_RecID"]);

                    RelatedTableSpecifier relSpec = RelatedTableSpecifier.MakeJoin("OrganizationalUnit#", "Org");

                    ObjectTable.RelationItem relItem = new ObjectTable.RelationItem("Org", relSpec);

                    query.FirstTable.Relations.Add(relItem);
                };
                
            // Each filter is its own handler on the grid. An empty categoryId or textSearch adds
            // nothing, and all handlers are attached before the final GetRows call.
            ApplyCategoryFilter(gd, categoryId);

            ApplyFulltextSearchFilter(gd, textSearch, "ServiceReqTemplate");

            ApplyServiceFilter(gd, serviceId);

            return gd.GetRows();
        }

        /// <summary>
        /// Adds a full-text condition on targetTableKey only when text is given. The closure
        /// captures the text and the key and applies them when the query-created event fires.
        /// </summary>
        private static void ApplyFulltextSearchFilter(GridData2 gd, string textSearch, string targetTableKey)
        {
            if (!string.IsNullOrEmpty(textSearch))
            {
                gd.OnQueryCreated += delegate (ObjectQuery query)
                {
                    query.AddFullTextWhere(targetTableKey, textSearch, null, null, true, "*");
                };
            }
        }

        /// <summary>
        /// Filters by a category and everything below it: the controller returns the subtree rooted
        /// at categoryId, and GetAllChildsIds flattens it into an id list. No handler is added for
        /// an empty categoryId or an empty id list, so the grid then has no category filter.
        /// </summary>
        private void ApplyCategoryFilter(GridData2 gd, string categoryId)
        {
            if (!string.IsNullOrEmpty(categoryId))
            {
                var tree = ServiceReqCategoryController.GetSubTreeCategories(categoryId, SessionContext);
                var ids = ServiceReqCategoryController.GetAllChildsIds(tree);
                if (ids.Count > 0)
                {

                    gd.OnQueryCreated += delegate (ObjectQuery query)
                    {

                        // Request grids start from ServiceReq rather than the template. In that
                        // case the template is first joined as srt2 so the category can be reached
                        // through it; template grids use their first table directly.
                        var table = query.FirstTable;
                        if (table.TableKey != "ServiceReqTemplate")
                        {
                            table = query.AddRelatedTable(
                              "srt2", "ServiceReqTemplate#", query.FirstTable, string.Empty);
                        }

                        query.AddRelatedTable("ServiceReqCategory", "ServiceReqCategory#", table);

                        // AddField returns the id through which the where clause reads the
                        // category RecId as r.of[fieldId].
                        var fieldId = query.AddField("ServiceReqCategory", "RecId");

                        query.AddWhere((Record r) => SQLFunctions.In(r.of[fieldId], ids));
                    };
                }
            }
        }

        [WebMethod(Description = "Return list of subscriptions", EnableSession = false)]
        public string GetMyOrgUnitsSubscriptions()
        {
            SessionAssert();
            List<string> fieldsToAdd = new List<string> { "[join:Sub]RecId" };
            
            // Fixed grid parameters: the first page of 50 rows from WebUI.Subscriptions, with best
            // fit and the joined subscription RecId.
            GridData2 gd = new GridData2(
                     new GridParams 
                     {
                         GridDefName = "WebUI.Subscriptions",
                         StartRow = 0,
                         PageSize = 50,
                         BestFit = true,
                         AddFields = fieldsToAdd,
                     }, SessionContext);
            List<string> us;
            using (var conn = new Connection(SessionContext))
            {
                string loginId;
                string sessionInfo;
                RetrieveUserInfo(conn, out loginId, out sessionInfo);
                us = HEAT.SelfService.Controllers.OrganizationalUnitController.GetOrgUnitsIdsByUserId(loginId, true, SessionContext);
            }

            // Unlike GetSubscriptions, the org unit list is not checked for emptiness here, so the
            // IN filter is added with whatever the controller returned.
            gd.OnQueryCreated += delegate (ObjectQuery query)
            {
                // Need to filter on related record!!!
                query.AddWhere((Record r) => 
                    SQLFunctions.In((DataValue)r.tf["Sub.OrgUnitLink_RecID"], us));
            };

            return gd.GetRows();
            

        }

        [WebMethod(BufferResponse = true)]
        public ServiceReqTemplateListItem GetSubscriptionByTemplateId(string recId)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            return ServiceReqTemplateController.GetSubscriptionByTemplateId(recId, SessionContext);
        }
        [WebMethod(Description = "Return list of subscriptions", EnableSession = false)]
        public string GetMySubscriptions()
        {
            SessionAssert();
            List<string> fieldsToAdd = new List<string> { "[join:Sub]RecId" };

            GridData2 gd = new GridData2(
                     new GridParams
                     {
                         GridDefName = "WebUI.Subscriptions",
                         StartRow = 0,
                         PageSize = 50,
                         BestFit = true,
                         AddFields = fieldsToAdd,
                     }, SessionContext);

            // RecId of the current user. The where clause below matches it against
            // ProfileLink_RecID on the joined requests through a one-element IN list.
            var login = ExpressionFunction.GetCurrentUserRecId(SessionContext);

            // the requests made through the subscription, joined here only: the other lists of the grid keep every subscription
            gd.OnBeforeColumnMetaDataAdded += delegate (ObjectQuery query)
            {
                query.AddJoin("Soffr", "ServiceReq#", query.FindObjectTable("Sub"), QueryJoinKind.Inner, (Record r) => r.tf["Soffr.SubscriptionLink_RecID"] == r.tf["Sub.RecId"]);
            };

            gd.OnQueryCreated += delegate (ObjectQuery query)
            {
                // Need to filter on related record!!!
                query.AddWhere((Record r) => 
                    SQLFunctions.In((DataValue)r.tf["Soffr.ProfileLink_RecID"], new List<string>() { login }));
            };

            return gd.GetRows();


        }

        [WebMethod(Description = "Return list of service offerings", EnableSession = false)]
        public string GetPackages(string categoryId, string serviceId, string searchString, GridParams gp)
        {
            SessionAssert();
            // The grid definition is forced to WebUI.ServiceCatalog. The org unit filter tests the
            // ServiceReqSubscription alias and calls the org unit lookup with false, while the
            // request helper passes true.
            gp.GridDefName = "WebUI.ServiceCatalog";
            if (gp.PageSize == 0) gp.PageSize = 50;
            GridData2 gd = new GridData2(gp, SessionContext);
            AddOrgUnitFilter(gd,"ServiceReqSubscription");

            // Template RecIds already emitted. It is shared with the row handler below to drop
            // repeated templates within this call.
            List<string> ids = new List<string>();
            // Ids of the templates from the nearest packages, fetched once before the query. Only
            // these templates pass the where clause added below.
            var templatesIdsFromPackage = ServiceLevelPackageController.GetNearestPackageTemplatesIds(SessionContext);

            gd.OnQueryCreated +=
                delegate (ObjectQuery query)
                {
                    query.AddWhere((Record r) => SQLFunctions.In((DataValue)r.tf["ServiceReqTemplate.RecId"], templatesIdsFromPackage));

                    //setting LeftOuter joins to filter out templates without packages
                    query.AddRelatedTable("srl", "ServiceReqSubscription#", query.FirstTable, string.Empty, QueryJoinKind.LeftOuter, (IExpressionMetaData)null);
                    query.AddRelatedTable("rl", "ServiceLevelPackage#", query.FindObjectTable("srl"), string.Empty, QueryJoinKind.LeftOuter, (IExpressionMetaData)null);
                };

            if (!string.IsNullOrEmpty(searchString))
            {
                gd.OnQueryCreated +=
                    delegate (ObjectQuery query)
                    {
                        // Here the search targets the Catalog key, not the template or request
                        // tables used by the other grids.
                        query.AddFullTextWhere("Catalog", searchString, null, null, true, "*");
                    };
            }

            // The left outer joins through subscriptions and packages can produce several rows for
            // one template. The handler returns false for a template RecId it has already seen,
            // and otherwise records the RecId and returns true. Example: rows for T1, T1, T2 give
            // true, false, true. It only sees the rows of this call.
            gd.OnBeforeRowAdded +=
                delegate (Record row) {
                    string tmpId = row.tf["ServiceReqTemplate.RecId"].GetString();
                    if (ids.Contains(tmpId))
                        return false;

                    ids.Add(tmpId);
                    
                    return true;
            };
            
            ApplyServiceFilter(gd, serviceId);

            ApplyCategoryFilter(gd, categoryId);

            string result = gd.GetRows();

            return result;
        }

        [WebMethod(Description = "Return list of SLP by service id", EnableSession = false)]
        public List<scServiceReqCategory> GetPackagesByServiceId(string serviceId)
        {
            SessionAssert();
            var packages = 
                ServiceLevelPackageController.GetPackagesByServiceId(serviceId, this.SessionContext);

            // Each package is returned as an scServiceReqCategory carrying only its RecId and
            // Name.
            return packages.Select(package => new scServiceReqCategory(package.strRecId, package.Name)).ToList();
        }

        [WebMethod(Description = "Return list of service requests", EnableSession = false)]
        public string GetRequests(string strSubscriptionId, string categoryId, int filterIndex, string serviceId, string textSearch, GridParams gp)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            // GetGd picks the grid definition from strSubscriptionId, overwriting any GridDefName
            // the client set, and applies the subscription search condition if there is one.
            GridData2 gd = GetGd(strSubscriptionId, gp);

            // filterIndex 1 keeps open requests (IsClosed = 0) and 2 keeps closed ones (IsClosed =
            // 1). Any other value adds no status condition.
            switch (filterIndex)
            {
                case 1: // "Open Incidents"
                    {
                        gd.OnQueryCreated +=
                            delegate (ObjectQuery query)
                            {
                                query.AddWhere(
                                    (ExpressionMetaData)(
                                        ExpressionMetaData.Parse("ServiceReq#", "IsClosed = 0")));
                            };

                        break;
                    }
                case 2: // "Closed Incidents"
                    {
                        gd.OnQueryCreated +=
                            delegate (ObjectQuery query)
                            {
                                query.AddWhere(
                                    (ExpressionMetaData)(
                                        ExpressionMetaData.Parse("ServiceReq#", "IsClosed = 1")));
                            };

                        break;
                    }
            }


            // Handlers are registered in this order: status, org unit join, category, full text on
            // ServiceReq, service. Category filtering goes through srt2 because these grids start
            // from ServiceReq.
            AddOrgUnitFilterForRequests(gd);
            ApplyCategoryFilter(gd, categoryId);
            ApplyFulltextSearchFilter(gd, textSearch, "ServiceReq");
            ApplyServiceFilter(gd, serviceId);

            return gd.GetRows();
        }

        [WebMethod(Description = "Return list of service requests", EnableSession = false)]
        public string GetSelfServiceRequests(string searchText, GridParams gp){
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            // Grid definition and extra fields are forced; a page size of 0 becomes 50.
            gp.GridDefName = "WebUI.SelfService.ServiceRequest";
            gp.AddFields = new List<string>{"RecId"};

            if (gp.PageSize == 0) gp.PageSize = 50;
            GridData2 gd = new GridData2(gp, SessionContext);

            // The empty-text check happens inside the handler, so the handler is always attached
            // but adds nothing without a search. The search targets the FRS_Knowledge key.
            gd.OnQueryCreated += delegate (ObjectQuery query) {
                if (!string.IsNullOrEmpty(searchText))
                {
                    query.AddFullTextWhere("FRS_Knowledge", searchText, null, null, true, "*");
                }
            };
            return gd.GetRows();
        }

        [WebMethod(Description = "Return list of service requests", EnableSession = false)]
        public string GetRequestsWithoutFilter(string strSubscriptionId)
        {
            SessionAssert();
            // These parameters name the by-unit grid, but GetGd replaces it with
            // WebUI.ServiceRequest when a subscription id is given.
            GridData2 gd = GetGd(strSubscriptionId, new GridParams
            {
                GridDefName = "WebUI.ServiceRequestByUnit",
                StartRow = 0,
                PageSize = 50,
                BestFit = true
            });

            AddOrgUnitFilterForRequests(gd);

            return gd.GetRows();
        }

        private GridData2 GetGd(string strSubscriptionId, GridParams gp)
        {

            // With a subscription id, a search condition sets the joined subscription RecId
            // ([join:Sub]RecId) equal to that id on the WebUI.ServiceRequest grid. Without one, no
            // search condition is set and WebUI.ServiceRequestByUnit is used. gp is changed in
            // place.
            if (!string.IsNullOrEmpty(strSubscriptionId))
            {
                GridSearchInfo si = new GridSearchInfo
                {
                    ObjectName = "ServiceReq#",
                    Query = new List<SearchCondition>()
                };

                SearchCondition sc = new SearchCondition()
                {
                    ObjectId = "ServiceReq#",
                    Condition = "=",
                    FieldName = "[join:Sub]RecId",
                    FieldValue = strSubscriptionId
                };

                si.Query.Add(sc);
                gp.GridDefName = "WebUI.ServiceRequest";
                gp.SearchInfo = si;
            }
            else
            {
                gp.GridDefName = "WebUI.ServiceRequestByUnit";
            }
            GridData2 gd = new GridData2(gp, SessionContext);
            return gd;
        }

        [WebMethod(Description = "Return list of self service requests", EnableSession = false)]
        public string GetMyRequests()
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            // Fixed first page of 50 rows from the MyServiceRequests grid, then narrowed by the
            // org unit join like the other request lists.
            GridData2 gd = new GridData2(new GridParams
            {
                GridDefName = "MyServiceRequests",
                StartRow = 0,
                PageSize = 50,
                BestFit = true
            }, SessionContext);

            AddOrgUnitFilterForRequests(gd);

            return gd.GetRows();
        }

        /// <summary>
        /// Loads the current user's org unit ids, calling the lookup with true as the subscription
        /// lists do. If there are any, adds a handler that left-outer-joins the current user's
        /// table as Prof. The join condition requires the profile's org unit to be in that list and
        /// Prof.RecId to equal the request's ProfileLink_RecID. No handler is added for an empty
        /// list.
        /// </summary>
        private void AddOrgUnitFilterForRequests(GridData2 gd)
        {
            List<string> orgUnits;
            using (var conn = new Connection(this.SessionContext))
            {
                string loginId;
                string sessionInfo;
                this.RetrieveUserInfo(conn, out loginId, out sessionInfo);
                orgUnits = HEAT.SelfService.Controllers.OrganizationalUnitController.GetOrgUnitsIdsByUserId(loginId, true, SessionContext); ;
            }

            // Only if there are org units joined
            if(orgUnits.Count>0)
            {
                // The table reference of the current user's object is resolved before the handler
                // is created, so the closure captures only the resolved value.
                var currentUserTableRef = ((ITableMetaDataBrief)AuthorizationSaaS.CachedUserInfo.GetCurrentUserTable(SessionContext)).TableRef;

                gd.OnQueryCreated += delegate (ObjectQuery query)
                {
                    // Filter requests only by profile (person) org. unit
                    query.AddJoin("Prof", currentUserTableRef, query.FirstTable, QueryJoinKind.LeftOuter,
                    (Record r) => SQLFunctions.In((DataValue)r.tf["Prof.OrgUnitLink_RecID"], orgUnits) &&
                                  (r.tf["Prof.RecId"] == r.tf["ServiceReq.ProfileLink_RecID"])
                    );
                };
            }
        }

        /// <summary>
        /// Adds a where clause requiring &lt;alias&gt;.OrgUnitLink_RecID to be in the user's org
        /// units. For example, alias ServiceReqSubscription tests
        /// ServiceReqSubscription.OrgUnitLink_RecID. An empty list adds no filter.
        /// </summary>
        private void AddOrgUnitFilter(GridData2 gd, string alias)
        {
            List<string> orgUnits;
            using (var conn = new Connection(this.SessionContext))
            {
                string loginId;
                string sessionInfo;
                this.RetrieveUserInfo(conn, out loginId, out sessionInfo);
                orgUnits = HEAT.SelfService.Controllers.OrganizationalUnitController.GetOrgUnitsIdsByUserId(loginId, false, SessionContext); ;
            }

            // Only if there are org units joined
            if (orgUnits.Count > 0)
            {
                gd.OnQueryCreated += delegate (ObjectQuery query)
                {
                    query.AddWhere((Record r) => 
                        SQLFunctions.In((DataValue)r.tf[alias + ".OrgUnitLink_RecID"], orgUnits));
                };
            }
        }

        [WebMethod(Description = "Return Service Request data", EnableSession = false)]
        public ServiceReqTemplateSubscriptionData GetServiceReqTemplateData(string strOffrRecId)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            // The connection stays open while the controller builds the template data. The session
            // info from RetrieveUserInfo is passed on; the login id is read but not used here.
            using (var connection = new Connection(this.SessionContext))
            {
                string strLoginRecId;
                string strSessionInfo;
                this.RetrieveUserInfo(connection, out strLoginRecId, out strSessionInfo);
                return ServiceReqTemplateController.GetServiceReqTemplateData(strOffrRecId, connection, strSessionInfo, SessionContext);
            }
        }

        [WebMethod(Description = "Return Service Subscription data", EnableSession = false)]
        public scServiceReqSubscription GetSubscriptionData(string strSubscrRecId)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            using (var connection = new Connection(this.SessionContext))
            {
                string strLoginRecId;
                string strSessionInfo;
                this.RetrieveUserInfo(connection, out strLoginRecId, out strSessionInfo);
                // The controller gets the same connection plus both the login id and the session
                // info. The null and the boolean arguments are fixed for this entry point.
                return ServiceReqSubscriptionController.GetServiceReqSubscriptionData(this.SessionContext, connection, strSubscrRecId, null, false, strSessionInfo, strLoginRecId, true);
            }
        }
        [WebMethod(Description = "Return package data", EnableSession = false)]
        public scServiceReqSubscription GetPackageData(string strSubscrRecId)
        {
            // Same as GetPackageDataSDA, with no customer location.
            return GetPackageDataSDA(strSubscrRecId, null);
        }

        [WebMethod(Description = "Return package data", EnableSession = false)]
        public scServiceReqSubscription GetPackageDataSDA(string strSubscrRecId, string customerLocation)
        {
            // A null id fails before the license and session checks. An empty string is not
            // rejected here.
            if (strSubscrRecId == null)
            {
                throw new ArgumentNullException("Subscription ID");
            }

            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            using (var connection = new Connection(this.SessionContext))
            {
                // GetFormSubscriptionData is passed as a callback that attaches layout data. The
                // lambda returns the subscription unchanged as the second transform.
                var sub = ServiceReqSubscriptionController.GetSubscriptionData(strSubscrRecId, customerLocation, connection, this.SessionContext, GetFormSubscriptionData, (subscription, context) => subscription);
                // Runs on the same connection after the subscription data is built and before it
                // is returned.
                ServiceReqSubscriptionController.PrepareExpressionsForClient(sub, this.SessionContext, connection);
                return sub;
            }
        }

        /// <summary>
        /// Resolves sub.strLayoutName to read-only layout metadata and copies its table ref. It
        /// then finds the layout's default list view and stores the resulting layout data on sub. A
        /// missing layout throws with the layout name in the message; sub itself is changed and
        /// returned.
        /// </summary>
        private static scServiceReqSubscription GetFormSubscriptionData(scServiceReqSubscription sub, ISessionContext context)
        {
            var layout = Meta.Readonly.Get<ILayoutMetaData>(sub.strLayoutName, context);

            if (layout == null) throw new Exception(S._S("GetLayoutDataByName: Layout {0} is not found", sub.strLayoutName));

            sub.strLayoutTableRef = layout.TableRef;

            IListViewMetaData listView = WorkspaceDef.FindDefaultListView(layout);

            sub.LayoutData = WorkspaceDef.GetLayoutData(layout, listView);
            return sub;
        }

        [WebMethod(Description = "Return package data", EnableSession = false)]
        public scServiceReqSubscription GetServiceReqDraftData(string strServiceReqDraftRecId)
        {
            if (strServiceReqDraftRecId == null)
            {
                throw new ArgumentNullException("Request ID");
            }

            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            using (var connection = new Connection(this.SessionContext))
            {
                // The stored draft supplies the subscription id. The offering data is loaded
                // without a customer location and then overlaid with the draft's saved values.
                var draft = ServiceReqController.GetServiceRequest(strServiceReqDraftRecId, connection, this.SessionContext);
                if (draft == null)
                {
                    throw new Exception(S._S("Request with ID '{0}' was not found.", strServiceReqDraftRecId));
                }

                var sub = ServiceReqSubscriptionController.GetOfferingSubscriptionData(draft.strSubscriptionRecId, null, connection, this.SessionContext);
                return DraftController.ApplyDraftData(draft, sub);
            }

        }

        [WebMethod(Description = "Return package data", EnableSession = false)]
        public scServiceReqSubscription GetServiceReqData(string strRecId)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            using (var connection = new Connection(this.SessionContext))
            {
                var saveRequest = ServiceReqController.GetServiceRequest(strRecId, connection, this.SessionContext);
                if (saveRequest == null)
                {
                    throw new Exception(S._S("Request with ID '{0}' was not found.", strRecId));
                }

                // Unlike the draft method, this passes the saved request's customer location when
                // loading the offering data before applying the saved values.
                var sub = ServiceReqSubscriptionController.GetOfferingSubscriptionData(saveRequest.strSubscriptionRecId, saveRequest.strCustomerLocation, connection, this.SessionContext);
                var data = DraftController.ApplyDraftData(saveRequest, sub);
                // Only parameters of type "custom" or "url" have their default value, display
                // value and pure display value HTML-decoded. Parameters of other types are
                // returned as ApplyDraftData left them.
                var allParams = data.lstParamCategories.SelectMany(p => p.lstParameters).Where(p => (p.strType == "custom" || p.strType == "url")).ToList();
                foreach (var param in allParams)
                {
                    param.strDefaultDisplayValue = param.strDefaultDisplayValue.DecodeHtml();
                    param.strDefaultPureDisplayValue = param.strDefaultPureDisplayValue.DecodeHtml();
                    param.strDefaultValue = param.strDefaultValue.DecodeHtml();
                };
                return data;
            }

        }

        [WebMethod(Description = "Will check is request editable or not", EnableSession = false)]
        public bool IsRequestEditable(string strRecId)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            using (var connection = new Connection(this.SessionContext))
            {
                return ServiceReqController.IsRequestEditable(strRecId, connection, this.SessionContext);
            }
        }

        [WebMethod(Description = "Will check is request editable or not for SDA view", EnableSession = false)]
        public bool IsRequestEditableSDA(string strRecId)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            using (var connection = new Connection(this.SessionContext))
            {
                // The SDA variant calls IsRequestEditableSda instead. Both return the controller's
                // answer, and the connection is disposed when the call returns.
                return ServiceReqController.IsRequestEditableSda(strRecId, connection, this.SessionContext);
            }
        }

        [WebMethod(Description = "Will check is request can be cancelled or not", EnableSession = false)]
        public bool IsRequestCancellable(string strRecId)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            using (var connection = new Connection(this.SessionContext))
            {
                return ServiceReqController.IsRequestCancellable(strRecId, connection, this.SessionContext);
            }
        }

        [WebMethod(Description = "Return single reauest status by id", EnableSession = false)]
        public RequestStatusBrief GetServiceRequestStatus(string strReqRecId)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            using (var conn = new Connection(this.SessionContext))
            {
                string loginID;
                string sessionInfo;
                this.RetrieveUserInfo(conn, out loginID, out sessionInfo);
                // The status lookup gets both the login id and the session info read from the same
                // connection.
                return ServiceReqController.GetRequestStatus(strReqRecId, conn, sessionInfo, loginID, this.SessionContext);
            }
        }

        [WebMethod(Description = "Return ValidationLisDef for a recId", EnableSession = false)]
        public SCValidationListDef GetValidationListDef(string recId)
        {
            SessionAssert();
            using (var connection = new Connection(this.SessionContext))
            {
                return SCValidationListController.GetValidationDef(recId, connection);
            }

        }

        [WebMethod(Description = "Return Business Object for a recId", EnableSession = false)]
        public Dictionary<string, object> GetBOFieldValues(string vlistRecId, string recId, List<string> fieldList)
        {
            SessionAssert();
            return ServiceReqController.GetBOFieldValues(vlistRecId, recId, fieldList, this.SessionContext);
        }

        [WebMethod(Description = "Get the attachment ID associated with a specific business object", EnableSession = false)]
        public string GetAttachmentIdForBusinessObject(string boName, string boRecId, string attachmentIdField)
        {
            SessionAssert();
            return AttachmentController.GetAttachmentIdForBusinessObject(this.SessionContext, boName, boRecId, attachmentIdField);
        }



        [WebMethod()]
        public List<ServiceReqStatus> GetServiceReqStatuses()
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            return ServiceReqController.GetServiceReqStatuses(SessionContext);
        }

        [WebMethod(Description = "Return request data", EnableSession = false)]
        public scServiceReqRequest GetRequestData(string strReqRecId)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            using (var connection = new Connection(this.SessionContext))
            {
                string strLoginRecId;
                string strSessionInfo;
                this.RetrieveUserInfo(connection, out strLoginRecId, out strSessionInfo);
                return ServiceReqController.GetServiceRequestData(strReqRecId, connection, strSessionInfo, strLoginRecId, this.SessionContext);
            }
        }

        [WebMethod(Description = "Approve/reject request", EnableSession = false)]
        public RequestBrief ApproveRequest(string strReqRecId, bool bApprove, string strDetails)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            // bApprove true approves and false rejects, with strDetails passed along.
            // CreatExecuteAction lets the controller create its own action executor.
            return ServiceReqController.ApproveRequest(strReqRecId, bApprove, strDetails, SessionContext, CreatExecuteAction);
        }

        [WebMethod(Description = "Cancel request", EnableSession = false)]
        public bool CancelRequest(string strReqRecId)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            // A new ExecuteAction is created per call through the lambda, the same as
            // CreatExecuteAction would return.
            return ServiceReqController.CancelRequestByQuickAction(strReqRecId, SessionContext, () => new ExecuteAction());
        }

        [WebMethod(Description = "Create subscription", EnableSession = false)]
        public SubscriptionUpdate CreateSubscription(scServiceReqTemplate template, Dictionary<string, object> parameters)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            // Create and update both use SubscriptionType.SubscriptionWithFulfillment and the same
            // action factory.
            return ServiceReqSubscriptionController.CreateSubscription(template, parameters, SubscriptionType.SubscriptionWithFulfillment, this.SessionContext, CreatExecuteAction);
        }

        [WebMethod(Description = "Update subscription", EnableSession = false)]
        public SubscriptionUpdate UpdateSubscription(scServiceReqSubscription subscription, Dictionary<string, object> parameters)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            return ServiceReqSubscriptionController.UpdateSubscription(subscription, parameters, SubscriptionType.SubscriptionWithFulfillment, this.SessionContext, CreatExecuteAction);
        }

        [WebMethod(Description = "Cancel subscription", EnableSession = false)]
        public SubscriptionUpdate CancelSubscription(string id)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            return ServiceReqSubscriptionController.CancelSubscription(id, this.SessionContext);
        }

        [WebMethod(Description = "Submit request", EnableSession = false)]
        public ServiceRequestResult SubmitRequest(
            string subscritpionId,
            string serviceReqDraftId,
            Dictionary<string, object> parameters,
            List<string[]> attachmentsToDelete,
            List<string[]> uploadedAttachments
        )
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            // The callbacks let the controller run actions, read attachment settings, get SMTP
            // settings per application id and read attachment bytes through this service.
            return ServiceReqController.SubmitRequest(
                subscritpionId, 
                serviceReqDraftId, 
                parameters, 
                attachmentsToDelete, 
                uploadedAttachments, 
                this.SessionContext, 
                CreatExecuteAction, 
                GetAttachmentsConfiguration,
                GetSmtpConfig,
                GetAttachmentContent
            );
        }

        [WebMethod(Description = "Submit requests bundle", EnableSession = false)]
        public ServiceRequestResult SubmitBundleRequest(List<string> drafts)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            // The drafts are submitted together by their ids, with the same callbacks as
            // SubmitRequest.
            return ServiceReqController.SubmitBundleRequest(
                drafts,
                this.SessionContext,
                CreatExecuteAction,
                GetAttachmentsConfiguration,
                GetSmtpConfig,
                GetAttachmentContent
            );
        }

        [WebMethod(Description = "Save request", EnableSession = false)]
        public ServiceRequestResult SaveRequest(
            string strRequestId,
            string strSubscriptionId,
            Dictionary<string, object> parameters,
            List<string[]> attachmentsToDelete,
            List<string[]> uploadedAttachments
        )
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            return ServiceReqController.SaveRequest(
                strRequestId,
                strSubscriptionId, 
                parameters, 
                attachmentsToDelete, 
                uploadedAttachments,
                false,
                this.SessionContext, 
                GetAttachmentsConfiguration, 
                CreatExecuteAction
            );
        }

        [WebMethod(Description = "Save request", EnableSession = false)]
        public void RemoveRequest(
            string strRequestId
        )
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            ServiceReqController.RemoveRequestById(
                strRequestId,
                this.SessionContext,
                CreatExecuteAction
            );
        }

        [WebMethod(Description = "Get request drafts for current user", EnableSession = false)]
        public List<scServiceReqRequest> GetServiceRequestDrafts()
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            return DraftController.GetServiceRequestDrafts(this.SessionContext);
        }

        [WebMethod(Description = "Get request drafts for current user", EnableSession = false)]
        public List<scServiceReqRequest> GetServiceRequestDraftsBySubscriptionId(string subscriptionId)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            // Loads all drafts of the current user, then filters them in memory by subscription
            // RecId using string equality. A null id matches only drafts whose subscription id is
            // also null.
            return DraftController.GetServiceRequestDrafts(this.SessionContext).Where(p => p.strSubscriptionRecId == subscriptionId).ToList();
        }

        [WebMethod(Description = "Trigger Fulfillment", EnableSession = false)]
        public void TriggerFulfillment(string id)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            FulfillmentController.Fulfill(
                id,
                this.SessionContext,
                CreatExecuteAction,
                GetSmtpConfig,
                GetAttachmentContent
            );
        }

        [WebMethod(Description = "Submit request", EnableSession = false)]
        public ServiceRequestResult SubmitRequestForUser(
            string subscriptionId,
            string serviceReqDraftId,
            Dictionary<string, object> parameters,
            List<string[]> attachmentsToDelete,
            List<string[]> attachmentsToUpload,
            string strUserId,
            string strOrgUnit,
            string strCustomerLocation,
            string formName,
            Dictionary<string, object> serviceReqData,
            bool delayedFulfill,
            bool saveReqState = false
        )
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            using (var connection = new Connection(this.SessionContext))
            {
                // An empty or null user id is rejected before any lookup.
                if (string.IsNullOrEmpty(strUserId))
                {
                    throw new Exception(S._S("Invalid user for request."));
                }
                string userId = strUserId;
                Guid guidUserId;
                // A value that parses as a GUID is used as the user id unchanged. Any other value
                // is resolved through GetUserBusinessObjectID, and any exception there is replaced
                // by an "Invalid User ID" SaaSException.
                if (!Guid.TryParse(strUserId, out guidUserId))
                {
                    try
                    {
                        userId = Authorization.GetUserBusinessObjectID(strUserId, this.SessionContext);
                    }
                    catch (Exception)
                    {
                        throw new SaaSException(S._S("Invalid User ID"));
                    }
                }
                if (string.IsNullOrEmpty(strOrgUnit))
                {
                    // When no org unit is given, it is filled with the unit the resolved user
                    // belongs to, looked up by RecId.
                    strOrgUnit = HEAT.SelfService.Controllers.OrganizationalUnitController.GetOrgUnitIdUserBelongsTo("RecId", userId, this.SessionContext);
                }
                return ServiceReqController.SubmitRequestForUser(
                    subscriptionId,
                    serviceReqDraftId,
                    parameters,
                    attachmentsToDelete,
                    attachmentsToUpload,
                    userId,
                    strOrgUnit,
                    strCustomerLocation,
                    formName,
                    serviceReqData,
                    delayedFulfill,
                    saveReqState,
                    connection,
                    this.SessionContext,
                    CreatExecuteAction,
                    GetAttachmentsConfiguration,
                    GetSmtpConfig,
                    GetAttachmentContent
                );
            }
        }

        [WebMethod(Description = "Delete attachment from service request parameters", EnableSession = false)]
        public void DeleteAtachmentFromRequest(string requestRecId, string attachmentName, string attachmentId)
        {
            // An empty attachment name returns at once, before the license and session checks.
            if (string.IsNullOrEmpty(attachmentName))
                return;

            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();

            AttachmentController.DeleteAtachmentFromRequest(requestRecId, attachmentId, attachmentName, SessionContext, CreatExecuteAction);
        }

        [WebMethod(Description = "Get ticket (AC cookie) for file uploading", EnableSession = false)]
        public string GetUploadTicket()
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();

            // Reads the session id cookie from the Core-converted context. Without the cookie, the
            // method returns null.
            var sidCookie = HEAT.ServiceHelpers.Security.SecurityHelper.GetSidCookie(SaaS.WebUI.Context.ContextConverter.Convert(Context));
            string authCookie = null;
            if (sidCookie != null)
            {
                var sid = sidCookie.Value;
                var handlerPath = "SelfService/handlers/UploadAttachmentHandler.ashx";

                // The ticket text is the sid, the upload handler path and the current UTC time in
                // round-trip "o" format, joined by "|" and encrypted as one string. This ties the
                // session id to that handler path and a timestamp.
                authCookie = ($@"{sid}|{handlerPath}|{DateTime.Now.ToUniversalTime().ToString("o")}").Encrypt();
            }
            return authCookie;
        }

        [WebMethod(Description = "Get allowed file extension for upload")]
        public object LoadAllowedAttachExtensions()
        {
            var extController = new AttachExtensionsController(this.SessionContext);
            // Each allowed extension becomes an anonymous object with a Value property, and the
            // objects are returned as an array.
            return extController.LoadAllowedAttachExtensions().Select(ext => new { Value = ext }).ToArray();
        }

        [WebMethod(Description = "Return list of categories", EnableSession = false)]
        public List<scServiceReqCategory> GetCategories()
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            return ServiceReqCategoryController.GetCategories(this.SessionContext);
        }

        [WebMethod(Description = "Return list of categories", EnableSession = false)]
        public List<scServiceReqCategory> GetCategoriesFlat()
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            // The controller fills the empty list it is given. Disabled categories are included
            // and the names are localized.
            return ServiceReqCategoryController.GetCategoriesNonFlat(this.SessionContext, new List<scServiceReqCategory>(), includedisabled: true, localized: true);
        }

        [WebMethod(Description = "Return list of categories", EnableSession = false)]
        public List<scServiceReqCategory> GetCategoriesWithLocalization()
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            return ServiceReqCategoryController.GetCategoriesWithLocalization(this.SessionContext, new LocalizationBaseController());
        }

        [WebMethod(Description = "Update category", EnableSession = false)]
        public void UpdateCategory(string categoryId, string name, string desc, TranslationTable dctTranslations, string parentId)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            // Category writes get the Core context, a new ExecuteAction per action and a new
            // localization controller for the translation table.
            ServiceReqCategoryController.UpdateCategory(categoryId, name, desc, dctTranslations, parentId, SessionContext, _httpContextCore, () => new ExecuteAction(), new LocalizationBaseController());
        }

        [WebMethod(Description = "Update categories order", EnableSession = false)]
        public void UpdateCategoriesOrder(List<scServiceReqCategory> categories)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            ServiceReqCategoryController.UpdateCategoriesOrder(categories, SessionContext, _httpContextCore, () => new ExecuteAction(), new LocalizationBaseController());
        }

        [WebMethod(Description = "InsertCategory", EnableSession = false)]
        public string InsertCategory(string name, string description, TranslationTable dctTranslations, string parentId)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            return ServiceReqCategoryController.InsertCategory(name, description, parentId, dctTranslations, SessionContext, _httpContextCore, () => new ExecuteAction(), new LocalizationBaseController());
        }

        [WebMethod(Description = "InsertNote", EnableSession = false)]
        public SaveAndActionResponse InsertNote(string requestRecId, string note)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            // The note is attached to the request under the ServiceReq# object and saved through a
            // new executor from CreatExecuteAction.
            return NotesController.InsertNote(requestRecId, "ServiceReq#", note, SessionContext, CreatExecuteAction);
        }


        [WebMethod(Description = "Delete Category", EnableSession = false)]
        public bool DeleteCategory(string id)
        {
            LicensedFeatures.AssertServiceCatalog();

            SessionAssert();
            return ServiceReqCategoryController.DeleteCategory(id, SessionContext, _httpContextCore, new LocalizationBaseController());
        }


        [WebMethod(Description = "Delete Attachment", EnableSession = false)]
        public SaveAndActionResponse DeleteAttachment(string attachId, string attachName)
        {
            SessionAssert();
            // insertedId is set to attachId up front, so the response names the attachment whether
            // or not the delete succeeds.
            var result = new SaveAndActionResponse()
            {
                insertedId = attachId,
            };

            // Any exception from the configuration read, the attachment lookup or the delete is
            // caught and returned as an error message in the response instead of propagating.
            try
            {
                using (var connection = new Connection(this.SessionContext))
                {
                    var configs = this.SessionContext.ApplicationID().GetDLAttachmentsConfiguration();
                    var attach = AttachmentsController.GetAttachmentById(connection, attachId);

                    AttachmentsController.DeleteAttachment(connection, configs, attach);
                }
            }
            catch (Exception exception)
            {
                result.AddError(exception.Message);
            }

            return result;
        }

        [WebMethod(Description = "Return org unit id for current user", EnableSession = false)]
        public string GetCurrentOrgUnit()
        {
            SessionAssert();
            using (var conn = new Connection(this.SessionContext))
            {
                string strLoginId;
                string strOrgUnitId;
                // Returns the second out value of RetrieveUserInfo, the one other methods pass on
                // as session info.
                this.RetrieveUserInfo(conn, out strLoginId, out strOrgUnitId);
                return strOrgUnitId;
            }
        }
        
        [WebMethod(Description = "Return list of org units", EnableSession = false)]
        public List<OrgUnit> GetOrgUnits()
        {
            SessionAssert();
            return OrganizationalUnitController.GetOrgUnitsTreeForCurrentUser(SessionContext, true);
        }

        [WebMethod(Description = "Return list of org units", EnableSession = false)]
        public List<OrgUnit> GetFullOrgUnitsTree()
        {
            SessionAssert();
            return OrganizationalUnitController.GetFullOrgUnitsTree(SessionContext);
        }

        [WebMethod(Description = "Return list of locations", EnableSession = false)]
        public List<OrgUnit> GetLocations()
        {
            SessionAssert();
            // Location trees are returned in the OrgUnit shape through ConvertLocationToOrgUnit,
            // the same type the org unit methods return.
            return LocationController.GetLocationTreeForCurrentUser(true, SessionContext).Select(ConvertLocationToOrgUnit).ToList();
        }

        [WebMethod(Description = "Return list of all locations", EnableSession = false)]
        public List<OrgUnit> GetFullLocationsTree()
        {
            SessionAssert();
            return LocationController.GetConvertedFullLocationsTree(SessionContext).Select(ConvertLocationToOrgUnit).ToList();
        }

        /// <summary>
        /// Recursively maps a location and its Items to OrgUnit nodes, keeping only Name and RecId.
        /// A location without children gets a null lstSubCategories rather than an empty list.
        /// </summary>
        public OrgUnit ConvertLocationToOrgUnit(Location location)
        {
            var temp = new OrgUnit() { strName = location.Name, strRecId = location.RecId };
            temp.lstSubCategories = location.Items.Count > 0 ? location.Items.Select(ConvertLocationToOrgUnit).ToList() : null;
            return temp;
        }

        [WebMethod(Description = "Return list of organizational units where org units with children appear before org units without children.", EnableSession = false)]
        public List<OrgUnit> GetCurrentUserOrgUnitsSortedForTreeDisplay()
        {
            SessionAssert();
            return OrganizationalUnitController.GetOrgUnitsTreeForCurrentUser(SessionContext, false, true);
        }

        [WebMethod(Description = "Return list of categories", EnableSession = false)]
        public List<OrgUnit> GetAllAvailableOrgUnits()
        {
            SessionAssert();
            return OrganizationalUnitController.GetOrgUnitsTreeForCurrentUser(SessionContext);
        }

        [WebMethod(Description = "Update category", EnableSession = false)]
        public void UpdateOrgUnit(string categoryId, string name, string parentId)
        {
            SessionAssert();
        }

        [WebMethod(Description = "Return filtered list of price items")]
        public List<PriceListItem> GetPriceListItems(IList<string> currencies, IList<string> categories, bool? isRecurring, string searchString, int nHowMany, bool includeDisabled, bool onlyDefaultRegion)
        {
            SessionAssert();
            // The search currency list holds only the default currency code. It is resolved before
            // the license check, so that lookup runs even when an empty list is then returned.
            List<string> currenciesToSearchIn = new List<string>
            {
                CurrencyController.GetDefaultCurrencyInfo(this.SessionContext).CurrencyCode,
            };

            // Without the service catalog license, an empty list is returned instead of the
            // exception that the asserting methods raise.
            if (!LicensedFeatures.ServiceCatalog)
                return new List<PriceListItem>();

            return HEAT.ServiceCatalog.Controllers.PriceController.GetPriceListItems(this.SessionContext, null, currenciesToSearchIn, categories, isRecurring, searchString,
                nHowMany, includeDisabled, onlyDefaultRegion);
        }

        [WebMethod(Description = "Return list of arrays of price categories with their localized names")]
        public List<string[]> GetPriceCategories(bool includeDisabled)
        {
            SessionAssert();
            // Unlicensed calls get an empty list rather than an error.
            if(LicensedFeatures.ServiceCatalog)
                return DataLayer.Financial.PriceController.GetPriceCategories(this.SessionContext, includeDisabled);
            return new List<string[]>();
        }

        [WebMethod(Description = "Return list of price categories")]
        public List<string> GetPriceCurrencies(bool includeDisabled, bool onlyDefaultRegion)
        {
            SessionAssert();
            // Unlicensed calls get this empty list. Otherwise the result holds the single default
            // currency code.
            List<string> currenciesToSearchIn = new List<string>();
            
            if (!LicensedFeatures.ServiceCatalog)
                return currenciesToSearchIn;

            currenciesToSearchIn = new List<string>
            {
                CurrencyController.GetDefaultCurrencyInfo(this.SessionContext).CurrencyCode,
            };

            return currenciesToSearchIn;
        }

        [WebMethod(Description = "Return list of price categories")]
        public PriceListItem GetPriceItemById(string recId, bool includeDisabled)
        {
            SessionAssert();
            // Unlicensed calls get null rather than an error.
            if (LicensedFeatures.ServiceCatalog)
                return HEAT.ServiceCatalog.Controllers.PriceController.GetPriceListItemById(SessionContext, recId, includeDisabled);
            return null;
        }

        /// <summary>
        /// Factory passed to the controllers so that each action execution they start gets a new
        /// ExecuteAction.
        /// </summary>
        private static IExecuteAction CreatExecuteAction()
        {
            return new ExecuteAction();
        }

        private AttachmentsConfiguration GetAttachmentsConfiguration()
        {
            // Read again on each call from the current session's application id.
            return this.SessionContext.ApplicationID().GetDLAttachmentsConfiguration();
        }

        /// <summary>
        /// Reads an attachment's bytes through AttachmentSend for the given context, id and name,
        /// passing contentType to the read.
        /// </summary>
        private static byte[] GetAttachmentContent(ISessionContext context, string attachmentId, string attachmentName, string contentType)
        {
            var send = new SaaS.WebUI.Handlers.AttachmentSend(context, attachmentId, attachmentName);
            return send.Read(contentType);
        }

        private static DALSATIA.Email.SmtpConfig GetSmtpConfig(string appId)
        {
            // SMTP settings are looked up per application id through the management instance on
            // each call.
            return Management.ManagementInstance.GetSmtpConfig(appId);
        }
    }
}
