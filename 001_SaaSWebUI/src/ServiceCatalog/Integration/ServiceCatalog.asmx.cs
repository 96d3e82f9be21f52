/*
 * Web service that exposes the service catalog to script and SOAP clients: paged offering lists,
 * validation-list lookups, categories, template parameters, fulfillment definitions and
 * triggering, images, and a template together with its flattened parameters. Each web method
 * checks the service catalog licence and calls SessionIpAssert, then hands the work to a
 * controller with SessionContext. In its finally block, each method detaches the session's
 * database whenever SessionContext is not null. GetTemplates differs: it builds a session context
 * for the user id it is given and resolves the role first when none is passed. The private static
 * helpers are passed to controllers as callbacks for reading attachments, loading SMTP settings
 * and creating action executors.
 */
using CentralConfig.Contract;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using System.Xml.Serialization;
using DataLayer;
using DataLayer.Mapping;
using DataLayer.Security;
using HEAT;
using HEAT.Email;
using DALSATIA.Email;
using HEAT.SelfService.Controllers;
using HEAT.ServiceCatalog.Controllers;
using HEAT.ServiceCatalog.Models;
using HEAT.ServiceCatalog.Models.Fulfillment;
using HEAT.ServiceCatalog.Models.ServiceReq;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;
using HEAT.ValidationList.Controllers;
using HEAT.ValidationList.Models;
using MetaDataDefinition.Revisions.R1;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using SaaS.WebUI.Action;
using SaaS.WebUI.Context;
using SaaS.WebUI.Handlers;
using SaaS.WebUI.Licensing;
using SaaS.WebUI.Management;
using SaaS.WebUI.Services;
using SaaS.WebUI.Setup;
using SaaS.WebUI.ServiceAPI;
using ParamEntities = HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;

