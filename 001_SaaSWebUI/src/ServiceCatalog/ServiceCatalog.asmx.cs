/*
 * Exposes the service catalog to client script as web methods that return request categories,
 * request offering templates, subscription data and a top-N list of offerings. Each web method
 * first checks the session with SessionAssert(500), and most also assert the Service Catalog
 * licence through CheckLicenseAndSession, before passing SessionContext to the catalog
 * controllers. Category and search inputs are HTML-encoded before template queries, and
 * GetCategoryTemplates also normalizes hyphens in the search text. GetTopTemplatesAsList reuses
 * GetTopTemplates and unpacks the command list it builds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using DataLayer;
using DataLayer.Html;
using HEAT.Form.Model;
using HEAT.SelfService.Controllers;
using HEAT.SelfService.Models.Services;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Exceptions;
using HEAT.ServiceCatalog.Models;
using HEAT.ServiceCatalog.Models.ServiceReq;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using HEAT.ServiceCatalog.Models.Subscription;
using HEAT.ServiceCatalog.Validation;
using MetaDataDefinition.Revisions.R1;
using Microsoft.AspNetCore.Http;
using SaaS.WebUI.Dashboard;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.Licensing;
using SaaS.WebUI.Services;
using System.Web.Script.Services;
using AppServer.CacheNotifications;
using DataLayer.Mapping;

namespace SaaS.WebUI.ServiceCatalog
{
    /// <summary>
    /// ScriptService lets client script call these web methods and receive JSON instead of SOAP.
    /// </summary>
    [ScriptService]
    public class ServiceCatalog : ServiceCatalogService
    {
        /// <summary>
        /// Parameterless constructor needed so the ASMX runtime can create the service per request.
        /// </summary>
        public ServiceCatalog()
        {
        }

        /// <summary>
        /// The constructor for unit test to mock the SessionContext object.
        /// </summary>
        public ServiceCatalog(Microsoft.AspNetCore.Http.HttpContext httpContext)
            : base(httpContext)
        {
        }

        /// <summary>
        /// Returns the flat category list, with the optional pseudo-categories from
        /// GetDefaultCategories passed in alongside hideEmpty and the user id.
        /// </summary>
        [WebMethod(BufferResponse = true)]
        public List<scServiceReqCategory> GetCategories(bool hideEmpty, bool? showAllCategory, bool? showMostPopularCategory, string userRecId)
        {
            CheckLicenseAndSession();
            var defaultItems = GetDefaultCategories(showAllCategory, showMostPopularCategory);
            return ServiceReqCategoryController.GetCategoriesFlat(SessionContext, defaultItems, hideEmpty, true, userRecId);
        }

        /// <summary>
        /// Builds zero, one or two pseudo-categories; a null flag counts as false. The "_Top_" id
        /// is the same category id GetTopTemplates passes to GetSubscriptionsList.
        /// </summary>
        private static List<scServiceReqCategory> GetDefaultCategories(bool? showAllCategory, bool? showMostPopularCategory)
        {
            var defaultItems = new List<scServiceReqCategory>();
            if (showAllCategory != null && showAllCategory.Value)
            {
                defaultItems.Add(new scServiceReqCategory
                {
                    strRecId = "_All_",
                    strName = S._S("All categories"),
                    strDescription = S._S("Display all available templates.")
                });
            }
            if (showMostPopularCategory != null && showMostPopularCategory.Value)
            {
                defaultItems.Add(new scServiceReqCategory
                {
                    strRecId = "_Top_",
                    strName = S._S("Most popular"),
                    strDescription = S._S("Top 10 popular Request forms")
                });
            }
            return defaultItems;
        }

        [WebMethod(BufferResponse = true)]
        public List<scServiceReqCategory> GetRequestOfferingCategories()
        {
            CheckLicenseAndSession();
            // Always supplies the "All categories" entry, passes false for hideEmpty and an empty
            // user id.
            return ServiceReqCategoryController.GetCategoriesFlat(SessionContext, new List<scServiceReqCategory> { new scServiceReqCategory {
                                strRecId = "_All_",
                                strName = S._S("All categories"),
                                strDescription = S._S("Display all available templates.")
                            } }, false, false, "");
        }

        [WebMethod(BufferResponse = true)]
        public List<ServiceReqTemplateListItem> GetCategoryTemplates(string categoryid, string searchString, string sortMostPopularCategoryBy)
        {
            CheckLicenseAndSession();

            // The connection is used only for the settings check and is disposed before the
            // template query runs.
            using (var conn = new Connection(SessionContext))
            {
                if (!AccessController.IsNewSettingsExist(SessionContext, conn))
                {
                    // Missing access settings stop the call with a user-facing error instead of
                    // returning an empty list.
                    throw new UserInterfaceException(S._E("BO Frs_ServiceCatalog_Access is not found. Update your database"));
                }
            }
            // Null or blank input becomes an empty string; otherwise surrounding whitespace is
            // trimmed.
            searchString = !string.IsNullOrWhiteSpace(searchString) ? searchString.Trim() : string.Empty;
            // Only the first hyphen is considered, since every step uses IndexOf("-").
            if (searchString.Contains("-"))
            {
                // Removes a space directly before the hyphen, for example "abc -d" becomes
                // "abc-d".
                if ((searchString.IndexOf("-") - 1 >= 0) && searchString[searchString.IndexOf("-") - 1] == ' ')
                {
                    searchString = searchString.Remove(searchString.IndexOf("-") - 1, 1);
                }
                if ((searchString.IndexOf("-") + 1 == searchString.Length - 1) && searchString[searchString.IndexOf("-") + 1] == ' ')
                {
                    searchString = searchString.Remove(searchString.IndexOf("-") + 1, 1);
                }
                // When exactly one character follows the hyphen, a space is inserted after it;
                // tracing "abc -d": step one gives "abc-d", the hyphen is at 3 and Length-1 is 4,
                // so the result is "abc- d".
                if (searchString.IndexOf("-") + 1 == searchString.Length - 1)
                {
                    searchString = searchString.Insert(searchString.IndexOf("-") + 1, " ");
                }
            }

            // categoryid is HTML-encoded, and the search text is attribute-encoded.
            categoryid = HtmlHelper.EncodeHtml(categoryid);
            searchString = HttpUtility.HtmlAttributeEncode(searchString);
            // Attribute encoding turns apostrophes into "&#39;"; this turns them back so the query
            // receives plain apostrophes.
            searchString = searchString.Contains("&#39;")
                            ? searchString.Replace("&#39;", "'")
                            : searchString;
            // Alphabetical sorting applies only to the exact, case-sensitive value "alphabet"; any
            // other value, null or empty keeps the default order. Results are capped at 20.
            var sortByAlphabet = !string.IsNullOrEmpty(sortMostPopularCategoryBy) && sortMostPopularCategoryBy.Equals("alphabet");
            return ServiceReqTemplateController.GetSubscriptionsList(categoryid, searchString, 20, SessionContext, null, null, null, sortByAlphabet);
        }

        /// <summary>
        /// Unlike GetCategoryTemplates, this variant skips the access-settings check and hyphen
        /// normalization, and it encodes before trimming. It filters templates by the user's
        /// organizational unit and locations.
        /// </summary>
        [WebMethod(BufferResponse = true)]
        public List<ServiceReqTemplateListItem> GetCategoryTemplatesForUser(string categoryid, string searchString, string userRecId)
        {
            CheckLicenseAndSession();

            categoryid = HtmlHelper.EncodeHtml(categoryid);
            searchString = HttpUtility.HtmlAttributeEncode(searchString);
            searchString = !string.IsNullOrWhiteSpace(searchString) ? searchString.Trim() : string.Empty;
            searchString = searchString.Contains("&#39;")
                            ? searchString.Replace("&#39;", "'")
                            : searchString;

            // Without a user id, the templates are filtered for the user who owns the current
            // session.
            if (string.IsNullOrEmpty(userRecId))
            {
                userRecId = UserInfoController.RetrieveUserId(SessionContext);
            }
            var locationFilter = LocationController.GetLocationIdsByUserId(userRecId, false, SessionContext);
            var orgUserBelongsTo = OrganizationalUnitController.GetOrgUnitIdUserBelongsTo("RecId", userRecId, SessionContext);
            // An empty organization id is passed on as null.
            if (string.IsNullOrEmpty(orgUserBelongsTo))
            {
                orgUserBelongsTo = null;
            }
            return ServiceReqTemplateController.GetSubscriptionsList(categoryid, searchString, 20, SessionContext, orgUserBelongsTo, userRecId, locationFilter);
        }


        [WebMethod(BufferResponse = true)]
        public ServiceReqTemplateListItem GetSubscriptionByTemplateId(string recId)
        {
            CheckLicenseAndSession();

            return ServiceReqTemplateController.GetSubscriptionByTemplateId(recId, SessionContext);
        }

        [WebMethod(BufferResponse = true)]
        public string GetSubscriptionIdForTemplate(string recId)
        {
            CheckLicenseAndSession();
            return ServiceReqTemplateController.GetSubscriptionIdForTemplate(recId, SessionContext);
        }

        [WebMethod(Description = "Return package data", EnableSession = false)]
        public scServiceReqSubscription GetSubscriptionData(string strSubscrRecId)
        {
            // The user's organization and record id are loaded on the same connection and scope
            // both the subscription data and field resolution.
            CheckLicenseAndSession();
            using (var conn = new Connection(SessionContext))
            {
                string strUserOrg, strUserRecId;
                RetrieveUserInfo(conn, out strUserOrg, out strUserRecId);

                var serviceReqSubscriptionData = ServiceReqSubscriptionController.GetServiceReqSubscriptionData(SessionContext, conn, strSubscrRecId, null, true, strUserRecId, strUserOrg, false);
                using (var resolvedFieldsSet = RequestFieldResolver.Create(SessionContext, conn,
                    strUserOrg, serviceReqSubscriptionData.strRecId, serviceReqSubscriptionData.lstParamCategories))
                {
                    // Needs to parse criteria for choosing fields being displayed in SRF
                    resolvedFieldsSet.ParseExepressions(withDependenciesPropagation: false);
                    // Defaults are applied after expressions are parsed, while the resolver and
                    // its connection are still open.
                    resolvedFieldsSet.SetDefaultValues();
                }
                // The returned object is the one loaded earlier; the resolver has already been
                // disposed here.
                return serviceReqSubscriptionData;
            }
        }


        /// <summary>
        /// When the Service Catalog is not licensed, this returns code 0 with an empty command list
        /// instead of throwing like CheckLicenseAndSession.
        /// </summary>
        [WebMethod(Description = "Return top N list of offerings as a client UI commands N can be from 1 to 20")]
        public GenericResult GetTopTemplates(int nHowMany)
        {
            SessionAssert(500);
            var lstofdata = new CommandList();
            if (!LicensedFeatures.ServiceCatalog)
            {
                return new GenericResult { Code = 0, Data = new object[] { lstofdata } };
            }

            // Clamps the count: 0 or negative becomes 10, 25 becomes 20, and 5 stays 5.
            if (nHowMany <= 0) nHowMany = 10;
            if (nHowMany > 20) nHowMany = 20;

            foreach (var t in ServiceReqTemplateController.GetSubscriptionsList("_Top_", "", nHowMany, SessionContext))
            {
                // Each template becomes a command that opens NewServiceRequest in the Service
                // Catalog tab. The subscription id is carried both as CommandData.Id and as data
                // RecId, and every item uses the same image.
                lstofdata.Add(new CommandListItem
                {
                    description = t.strDescription,
                    text = t.strName,
                    command = new ClientCommand
                    {
                        Scope = "TabByTag:ServiceCatalog:ServiceCatalog",
                        CommandId = "NewServiceRequest",
                        CommandData = new TopSRT
                        {
                            Id = t.strSubscriptionId,
                            Description = t.strDescription,
                            DisplayName = t.strName,
                            ImageUrl = "ServiceCatalog/images/computer.png"
                        }
                    },
                    data = new JSObject { { "RecId", t.strSubscriptionId } }
                });
            }
            return new GenericResult { Code = 0, Data = new object[] { lstofdata } };
        }

        [WebMethod(Description = "Return top N list of offerings as a client UI commands N can be from 1 to 20")]
        public List<ServiceReqTemplateListItem> GetTopTemplatesAsList(int nHowMany)
        {
            SessionAssert(500);
            if(LicensedFeatures.ServiceCatalog == false) return new List<ServiceReqTemplateListItem>();
            // Relies on GetTopTemplates placing the CommandList at Data[0]. Only description and
            // name are copied; the other list-item fields keep their defaults.
            return ((CommandList)((object[])GetTopTemplates(nHowMany).Data)[0])
                .Select(a => new ServiceReqTemplateListItem
                {strDescription = a.description, strName = a.text}).ToList();
        }

        /// <summary>
        /// Asserts the licence before the session, so an unlicensed call fails before the session
        /// is checked.
        /// </summary>
        private void CheckLicenseAndSession()
        {
            LicensedFeatures.AssertServiceCatalog();
            SessionAssert(500);
        }
    }
}
