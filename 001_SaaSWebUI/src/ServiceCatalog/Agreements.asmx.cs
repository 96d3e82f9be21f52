/*
 * An ASMX web service that browser scripts call to read and change service catalog agreements,
 * packages, services and categories. Every web method first calls CheckLicenseAndSession and then
 * hands the current SessionContext to a catalog controller, which does the actual work. The
 * create, update and sync calls also pass CreatExecuteAction, so the controller builds its own
 * ExecuteAction when it needs one. GetAgreements is the one method with its own logic. It reads
 * the agreement grid unpaged from row 0, and TransformGridRows then drops rows outside the user's
 * org units, removes repeated agreements and cuts out the requested page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Web.Services;
using DataLayer;
using SaaS.WebUI.Action;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.Licensing;
using SaaS.WebUI.Services;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Models;
using HEAT.ServiceCatalog.Models.Agreement;
using HEAT.ServiceCatalog.Models.ServiceLevelPackage;
using HEAT.ServiceCatalog.Models.ServiceReq;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using HEAT.SelfService.Controllers;
using JsonReadWrite;
using Newtonsoft.Json.Linq;

namespace SaaS.WebUI.ServiceCatalog
{
    [System.ComponentModel.ToolboxItem(false)]
    [ScriptService]
    public class Agreements : ServiceCatalogService
    {
        /// <summary>
        /// Parameterless constructor; the overload below passes an ASP.NET Core HttpContext to the
        /// base service instead.
        /// </summary>
        public Agreements()
        {
        }

        public Agreements(Microsoft.AspNetCore.Http.HttpContext httpContext) : base(httpContext)
        {
        }

        #region Service Catalog Models

        [WebMethod]
        public List<scServiceReqCategory> GetServiceCategories()
        {
            CheckLicenseAndSession();
            return ServiceReqCategoryController.GetServiceCategories(SessionContext);
        }

        #endregion

        [WebMethod]
        public CIServiceData GetServiceById(string serviceId)
        {
            CheckLicenseAndSession();
            return ServiceController.GetServiceByIdOrName(serviceId, string.Empty, SessionContext);
        }

        [WebMethod]
        public List<string> GetPackagesIdsUserSubscribedTo()
        {
            CheckLicenseAndSession();
            return ServiceLevelPackageController.GetPackagesIdCurrentUserSubscribedTo(SessionContext);
        }

        [WebMethod]
        public AgreementData GetAgreementData(string agreementId)
        {
            CheckLicenseAndSession();
            return AgreementController.GetAgreementData(agreementId, SessionContext);
        }

        [WebMethod]
        public AgreementData GetExtAgreementData(string agreementId)
        {
            CheckLicenseAndSession();
            return AgreementController.GetExtAgreementData(agreementId, SessionContext);
        }

        [WebMethod]
        public List<scServiceReqTemplateParamCategory> GetTemplateParamCategoriesByTemplateId(string templateId)
        {
            CheckLicenseAndSession();
            List<scServiceReqTemplateParamCategory> categoryList =
                ServiceReqTemplateController.GetTemplateParamCategoriesByTemplateId(templateId, SessionContext);
            return categoryList;
        }

        [WebMethod]
        public List<ServiceReqTemplateExt> GetTemplatesByPackageId(string packageId)
        {
            CheckLicenseAndSession();
            List<ServiceReqTemplateExt> templateItems = ServiceReqTemplateController.GetRequestTemplatesWithOverridesByPackageId(packageId, SessionContext);
            return templateItems;
        }

        [WebMethod]
        public List<scServiceLevelPackage> GetPackagesByService(string serviceId)
        {
            CheckLicenseAndSession();
            List<scServiceLevelPackage> packageItems = ServiceLevelPackageController.GetPackagesByServiceId(serviceId, SessionContext);
            return packageItems;
        }

        [WebMethod]
        public GenericResult GetPackagesDataByServiceAndOrgUnit(string serviceId, string orgUnitId)
        {
            CheckLicenseAndSession();
            // The controller result is dynamic, so Data, Code and ClientActions are bound at run
            // time. The connection is disposed before they are copied into a GenericResult, so
            // those members must not need it afterwards.
            dynamic packages;
            using (Connection conn = new Connection(SessionContext))
            {
                packages = ServiceLevelPackageController.GetPackagesDataByServiceAndOrgUnit(SessionContext, conn, serviceId, orgUnitId, false);
            }

            GenericResult result = new GenericResult
            {
                Data = packages.Data, Code = packages.Code, ClientActions = packages.ClientActions
            };
            return result;
        }

        [WebMethod]
        public PackageInfo GetPackageInfo(string packageId)
        {
            CheckLicenseAndSession();
            return ServiceLevelPackageController.GetPackageInfo(packageId, SessionContext);
        }

        [WebMethod]
        public AgreementResponse CreateAgreement(AgreementData data)
        {
            CheckLicenseAndSession();
            // The method group is passed rather than an instance, which leaves it to the
            // controller whether and when an ExecuteAction is created.
            return AgreementController.CreateAgreement(data, SessionContext, CreatExecuteAction);
        }

        [WebMethod]
        public AgreementResponse RequestCreateAgreement(AgreementData data)
        {
            CheckLicenseAndSession();
            // This is a two-step create: it checks first whether the new agreement would override
            // existing ones. If that check gives an error or a confirmation message, the response
            // goes back to the client and nothing is created.
            var response = AgreementController.CheckAgreementsOverriding(data, SessionContext);

            // The error is checked before the confirmation, so a response that carries both is
            // still returned as an error.
            if (!string.IsNullOrEmpty(response.ErrorMsg))
            {
                // there is an error
                return response;
            }

            if (!string.IsNullOrEmpty(response.ConfirmationMsg))
            {
                // there is a confirmation message
                return response;
            }

            // Creation is reached only when both messages are null or empty.
            return AgreementController.CreateAgreement(data, SessionContext, CreatExecuteAction);
        }

        [WebMethod]
        public AgreementResponse RemoveAgreement(string agreementId, string packageId)
        {
            CheckLicenseAndSession();
            return AgreementController.RemoveAgreement(agreementId, packageId, SessionContext);
        }

        [WebMethod]
        public AgreementResponse UpdateAgreement(AgreementData data)
        {
            CheckLicenseAndSession();
            return AgreementController.UpdateAgreement(data, SessionContext, CreatExecuteAction);
        }

        [WebMethod]
        public AgreementResponse SyncAllAgreement(string recIds, AgreementData data)
        {
            CheckLicenseAndSession();
            return AgreementController.SynctoSLA(recIds, data, SessionContext, CreatExecuteAction);
        }

        [WebMethod(Description = "Return list of services converted into category structure", EnableSession = false)]
        public List<scServiceReqCategory> GetServicesLikeCategories()
        {
            CheckLicenseAndSession();
            return ServiceReqCategoryController.GetServicesLikeCategories(SessionContext);
        }

        [WebMethod(Description = "Return list of services converted into category structure", EnableSession = false)]
        public List<CIServiceData> GetServicesByCategory(string categoryId)
        {
            CheckLicenseAndSession();
            return ServiceController.GetServicesByCategory(categoryId, SessionContext);
        }

        [WebMethod(Description = "Return list of services converted into category structure", EnableSession = false)]
        public List<scServiceReqCategory> GetServicesLikeCategoriesWithAll()
        {
            CheckLicenseAndSession();
            return ServiceReqCategoryController.GetServicesLikeCategoriesWithAll(SessionContext);
        }

        [WebMethod(Description = "Return list of services", EnableSession = false)]
        public List<Array> GetServices()
        {
            CheckLicenseAndSession();
            var serviceItems = ServiceController.GetServices(SessionContext, null, false);
            return serviceItems;
        }

        [WebMethod(Description = "Return list of subscriptions", EnableSession = false)]
        public string GetAgreements(int comboFilter, string serviceId, string textSearch, GridParams gp)
        {
            CheckLicenseAndSession();
            // TransformGridRows looks up the RecId and OrgUnitLink_RecID fields by name. Without
            // them it cannot filter or remove repeated rows and only rewrites the paging info.
            var additionalFields = new List<string> { "RecId", "[join:Ser]RecId", "[join:Pkg]RecId", "OrgUnitLink_RecID" };

            gp.GridDefName = "WebUI.Agreements";
            gp.AddFields = additionalFields;
            // A page size of 0 is treated as 50. The requested page size and start row are kept
            // here because paging is applied after filtering, not by the query.
            var originalPageSize = gp.PageSize == 0 ? 50 : gp.PageSize;
            var originalStartRow = gp.StartRow;
            // initialize grid with a large limit so it takes all rows from database. Default is 50. Paging will be performed after processing in TransformGridRows
            gp.PageSize = 10000;
            // initialize grid with 0 start row so it takes all from start and not skipping some rows. Default is 0.
            gp.StartRow = 0;
            var gridData = new GridData2(gp, SessionContext);

            // get users org units
            List<string> currentUserOrgUnits;
            using (var conn = new Connection(SessionContext))
            {
                // Only the user's RecId is needed here, so the second out value is discarded.
                RetrieveUserInfo(conn, out var userCurrentRecId, out _);
                currentUserOrgUnits = OrganizationalUnitController.GetOrgUnitsIdsByUserId(userCurrentRecId, false, SessionContext);
            }

            // A null or empty org unit list stops the call with a localized exception, because
            // otherwise every row would be filtered out.
            if (currentUserOrgUnits == null || currentUserOrgUnits.Count <= 0) 
            {
                throw new Exception(S._S("User is assigned to Organizational Unit which doesn't exist anymore."));
            }

            // Before column metadata is built, CI#Service is joined under the alias Ser onto the
            // Pkg table, matching Pkg.ServiceLink_RecID to Ser.RecId. It is also added as a
            // relation of the first table, which the Ser fields, sort order and service filter
            // below use.
            gridData.OnBeforeColumnMetaDataAdded += (query) =>
            {
                query.AddJoin(
                    "Ser",
                    "CI#Service",
                    query.FindObjectTable("Pkg"),
                    MetaDataDefinition.QueryJoinKind.Default,
                    r => r.tf["Pkg.ServiceLink_RecID"] == r.tf["Ser.RecId"]);
                query.FirstTable.Relations.Add(new ObjectTable.RelationItem("Ser", RelatedTableSpecifier.MakeJoin("CI#Service", "Ser")));
            };

            // Rows are sorted by service code.
            gridData.OnQueryCreated += query => query.AddFieldOrder(query.FindOrAddField("Ser.ServiceCode"));

            // The full-text filter targets the ServiceAgreement table key and adds nothing when
            // the search text is empty.
            ApplyFulltextSearchFilter(gridData, textSearch, "ServiceAgreement");
            // The value "_All_" means no service filter, just like an empty serviceId.
            if (!string.IsNullOrEmpty(serviceId) && !string.Equals(serviceId, "_All_"))
                ApplyServiceFilter(gridData, serviceId);

            return TransformGridRows(gridData.GetRows(), originalPageSize, originalStartRow, currentUserOrgUnits);
        }

        /// <summary>
        /// Adds an In condition on Ser.RecId when the query is created; it depends on the Ser join
        /// added in GetAgreements.
        /// </summary>
        private static void ApplyServiceFilter(GridData2 gd, string serviceId)
        {
            if (!string.IsNullOrEmpty(serviceId))
                gd.OnQueryCreated += delegate(ObjectQuery query)
                {
                    query.AddWhereCondition("Ser", "RecId", MetaDataDefinition.FieldStringComparisonKind.In, serviceId, true, true);
                };
        }

        /// <summary>
        /// The handler is attached only when the search text is non-empty, so an empty search
        /// leaves the query unchanged.
        /// </summary>
        private static void ApplyFulltextSearchFilter(GridData2 gd, string textSearch, string targetTableKey)
        {
            if (!String.IsNullOrEmpty(textSearch))
                gd.OnQueryCreated += delegate(ObjectQuery query)
                {
                    query.AddFullTextWhere(targetTableKey, textSearch, null, null, true, "*");
                };
        }

        /// <summary>
        /// Factory passed to the agreement controller; each call returns a new ExecuteAction.
        /// </summary>
        private static IExecuteAction CreatExecuteAction()
        {
            return new ExecuteAction();
        }

        private void CheckLicenseAndSession()
        {
            // The license check runs before the session check.
            LicensedFeatures.AssertSLM();
            SessionAssert(500);
        }

        /// <summary>
        /// Filters and pages the grid JSON in place. A row is kept only if its agreement RecId has
        /// not appeared before and its org unit is one of the user's. The requested page is then
        /// cut from the kept rows.
        /// </summary>
        private static string TransformGridRows(string rows, int pageSize, int startRow, List<string> orgUnits)
        {
            // Holds the RecIds of kept rows, used to drop later repeats; its size becomes the
            // total row count.
            var skipPackageIds = new HashSet<string>();
            var json = JObjectCustomWrapper.Parse(rows);
            var currentUserOrgUnits = new HashSet<string>(orgUnits);
            if (json != null)
            {
                var metaData = json.SelectToken("metaData");
                if (metaData != null)
                {
                    var pagingInfo = metaData.SelectToken("pagingInfo");
                    pagingInfo["pageSize"] = pageSize;
                    pagingInfo["startRow"] = startRow;

                    var fields = metaData.SelectToken("fields");
                    if (fields != null)
                    {
                        // Each field descriptor's mapping is the key under which rows store that
                        // field's value.
                        var recIdField = fields.FirstOrDefault(p => p.SelectToken("name").Value<string>() == "RecId");
                        var orgUnitLinkField = fields.FirstOrDefault(p => p.SelectToken("name").Value<string>() == "OrgUnitLink_RecID");

                        if (recIdField != null && orgUnitLinkField != null)
                        {
                            var recIdMapping = recIdField.SelectToken("mapping").Value<string>();
                            var orgUnitLinkMapping = orgUnitLinkField.SelectToken("mapping").Value<string>();

                            var rowsSelected = json.SelectToken("rows");
                            if (rowsSelected != null)
                            {
                                var rowsCount = rowsSelected.Count();
                                var index = 0;
                                // The index moves forward only when a row is kept. When a row is
                                // removed, the next row shifts into the same index and rowsCount
                                // drops by one. For example, with user unit U and rows A(U), A(U),
                                // B(X), C(U): A is kept, the second A is removed, B is removed and
                                // C is kept, leaving 2 rows.
                                while (index < rowsCount)
                                {
                                    var row = rowsSelected[index];
                                    var recIdValue = row.SelectToken(recIdMapping).Value<string>();
                                    var orgUnitLinkValue = row.SelectToken(orgUnitLinkMapping).Value<string>();

                                    // The repeat check comes before the org unit check, so once an
                                    // agreement is kept its later rows are removed whatever their
                                    // org unit.
                                    if (skipPackageIds.Contains(recIdValue))
                                    {
                                        // this Service agreement was already processed and included in previous rows. Remove this record.
                                        row.Remove();
                                        rowsCount--;
                                    }
                                    else if (currentUserOrgUnits.Contains(orgUnitLinkValue))
                                    {
                                        // this package is in users org unit or inheriting users org unit
                                        // store package id for future skip and skip to next row
                                        skipPackageIds.Add(recIdValue);
                                        index++;
                                    }
                                    else
                                    {
                                        // this package is not in user org unit nor inheriting users org unit. Remove this record.
                                        row.Remove();
                                        rowsCount--;
                                    }
                                }

                                // skip first startRow records
                                rowsSelected.Take(startRow).ToList().ForEach(p => p.Remove());
                                // skip last records that are after pageSize
                                rowsSelected.Skip(pageSize).ToList().ForEach(p => p.Remove());

                                // numberRows is the row count on the returned page. totalRows and
                                // pagingRows are both set to the number of distinct kept
                                // agreements, replacing the counts from the 10000-row query.
                                pagingInfo["numberRows"] = rowsSelected.Count();
                                pagingInfo["totalRows"] = skipPackageIds.Count;
                                pagingInfo["pagingRows"] = skipPackageIds.Count;
                                return json.ToString();
                            }
                        }
                    }
                }

                // When fields or rows are missing, the JSON is still re-serialized with any paging
                // values already written, but the rows are not filtered.
                return json.ToString();
            }

            // If parsing gives null, the original string is returned unchanged.
            return rows;
        }
    }
}