namespace SaaS.WebUI.ServiceCatalog.Integration
{
    /// <summary>
    /// Service Catalog Methods
    /// </summary>
    [WebService(Namespace = "SaaS.WebUI.Services")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class ServiceCatalog : ServiceAPIBase
    {
        #region Integration Web Methods
        /// <summary>
        /// Get all templates filtered by categoryId (optional parameter) from database and return them as list
        /// </summary>
        /// <returns>list of Request Templates</returns>
        [WebMethod]
        public ServiceReqTemplateExtPaging GetTemplates(
            string strUserId, 
            string strUserRole,
            string strCategoryId,
            string strSearch,
            int nPageSize,
            int nPageNumber)
        {
            // The licence check runs before argument validation, so an unlicensed call fails with
            // the licence error even when strUserId is null.
            LicensedFeatures.AssertServiceCatalog();

            // This check sits outside the try, so a null user id throws before any session work
            // and the finally block never runs.
            if(strUserId == null)
            {
                throw new ArgumentNullException(nameof(strUserId));
            }

            try
            {
                SessionIpAssert();
                
                // With no role given, GetRole picks ServiceCatalogUser or SelfService from the
                // user's roles and throws if the user has neither.
                if (string.IsNullOrEmpty(strUserRole))
                {
                    strUserRole = GetRole(strUserId);
                }

                int templatesToRetrieve = nPageSize;

                // The "_Top_" pseudo-category passes a fixed retrieval count of 20 to
                // GetSubscriptionsList in place of nPageSize; ApplyPaging below still slices with
                // nPageSize.
                if ("_Top_".Equals(strCategoryId))
                {
                    templatesToRetrieve = 20;
                }

                // The subscription query and the tenant configuration lookup both use this
                // per-user context built from the current request.
                var ctxSession = CreateSessionContextForUser(strUserId, strUserRole, HttpContext.Current.Request);

                
                var templates = ServiceReqTemplateController.GetSubscriptionsList(
                    strCategoryId,
                    strSearch,
                    templatesToRetrieve,
                    ctxSession);

                var tenantConfig = ManagementInstance.GetConfiguration(ctxSession.ApplicationID());

                // Select is lazy, so the projection and the image filling run only when ToList
                // enumerates below, and they also run for form offerings that are then dropped. A
                // null estimation becomes 1440 and a null column count becomes 1; int.Parse throws
                // on any non-numeric value.
                var templateExtList = templates.Select(template =>
                {
                    var templateExt = new ServiceReqTemplateExt
                    {
                        nDeliveryCommitment = int.Parse(template.strEstimation ?? "1440"),
                        strDescription = template.strDescription,
                        strIcon = template.strIcon,
                        strItem = template.strItem,
                        strName = template.strName,
                        strRecId = template.strRecId,
                        strServiceId = template.strServiceId,
                        Icon = null,
                        fPrice = template.price.Value,
                        nColumnsCount = int.Parse(template.strColumnsCount ?? "1"),
                        bIsFormOffering = template.bIsFormOffering,
                        bIsAllowAnonymousSubmit = template.bIsAllowAnonymousSubmit,
                        bIsExternal = template.bIsExternal,
                        CurrencySymbol = tenantConfig.TenantDbConfiguration.DefaultCurrency,
                    };
                    // The image is filled using the host path from GetHost and the
                    // GetAttachmentContent callback.
                    ServiceReqTemplateController.FillRequestTemplateWithImage(templateExt, GetHost(), SessionContext, GetAttachmentContent);
                    return templateExt;
                });

                // Form offerings are removed before paging, so page boundaries and the page count
                // cover only non-form templates.
                var pagedList = templateExtList
                    .Where(templateExt => !templateExt.bIsFormOffering)
                    .ToList();

                return ApplyPaging(pagedList, nPageNumber, nPageSize);
            }
            finally
            {
                if (SessionContext != null)
                {
                    ODB.DetachDatabase(SessionContext.ApplicationID(), SessionContext.SessionId());
                }
            }
        }

        /// <summary>
        /// Returns the host followed by the first path segment, which keeps its trailing slash: a
        /// request to /app/ServiceCatalog.asmx on host h gives "h/app/". A URL with no segment
        /// after the root throws on Segments[1].
        /// </summary>
        private static string GetHost()
        {
            var url = UrlResolver.GetClientRequestUrl(ContextConverter.Convert(HttpContext.Current).Request);
            return url.Host + "/" + url.Segments[1];
        }

        /// <summary>
        /// Slices one page out of the full list. Page 0 is treated as page 1, a page past the end
        /// is clamped to the last page, and TotalCount carries the number of pages, not the number
        /// of items.
        /// </summary>
        private static ServiceReqTemplateExtPaging ApplyPaging(List<ServiceReqTemplateExt> list, int nPageNumber,
            int nPageSize)
        {
            // A negative page or a page size below 1 throws, which also keeps the modulo and
            // division below from being computed with a zero size.
            if (nPageNumber < 0 || nPageSize < 1)
            {
                throw new Exception("Paging parameters are invalid.");
            }

            if (nPageNumber == 0)
            {
                nPageNumber = 1;
            }

            // An empty list returns an empty page with a zero count before totalPages would be
            // computed as 0.
            if (list.Count == 0)
            {
                return new ServiceReqTemplateExtPaging
                {
                    Templates = new List<ServiceReqTemplateExt>(),
                    TotalCount = 0
                };
            }

            // Stays 0 when the whole list fits on one page: with 5 items and size 10, neither
            // branch below runs.
            int firstIndex = 0;
            // Calculate Total Pages
            int totalPages = (list.Count % nPageSize) > 0 ? ((int)Math.Floor((decimal)list.Count / nPageSize)) + 1 : (int)Math.Floor((decimal)list.Count / nPageSize);
            // ensure page number is not out of range
            if (nPageSize < list.Count && nPageNumber <= totalPages)
            {
                // Example: 23 items at size 10 gives 3 pages, and page 2 starts at index 10.
                firstIndex = (nPageSize * (nPageNumber - 1)); // -1 since we show the page number1 from the start
            }
            else if (nPageNumber > totalPages)
            {
                // Example: 23 items at size 10 and page 5 is clamped to page 3, starting at index
                // 20.
                nPageNumber = totalPages;
                firstIndex = (nPageSize * (nPageNumber - 1));
            }

            int count = nPageSize;
            // The last page is shortened to the remainder: 23 items at size 10 on page 3 gives
            // count 3. When the count divides evenly, the full page size is kept.
            if (nPageNumber == totalPages && (list.Count % nPageSize) > 0 && nPageSize > (list.Count % nPageSize))
            {
                count = list.Count % nPageSize;
            }

            return new ServiceReqTemplateExtPaging
            {
                Templates = list.GetRange(firstIndex, count), // if the template list count cannot divde by numberPage evenly, only recieve left count for last page to avoid exception
                TotalCount = totalPages,
            };
        }


        /// <summary>
        /// Return list of object field values (new method with additional fields)
        /// </summary>
        /// <param name="strRecId">listitem's recid</param>
        /// <param name="strValidationRecId">validationListDef which will be queried</param>
        /// <param name="strValidationName">validationListDef name which will be queried</param>
        /// <param name="parameterConfig">config object of parameter of listitem</param>
        /// <param name="query">search box input</param>
        /// <param name="constraintParams">passed parameters used to constraint list using query</param>
        /// <param name="PageNumber">pagenumber for dynamically add +50 on list</param>
        /// <returns>validationListResult object of recordId, fields which is used in list, Table name of this list, StoreValue of this list, DisplayValue of this list</returns>
        [WebMethod(Description = "Return list of object field values (new method with additional fields)")]
        public ValidationListResult GetValidationList(string strRecId, string strValidationRecId,
          string strValidationName, ValidationListConfig parameterConfig, string query, List<List<string>> constraintParams, int PageNumber)
        {
            // Here the licence check is inside the try, so the finally block's detach runs even
            // when the check fails.
            try
            {
                LicensedFeatures.AssertServiceCatalog();

                SessionIpAssert();

                ValidationListResult ret;
                // The connection is used only to load the list definition; the value query itself
                // works from SessionContext.
                using (IConnection conn = new Connection(SessionContext))
                {
                    List<ValidationListConstraint> parsedConstraints = null;
                    // Each inner list is read as a pair of query field name and value; an inner
                    // list with fewer than two elements throws.
                    if (constraintParams != null)
                    {
                        parsedConstraints = constraintParams.Select(c => new ValidationListConstraint() { queryFieldName = c[0], value = c[1] }).ToList();
                    }

                    // Pages are cumulative: page 3 asks for up to 150 rows, and the first 100 are
                    // dropped when the result is built below.
                    int recordCounts = 50; // client selects next 50 after 50.. etc
                    var queryList = SCValidationListController.QueryValidParameterValues(strRecId, strValidationRecId, strValidationName, query, null, parameterConfig, parsedConstraints, recordCounts * PageNumber, null, SessionContext);
                    var def = SCValidationListController.GetValidationListDefinition(strRecId, strValidationRecId, strValidationName, parameterConfig, conn, SessionContext);

                    var validationListResult = new List<QueryValidParameterValueResult>();
                    foreach (var record in queryList)
                    {
                        // Row layout: index 0 is the record id, 1 the stored value, 2 the display
                        // text, 3 the price. Convert.ToDecimal turns a null price into 0.
                        var qvpvr = new QueryValidParameterValueResult()
                        {
                            recId = ((object)record[0]),
                            Value = record[1].ToString(),
                            Display = record[2].ToString(),
                            Price = Convert.ToDecimal(record[3])
                        };

                        // Additional-field columns always start at index 5, whether or not index 4
                        // holds an attachment id.
                        var ditigtalAttachmentOffset = 5; // offset for digital attachment validationList
                        // Only predefined lists carry an attachment record id, at index 4.
                        if (def != null && def.IsPreDefinedList)
                        {
                            qvpvr.AttachmentRecId = record[4].ToString(); // set 4th index (right after price)
                        }

                        //set val of additional col
                        if (parameterConfig != null && parameterConfig.configData != null && parameterConfig.configData.validationListAdditionalConfig != null &&
                            parameterConfig.configData.validationListAdditionalConfig.Count > 0)
                        {
                            // Each configured additional field takes the next column in order, and
                            // a null cell becomes an empty string. A row shorter than the
                            // configured count throws.
                            foreach (ValidationListAdditionalField _field in parameterConfig.configData.validationListAdditionalConfig)
                            {
                                qvpvr.AddAdditionalFieldValue(record[ditigtalAttachmentOffset] != null ? record[ditigtalAttachmentOffset].ToString() : string.Empty);// add additional param value to queryParamRes
                                ditigtalAttachmentOffset = ditigtalAttachmentOffset + 1; // next index
                            }
                        }

                        // For object-query sources the table is given per row in the last column.
                        // For other sources it is given once, as TableRef on the result.
                        if (def != null && def.Source == ValidationListSource.ObjectQuery)
                        {
                            qvpvr.tableRef = record[record.Count - 1].ToString(); // set last index
                        }
                        validationListResult.Add(qvpvr);
                    }

                    // Rows from earlier pages are skipped: page 3 skips 100 rows, and page 0 or 1
                    // skips none. Clamping to the row count keeps GetRange in range when fewer
                    // rows came back.
                    var dynamicallyReturn = Math.Min(Math.Max(recordCounts * (PageNumber - 1), 0), validationListResult.Count);

                    // A missing definition leaves TableRef, StoreField and DisplayField as empty
                    // strings.
                    ret = new ValidationListResult
                    {
                        ValidationList = validationListResult.GetRange(dynamicallyReturn, validationListResult.Count - dynamicallyReturn),
                        TableRef = def != null && def.Source != ValidationListSource.ObjectQuery ? def.TableRef : string.Empty,
                        StoreField = def != null && def.StoreValue != null ? def.StoreValue.FieldRef : string.Empty,
                        DisplayField = def != null && def.DisplayValue != null ? def.DisplayValue.FieldRef : string.Empty,
                    };
                }
                return ret;
            }
            finally
            {
                if (SessionContext != null)
                {
                    ODB.DetachDatabase(SessionContext.ApplicationID(), SessionContext.SessionId());
                }
            }
        }
        
        

        /// <summary>
        /// Return list of request categories
        /// </summary>
        /// <returns>List of scServiceReqCategory</returns>
        [WebMethod]
        public List<scServiceReqCategory> GetRequestCategories()
        {
            try
            {
                LicensedFeatures.AssertServiceCatalog();

                SessionIpAssert();

                // Categories come from the controller for the caller's session context, with no
                // user or role filtering in this method.
                return ServiceReqCategoryController.GetCategories(SessionContext);
            }
            finally
            {
                if (SessionContext != null)
                {
                    ODB.DetachDatabase(SessionContext.ApplicationID(), SessionContext.SessionId());
                }
            }
        }

        /// <summary>
        /// The XmlInclude attributes register the expression node subclasses so that parameters
        /// whose expressions hold these derived nodes can be XML-serialized.
        /// </summary>
        [WebMethod]

        [XmlInclude(typeof(BinaryNode))]
        [XmlInclude(typeof(FieldNode))]
        [XmlInclude(typeof(LiteralNode))]
        [XmlInclude(typeof(UnaryNode))]
        [XmlInclude(typeof(ConditionNode))]
        [XmlInclude(typeof(FunctionNode))]
        [XmlInclude(typeof(PlaceHolderNode))]
        public List<scServiceReqTemplateParam> GetscServiceReqTemplateParams(string strTemplateID)
        {
            try
            {
                LicensedFeatures.AssertServiceCatalog();

                SessionIpAssert();

                using (Connection conn = new Connection(SessionContext))
                {
                    return ServiceReqTemplateParamController.GetScServiceReqTemplateParam(strTemplateID, conn, SessionContext);
                }
            }
            finally
            {
                if (SessionContext != null)
                {
                    ODB.DetachDatabase(SessionContext.ApplicationID(), SessionContext.SessionId());
                }
            }
        }

        /// <summary>
        /// Returns true only when Fulfill completes; any failure surfaces as an exception, never as
        /// false.
        /// </summary>
        [WebMethod]
        public bool TriggerFulfillment(string strRequestID, string customerID)
        {
            try
            {
                LicensedFeatures.AssertServiceCatalog();

                SessionIpAssert();

                using (Connection conn = new Connection(SessionContext))
                {
                    // The value written to RetrieveUserInfo's out parameter is passed to Fulfill
                    // as its user argument, next to the original customer id.
                    RetrieveUserInfo(conn, customerID, out string userId);
                    // Fulfill receives factories for the action executor, the SMTP settings and
                    // the attachment reader rather than ready instances.
                    FulfillmentController.Fulfill(
                        strRequestID,
                        conn,
                        userId,
                        customerID,
                                    SessionContext,
                        CreatExecuteAction,
                        GetSmtpConfig,
                        GetAttachmentContent);
                }
                return true;
            }
            finally
            {
                if (SessionContext != null)
                {
                    ODB.DetachDatabase(SessionContext.ApplicationID(), SessionContext.SessionId());
                }
            }
        }

        /// <summary>
        /// These XmlInclude attributes let the serializer emit each fulfillment plan and record
        /// subtype that the returned definition may hold.
        /// </summary>
        [WebMethod]
        [XmlInclude(typeof(FulfillmentEmailPlan))]
        [XmlInclude(typeof(BusinessObjectRecord))]
        [XmlInclude(typeof(FulfillmentDefinition))]
        [XmlInclude(typeof(FulfillmentNonePlan))]
        [XmlInclude(typeof(FulfillmentWorkflowPlan))]
        [XmlInclude(typeof(FulfillmentQuickActionPlan))]
        public FulfillmentDefinition GetFulfillmentByTemplateId(string strTemplateId)
        {
            try
            {
                LicensedFeatures.AssertServiceCatalog();

                SessionIpAssert();

                using (Connection conn = new Connection(SessionContext))
                {
                    return FulfillmentController.GetFulfillmentByTemplateId(strTemplateId, conn, SessionContext);
                }
            }
            finally
            {
                if (SessionContext != null)
                {
                    ODB.DetachDatabase(SessionContext.ApplicationID(), SessionContext.SessionId());
                }
            }
        }

        /// <summary>
        /// Resolves the given user through UserInfoController with the current SessionContext and
        /// returns the lookup result through strOrgUnit.
        /// </summary>
        public void RetrieveUserInfo(IConnection conn, string strUserIdRet, out string strOrgUnit)
        {
            UserInfoController.RetrieveParticularUserInfo(strUserIdRet, out strOrgUnit, SessionContext);
        }

        [WebMethod]
        public byte[] GetImageById(string attachmentId)
        {
            try
            {
                LicensedFeatures.AssertServiceCatalog();

                SessionIpAssert();
                // The MIME type reported by the controller is discarded; callers get only the raw
                // bytes.
                return AttachmentController.GetImageBytesById(attachmentId, out string mimeType, SessionContext, GetAttachmentContent);
            }
            finally
            {
                if (SessionContext != null)
                {
                    ODB.DetachDatabase(SessionContext.ApplicationID(), SessionContext.SessionId());
                }
            }
        }
        
        /// <summary>
        /// Returns the template together with one flat parameter list, in which a header entry
        /// typed "category" or "rowaligner" is placed before each category's parameters.
        /// </summary>
        [WebMethod]
        public ServiceReqTemplateAndParameters GetTemplateAndParameters(string strTemplateId)
        {
            try
            {
                LicensedFeatures.AssertServiceCatalog();
                SessionIpAssert();
                using (var conn = new Connection(SessionContext))
                {
                    // The template's currency comes from the tenant's default currency, looked up
                    // through GetTenantConfig.
                    var requestTemplate = ServiceReqTemplateController.GetRequestTemplateExt(
                        strTemplateId,
                        conn,
                        ServiceReqTemplateType.ServiceReqTemplate,
                        SessionContext,
                        GetHost(),
                        GetTenantConfig(SessionContext).TenantDbConfiguration.DefaultCurrency,
                        GetAttachmentContent);
                    
                    // An empty request shell keyed by the template id; GetServiceReqParameters
                    // fills its lstParamCategories.
                    var request = new scServiceReqRequest()
                    {
                        strRequestRecId = strTemplateId,
                        strRequestNum = "",
                        strRecId = null,
                        strFulfillmentPlanType = "",
                        lstParamCategories = new List<scServiceReqTemplateParamCategory>(),
                        lstParameters = new List<ServiceReqTemplateParam>()
                    };
                    ServiceReqParamController.GetServiceReqParameters(strTemplateId,
                        request, false, conn,
                        SessionContext);

                    var parameters = new List<scServiceReqTemplateParam>();

                    foreach (var category in request.lstParamCategories)
                    {
                        // A header takes the sequence number after the last entry added so far, or
                        // 0 first. If category A's parameters end at 2, header B gets 3; an empty
                        // category's header is followed directly by the next header at +1.
                        var nSequenceNum = parameters.Count == 0 ? 0 : parameters[parameters.Count - 1].nSequenceNum + 1;
                        parameters.Add(new scServiceReqTemplateParam
                        {
                            strDefaultDisplayValue = category.strDisplayName,
                            strType = category.isRowAligner ? "rowaligner" : "category",
                            nSequenceNum = nSequenceNum
                        });
                        // A category's parameters are appended unchanged after its header, with
                        // their own sequence numbers.
                        parameters.AddRange(category.lstParameters);
                    }

                    return new ServiceReqTemplateAndParameters
                    {
                        ServiceReqTemplate = requestTemplate,
                        RequestParameters = parameters
                    };
                }
            }
            finally
            {
                if (SessionContext != null)
                {
                    ODB.DetachDatabase(SessionContext.ApplicationID(), SessionContext.SessionId());
                }
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Picks ServiceCatalogUser before SelfService, matching case-insensitively, and returns
        /// the role name as stored. Throws when the user has neither role.
        /// </summary>
        private string GetRole(string user)
        {
            var strRole = string.Empty;

            // Reading roles needs a session context for the user, so one is built here with an
            // empty role.
            var roles = Authorization.GetCurrentUserRoleNames(CreateSessionContextForUser(user, string.Empty, HttpContext.Current.Request));

            if (roles != null && roles.Count > 0)
            {
                var catalogRoleSelfService = roles.Where(item => item != null && !string.IsNullOrEmpty(item.Name) && item.Name.Equals("ServiceCatalogUser", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                if (catalogRoleSelfService == null)
                {
                    catalogRoleSelfService = roles.Where(item => item != null && !string.IsNullOrEmpty(item.Name) && item.Name.Equals("SelfService", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                }

                if (catalogRoleSelfService != null)
                {
                    strRole = catalogRoleSelfService.Name;
                }
            }

            if (string.IsNullOrEmpty(strRole))
            {
                throw new Exception("Role Exception: customer does not have appropriate role to request a service.");
            }

            return strRole;
        }


        /// <summary>
        /// Passed to Fulfill as a factory, so each call creates a new ExecuteAction.
        /// </summary>
        private static IExecuteAction CreatExecuteAction()
        {
            return new ExecuteAction();
        }

        /// <summary>
        /// Reads an attachment's bytes for the given session through AttachmentSend; it is the
        /// attachment callback for images and fulfillment.
        /// </summary>
        private static byte[] GetAttachmentContent(ISessionContext context, string attachmentId, string attachmentName,
            string contentType)
        {
            return new AttachmentSend(context, attachmentId, attachmentName).Read(contentType);
        }

        private static SmtpConfig GetSmtpConfig(string appId)
        {
            return ManagementInstance.GetSmtpConfig(appId);
        }

        /// <summary>
        /// Tenant settings are looked up by the context's application id; GetTemplateAndParameters
        /// uses them for the default currency.
        /// </summary>
        private TenantConfig GetTenantConfig(ISessionContext context)
        {
            return ManagementInstance.GetConfiguration(context.ApplicationID());
        }
        #endregion
    }
}
