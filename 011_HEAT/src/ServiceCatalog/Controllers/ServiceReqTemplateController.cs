/*
 * Serves request offerings to the catalog and to its designers. It covers the subscribed,
 * access-filtered offering list, single offerings with their parameters, icons and category links,
 * package price overrides, per-offering rights, name checks and removal. Its status constants are
 * shared with the subscription controller, and GetTemplateParamCategories turns parameter rows
 * into categories for several methods here and elsewhere. Methods given an IConnection mostly
 * query on it, while the others open and dispose their own Connection. Rows in AccessController's
 * access table decide both whether an offering is visible in the list and what rights a user has
 * on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ServiceCatalog.Models;
using HEAT.ObjectMatching.Localization;
using HEAT.ServiceCatalog.Models.ServiceReq;
using HEAT.ServiceCatalog.Models.ServiceReqLayoutDefinition;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServiceReqTemplateController
    {
        /// <summary>
        /// Metadata reference for the offering table, used by GetNameFieldSize; queries use the
        /// bare name in TemplateTable.
        /// </summary>
        public const string TemplateTableRef = "ServiceReqTemplate#";

        public const string PublishedStatus = "Published";
        /// <summary>
        /// Pseudo category ids for GetSubscriptionsList. Neither adds a category filter; _Top_ also
        /// orders by usage.
        /// </summary>
        public const string AllCategories = "_All_";
        public const string TopCategory = "_Top_";

        private const string TemplateTable = "ServiceReqTemplate";
        private const string TemplateParamTable = "ServiceReqTemplateParam";
        private const string TemplateCategoryTable = "ServiceReqTemplateCategory";
        private const string SubscriptionTable = "ServiceReqSubscription";
        /// <summary>
        /// Category given to parameters whose CategoryName is empty.
        /// </summary>
        private const string DefaultParamCategory = "General";

        /// <summary>
        /// Published (or published automatically) offerings the given org unit (or everyone, when it is null) is subscribed to and that the
        /// offering's access rows, if it has any, let the user's org units/locations view; filtered by category ("_All_", "_Top_" or a category
        /// with its subcategories) and by a text in the name or description; "_Top_" orders by usage, otherwise by name.
        /// </summary>
        public static List<ServiceReqTemplateListItem> GetSubscriptionsList(string categoryId, string searchText, int top, ISessionContext sessionContext,
            string orgUnitId = null, string userRecId = null, List<string> userLocations = null, bool sortByAlphabet = false, List<SearchCondition> searchConditions = null)
        {
            List<string> categoryIds = null;
            // Only a real category id builds a filter, made from that category's subtree. Null,
            // _All_ and _Top_ leave categoryIds null, which means no category join.
            if (!string.IsNullOrEmpty(categoryId) && categoryId != AllCategories && categoryId != TopCategory)
                categoryIds = ServiceReqCategoryController.GetAllChildsIds(ServiceReqCategoryController.GetSubTreeCategories(categoryId, sessionContext));
            // Org units a subscription may target: the named user's org units, otherwise the
            // single orgUnitId, otherwise none. With none, only everyone-subscriptions pass the
            // check in the loop below.
            var orgUnits = string.IsNullOrEmpty(userRecId)
                ? (string.IsNullOrEmpty(orgUnitId) ? new List<string>() : new List<string> { orgUnitId })
                : SelfService.Controllers.OrganizationalUnitController.GetOrgUnitsIdsByUserId(userRecId, true, sessionContext);

            // access rows are the signed-in user's when the caller names no user or org unit (GetCategoryTemplates)
            var accessUserId = string.IsNullOrEmpty(userRecId) && string.IsNullOrEmpty(orgUnitId) ? SelfService.Controllers.UserInfoController.RetrieveUserId(sessionContext) : userRecId;
            // Access rows are matched against the access user's org units. The list above is
            // reused when that user is the named one or no user is known; otherwise the list is
            // fetched for the signed-in user.
            var accessOrgUnits = string.IsNullOrEmpty(accessUserId) || accessUserId == userRecId ? orgUnits : SelfService.Controllers.OrganizationalUnitController.GetOrgUnitsIdsByUserId(accessUserId, true, sessionContext);
            // Locations passed by the caller win; otherwise the access user's locations are used,
            // or none when there is no user.
            var locations = userLocations ?? (string.IsNullOrEmpty(accessUserId) ? new List<string>() : SelfService.Controllers.LocationController.GetLocationIdsByUserId(accessUserId, true, sessionContext));

            var result = new List<ServiceReqTemplateListItem>();
            // The subscription join returns one row per active subscription, so an offering can
            // come back several times; this set keeps only its first row.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                // Built once before the main query, on the same connection.
                var hidden = GetOfferingsHiddenByAccess(connection, accessOrgUnits, locations);
                query.AddTable(new QuerySyntax.Table(TemplateTable, "t"));
                query.AddJoin("t", new QuerySyntax.Table(SubscriptionTable, "s"), QueryJoinKind.InnerJoin, r => r.tf["s.ServiceReqTemplateLink_RecID"] == r.tf["t.RecId"]);
                query.AddFields("t.RecId", "t.Name", "t.Description", "t.Icon", "t.ServiceLink_RecID", "t.DeliveryCommitment", "t.BusinessObjectLayoutName",
                    "t.Price", "t.IsFormOffering", "t.AllowAnonymousSubmit", "s.RecId", "s.OrgUnitLink_RecID");
                // Both publication statuses count, and the subscription must be active.
                query.AddWhere(r => SQLFunctions.In(r.tf["t.Status"], PublishedStatus, ServicePublicationController.PublishedAutomaticStatus) && r.tf["s.Status"] == SubscriptionActiveStatus);
                if (!string.IsNullOrWhiteSpace(searchText))
                {
                    // Substring match: the trimmed text sits between SQL wildcards, so " vpn "
                    // becomes "%vpn%", and it is matched against either the name or the
                    // description.
                    var pattern = "%" + searchText.Trim() + "%";
                    query.AddWhere(r => SQLFunctions.Like(r.tf["t.Name"], pattern) || SQLFunctions.Like(r.tf["t.Description"], pattern));
                }
                if (categoryIds != null)
                {
                    // A category whose subtree gives no ids returns the empty list before the
                    // query runs.
                    if (categoryIds.Count == 0)
                        return result;
                    // An offering linked to several matching categories yields several rows; the
                    // seen set removes the repeats.
                    query.AddJoin("t", new QuerySyntax.Table(TemplateCategoryTable, "tc"), QueryJoinKind.InnerJoin, r => r.tf["tc.ServiceReqTemplateLink_RecID"] == r.tf["t.RecId"]);
                    query.AddWhere(r => SQLFunctions.In(r.tf["tc.ServiceReqCategoryLink_RecID"], categoryIds));
                }
                // _Top_ ranks by UsageCount descending unless sortByAlphabet asks for names. Name
                // is always added, as the tie-breaker or as the only sort key.
                if (categoryId == TopCategory && !sortByAlphabet)
                    query.AddOrderBy(r => r.tf["t.UsageCount"], OrderByDirection.Descending);
                query.AddOrderBy(r => r.tf["t.Name"]);

                foreach (Record r in query)
                {
                    var subscriptionOrgUnit = r.tf["s.OrgUnitLink_RecID"].FetchString();
                    // A subscription that names an org unit is kept only if that org unit is in
                    // orgUnits, ignoring case; an empty org unit means everyone.
                    if (!string.IsNullOrEmpty(subscriptionOrgUnit) && !orgUnits.Contains(subscriptionOrgUnit, StringComparer.OrdinalIgnoreCase))
                        continue;
                    var recId = r.tf["t.RecId"].FetchString();
                    // Offerings hidden by access rows are skipped. Because of short-circuiting,
                    // seen only records offerings that passed the access check.
                    if (hidden.Contains(recId) || !seen.Add(recId))
                        continue;
                    result.Add(new ServiceReqTemplateListItem
                    {
                        strRecId = recId,
                        strName = r.tf["t.Name"].FetchString(),
                        strDescription = r.tf["t.Description"].FetchString(),
                        strIcon = r.tf["t.Icon"].FetchString(),
                        strServiceId = r.tf["t.ServiceLink_RecID"].FetchString(),
                        strEstimation = (r.tf["t.DeliveryCommitment"].FetchInt() ?? 0).ToString(),
                        strLayoutName = r.tf["t.BusinessObjectLayoutName"].FetchString(),
                        strSubscriptionId = r.tf["s.RecId"].FetchString(),
                        price = r.tf["t.Price"].FetchDecimal() ?? 0m,
                        bIsFormOffering = r.tf["t.IsFormOffering"].FetchBool() ?? false,
                        bIsAllowAnonymousSubmit = r.tf["t.AllowAnonymousSubmit"].FetchBool() ?? false
                    });
                    // top counts distinct offerings that passed every in-memory check; zero or a
                    // negative value means no limit. For example, top 5 stops after the fifth
                    // offering that survives the org unit and access filters, not after the fifth
                    // row read.
                    if (top > 0 && result.Count >= top)
                        break;
                }
            }
            return result;
        }

        public const string SubscriptionActiveStatus = "Active";

        /// <summary>Offerings that have access rows (Frs_ServiceCatalog_Access) of which none whose org unit and location are empty or the user's lets them view it.</summary>
        private static HashSet<string> GetOfferingsHiddenByAccess(IConnection connection, List<string> orgUnits, List<string> locations)
        {
            var hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var visible = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("ServiceReqTemplateLink_RecID", "OrgUnitLink_RecID", "LocationLink_RecID", "CanView");
                // The trailing '#' is stripped from the access table reference to get the table
                // name that queries use.
                query.AddTable(AccessController.AccessTableRef.TrimEnd('#'));
                foreach (Record r in query)
                {
                    string id = r.tf["ServiceReqTemplateLink_RecID"].FetchString(), orgUnit = r.tf["OrgUnitLink_RecID"].FetchString(), location = r.tf["LocationLink_RecID"].FetchString();
                    // Any offering with an access row is first marked hidden. A row is marked
                    // visible when CanView is true and its org unit and location are each empty or
                    // among the user's. Offerings without rows never enter the set and stay
                    // visible. Example: rows (org unit X, view) and (no org unit, no location,
                    // view), user outside X: the second row makes the offering visible.
                    hidden.Add(id);
                    if ((r.tf["CanView"].FetchBool() ?? false) && (string.IsNullOrEmpty(orgUnit) || orgUnits.Contains(orgUnit, StringComparer.OrdinalIgnoreCase))
                        && (string.IsNullOrEmpty(location) || locations.Contains(location, StringComparer.OrdinalIgnoreCase)))
                        visible.Add(id);
                }
            }
            // The subtraction runs after every row is read, so visibility does not depend on row
            // order.
            hidden.ExceptWith(visible);
            return hidden;
        }

        /// <summary>
        /// Filters only on the offering id and an active subscription; null for an empty id or when
        /// no such subscription exists. With several subscriptions, the first row returned decides
        /// strSubscriptionId.
        /// </summary>
        public static ServiceReqTemplateListItem GetSubscriptionByTemplateId(string templateId, ISessionContext sessionContext)
        {
            if (string.IsNullOrEmpty(templateId))
                return null;
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddTable(new QuerySyntax.Table(TemplateTable, "t"));
                query.AddJoin("t", new QuerySyntax.Table(SubscriptionTable, "s"), QueryJoinKind.InnerJoin, r => r.tf["s.ServiceReqTemplateLink_RecID"] == r.tf["t.RecId"]);
                query.AddFields("t.RecId", "t.Name", "t.Description", "t.Icon", "t.ServiceLink_RecID", "t.Price", "s.RecId");
                query.AddWhere(r => r.tf["t.RecId"] == templateId && r.tf["s.Status"] == SubscriptionActiveStatus);
                return query.Select(r => new ServiceReqTemplateListItem
                {
                    strRecId = r.tf["t.RecId"].FetchString(),
                    strName = r.tf["t.Name"].FetchString(),
                    strDescription = r.tf["t.Description"].FetchString(),
                    strIcon = r.tf["t.Icon"].FetchString(),
                    strServiceId = r.tf["t.ServiceLink_RecID"].FetchString(),
                    price = r.tf["t.Price"].FetchDecimal() ?? 0m,
                    strSubscriptionId = r.tf["s.RecId"].FetchString()
                }).FirstOrDefault();
            }
        }

        /// <summary>
        /// Null when GetSubscriptionByTemplateId finds nothing.
        /// </summary>
        public static string GetSubscriptionIdForTemplate(string templateId, ISessionContext sessionContext)
        {
            return GetSubscriptionByTemplateId(templateId, sessionContext)?.strSubscriptionId;
        }

        /// <summary>
        /// Opens and disposes its own connection around GetTemplateParamCategories.
        /// </summary>
        public static List<scServiceReqTemplateParamCategory> GetTemplateParamCategoriesByTemplateId(string templateId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                return GetTemplateParamCategories(templateId, connection);
            }
        }

        /// <summary>
        /// The offering's parameters in sequence order, grouped by their category (parameters without one go to "General").
        /// </summary>
        public static List<scServiceReqTemplateParamCategory> GetTemplateParamCategories(string templateId, IConnection connection)
        {
            var result = new List<scServiceReqTemplateParamCategory>();
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "Name", "DisplayName", "DisplayType", "DefaultValue", "Description", "SequenceNum", "IsHidden", "IsRequired",
                    "ValidationList_RecID", "CategoryName");
                query.AddTable(TemplateParamTable);
                query.AddWhere(r => r.tf["ParentLink_RecID"] == templateId);
                // Rows come in SequenceNum order, so categories appear in the order of their first
                // parameter and each category's list stays sorted. Example: seq 1 "Hardware", seq
                // 2 empty, seq 3 "hardware" gives Hardware [1, 3], then General [2].
                query.AddOrderBy(r => r.tf["SequenceNum"]);
                foreach (Record r in query)
                {
                    var categoryName = r.tf["CategoryName"].FetchString();
                    if (string.IsNullOrEmpty(categoryName))
                        categoryName = DefaultParamCategory;
                    // The lookup ignores case, so the first spelling seen becomes the category
                    // name; the category id is templateId, a colon, then that name.
                    var category = result.FirstOrDefault(c => string.Equals(c.strName, categoryName, StringComparison.OrdinalIgnoreCase));
                    if (category == null)
                    {
                        category = new scServiceReqTemplateParamCategory { strRecId = templateId + ":" + categoryName, strName = categoryName, strDisplayName = categoryName };
                        result.Add(category);
                    }
                    // IsRequired becomes the expression "true" or none. The default value seeds
                    // all three default fields, and any validation list id marks the parameter as
                    // DB-validated.
                    var required = r.tf["IsRequired"].FetchBool() ?? false;
                    var defaultValue = r.tf["DefaultValue"].FetchString();
                    category.lstParameters.Add(new scServiceReqTemplateParam
                    {
                        strRecId = r.tf["RecId"].FetchString(),
                        strName = r.tf["Name"].FetchString(),
                        strLabel = r.tf["DisplayName"].FetchString(),
                        strType = r.tf["DisplayType"].FetchString(),
                        strDefaultValue = defaultValue,
                        strDefaultDisplayValue = defaultValue,
                        strDefaultPureDisplayValue = defaultValue,
                        strDescription = r.tf["Description"].FetchString(),
                        nSequenceNum = r.tf["SequenceNum"].FetchInt() ?? 0,
                        bIsHidden = r.tf["IsHidden"].FetchBool() ?? false,
                        bAllowSelectByUser = true,
                        strRequiredExpression = required ? "true" : null,
                        strValidationListRecId = r.tf["ValidationList_RecID"].FetchString(),
                        bDBValidated = !string.IsNullOrEmpty(r.tf["ValidationList_RecID"].FetchString())
                    });
                }
            }
            // An offering without parameter rows gives an empty list, not null.
            return result;
        }

        /// <summary>
        /// The offerings of a service level package, with the price and delivery commitment the package sets over the offering's own.
        /// </summary>
        public static List<ServiceReqTemplateExt> GetRequestTemplatesWithOverridesByPackageId(string packageId, ISessionContext sessionContext)
        {
            // Package rows are inner-joined to their offerings, so an entry whose offering row is
            // missing is dropped. Results are sorted by offering name.
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddTable(new QuerySyntax.Table("ServiceLevelPackageTemplate", "p"));
                query.AddJoin("p", new QuerySyntax.Table(TemplateTable, "t"), QueryJoinKind.InnerJoin, r => r.tf["t.RecId"] == r.tf["p.ServiceReqTemplateLink_RecID"]);
                query.AddFields("t.RecId", "t.Name", "t.Description", "t.Icon", "t.ServiceLink_RecID", "t.Price", "t.DeliveryCommitment", "t.IsFormOffering",
                    "t.AllowAnonymousSubmit", "p.Price", "p.DeliveryCommitment");
                query.AddWhere(r => r.tf["p.ServiceLevelPackageLink_RecID"] == packageId);
                query.AddOrderBy(r => r.tf["t.Name"]);
                // Price and delivery commitment fall back from package to offering to 0, and only
                // null falls through. A package price of null with an offering price of 25 gives
                // 25; a package price of 0 gives 0.
                return query.Select(r => new ServiceReqTemplateExt
                {
                    strRecId = r.tf["t.RecId"].FetchString(),
                    strName = r.tf["t.Name"].FetchString(),
                    strItem = r.tf["t.Name"].FetchString(),
                    strDescription = r.tf["t.Description"].FetchString(),
                    strIcon = r.tf["t.Icon"].FetchString(),
                    strServiceId = r.tf["t.ServiceLink_RecID"].FetchString(),
                    fPrice = r.tf["p.Price"].FetchDecimal() ?? r.tf["t.Price"].FetchDecimal() ?? 0m,
                    nDeliveryCommitment = r.tf["p.DeliveryCommitment"].FetchInt() ?? r.tf["t.DeliveryCommitment"].FetchInt() ?? 0,
                    bIsFormOffering = r.tf["t.IsFormOffering"].FetchBool() ?? false,
                    bIsAllowAnonymousSubmit = r.tf["t.AllowAnonymousSubmit"].FetchBool() ?? false
                }).ToList();
            }
        }

        /// <summary>
        /// Maximum length of the offering Name field from table metadata; 0 when the table metadata
        /// or its Name field is not found.
        /// </summary>
        public static int GetNameFieldSize(ISessionContext sessionContext)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(TemplateTableRef, sessionContext);
            IFieldMetaData field = null;
            if (table == null || !table.Fields.TryGetValue("Name", out field))
                return 0;
            return field.Length;
        }

        public static ServiceReqTemplateData GetRequestTemplate(string recId, string originalRecId, IConnection connection, ServiceReqTemplateType templateType,
            ISessionContext sessionContext, ILocalizationController localization)
        {
            // recId wins; originalRecId is used only when recId is empty.
            var id = string.IsNullOrEmpty(recId) ? originalRecId : recId;
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "Name", "Description", "Icon", "Status");
                query.AddTable(TemplateTable);
                query.AddWhere(r => r.tf["RecId"] == id);
                var data = query.Select(r => new ServiceReqTemplateData
                {
                    strRecId = r.tf["RecId"].FetchString(),
                    strName = r.tf["Name"].FetchString(),
                    strDescription = r.tf["Description"].FetchString(),
                    strIcon = r.tf["Icon"].FetchString(),
                    strStatus = r.tf["Status"].FetchString()
                }).FirstOrDefault();
                // An unknown id throws here, before the fulfilment and parameters are loaded.
                if (data == null)
                    throw new ArgumentException("Request offering " + id + " does not exist.", nameof(recId));
                data.FulfillmentAction = FulfillmentController.GetFulfillmentByTemplateId(data.strRecId, connection, sessionContext);
                // Parameters are flattened out of their categories, in category order and then
                // sequence order.
                data.lstParameters = GetTemplateParamCategories(data.strRecId, connection).SelectMany(c => c.lstParameters).ToList();
                // Called to fill data.lstCategories with the offering's category link ids. Passing
                // null for parameters avoids loading the parameters a second time.
                GetExistingTemplateById(data.strRecId, connection, null, out _, out _, null, data.lstCategories, null);
                return data;
            }
        }

        /// <summary>
        /// Reads the offering's own price and delivery commitment (null becomes 0) and attaches the
        /// given currency symbol. An unknown id throws ArgumentException. The icon is then resolved
        /// through FillRequestTemplateWithImage.
        /// </summary>
        public static ServiceReqTemplateExt GetRequestTemplateExt(string templateId, IConnection connection, ServiceReqTemplateType templateType, ISessionContext sessionContext,
            string host, string currencySymbol, Func<ISessionContext, string, string, string, byte[]> getAttachmentContent)
        {
            ServiceReqTemplateExt template;
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "Name", "Description", "Icon", "ServiceLink_RecID", "Price", "DeliveryCommitment", "IsFormOffering", "AllowAnonymousSubmit");
                query.AddTable(TemplateTable);
                query.AddWhere(r => r.tf["RecId"] == templateId);
                template = query.Select(r => new ServiceReqTemplateExt
                {
                    strRecId = r.tf["RecId"].FetchString(),
                    strName = r.tf["Name"].FetchString(),
                    strItem = r.tf["Name"].FetchString(),
                    strDescription = r.tf["Description"].FetchString(),
                    strIcon = r.tf["Icon"].FetchString(),
                    strServiceId = r.tf["ServiceLink_RecID"].FetchString(),
                    fPrice = r.tf["Price"].FetchDecimal() ?? 0m,
                    nDeliveryCommitment = r.tf["DeliveryCommitment"].FetchInt() ?? 0,
                    bIsFormOffering = r.tf["IsFormOffering"].FetchBool() ?? false,
                    bIsAllowAnonymousSubmit = r.tf["AllowAnonymousSubmit"].FetchBool() ?? false,
                    CurrencySymbol = currencySymbol
                }).FirstOrDefault();
            }
            if (template == null)
                throw new ArgumentException("Request offering " + templateId + " does not exist.", nameof(templateId));
            FillRequestTemplateWithImage(template, host, sessionContext, getAttachmentContent);
            return template;
        }

        /// <summary>
        /// An offering icon that names an attachment is sent inline (base64); otherwise it is the URL of the catalog's image of that name.
        /// </summary>
        public static void FillRequestTemplateWithImage(ServiceReqTemplateExt template, string host, ISessionContext sessionContext,
            Func<ISessionContext, string, string, string, byte[]> getAttachmentContent)
        {
            // With a null template or no icon name the method returns at once, and Icon keeps
            // whatever it held.
            if (template == null || string.IsNullOrEmpty(template.strIcon))
                return;
            // The callback is optional. A null callback, a null result or an empty array all fall
            // back to the URL. The callback receives the icon name, the offering name and the
            // content type image/png.
            var content = getAttachmentContent?.Invoke(sessionContext, template.strIcon, template.strName, "image/png");
            // Trailing slashes on the host are removed before the path is added. Host "srv/" with
            // icon "laptop.png" gives "srv/ServiceCatalog/images/laptop.png"; a null host gives a
            // path that starts with "/ServiceCatalog".
            template.Icon = content != null && content.Length > 0
                ? Convert.ToBase64String(content)
                : (host ?? string.Empty).TrimEnd('/') + "/ServiceCatalog/images/" + template.strIcon;
        }

        /// <summary>
        /// Wraps GetSubscriptionByTemplateId, which opens its own connection, and throws when the
        /// offering has no active subscription. Only the offering id, its name and the subscription
        /// id are copied.
        /// </summary>
        public static ServiceReqTemplateSubscriptionData GetServiceReqTemplateData(string offeringId, IConnection connection, string userId, ISessionContext sessionContext)
        {
            var item = GetSubscriptionByTemplateId(offeringId, sessionContext);
            if (item == null)
                throw new ArgumentException("Request offering " + offeringId + " is not published or has no subscription.", nameof(offeringId));
            return new ServiceReqTemplateSubscriptionData { strRecId = item.strRecId, strName = item.strName, strSubscriptionRecId = item.strSubscriptionId };
        }

        /// <summary>
        /// Returns null when no row matches; the out values are then null and both lists are left
        /// untouched. Otherwise each list that is not null is appended to, never cleared.
        /// parameters receives one array per parameter: RecId, Name, label, type, default value.
        /// </summary>
        public static ServiceReqTemplateData GetExistingTemplateById(string recId, IConnection connection, string loginId, out string notifyAssignTeam, out string notifyAssignOwner,
            List<string[]> parameters, List<string> categories, string languagePack)
        {
            notifyAssignTeam = null;
            notifyAssignOwner = null;
            ServiceReqTemplateData data = null;
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "Name", "Description", "Icon", "Status", "NotifyAssignTeam", "NotifyAssignOwner");
                query.AddTable(TemplateTable);
                query.AddWhere(r => r.tf["RecId"] == recId);
                // If several rows matched, the last one would decide the data and the out values.
                foreach (Record r in query)
                {
                    data = new ServiceReqTemplateData
                    {
                        strRecId = r.tf["RecId"].FetchString(),
                        strName = r.tf["Name"].FetchString(),
                        strDescription = r.tf["Description"].FetchString(),
                        strIcon = r.tf["Icon"].FetchString(),
                        strStatus = r.tf["Status"].FetchString()
                    };
                    notifyAssignTeam = r.tf["NotifyAssignTeam"].FetchString();
                    notifyAssignOwner = r.tf["NotifyAssignOwner"].FetchString();
                }
            }
            if (data == null)
                return null;
            if (parameters != null)
            {
                parameters.AddRange(GetTemplateParamCategories(recId, connection).SelectMany(c => c.lstParameters)
                    .Select(p => new[] { p.strRecId, p.strName, p.strLabel, p.strType, p.strDefaultValue }));
            }
            // categories receives the linked category RecIds in the order the query returns them.
            if (categories != null)
            {
                using (var query = new DataLayer.Query() { Connection = connection })
                {
                    query.AddFields("ServiceReqCategoryLink_RecID");
                    query.AddTable(TemplateCategoryTable);
                    query.AddWhere(r => r.tf["ServiceReqTemplateLink_RecID"] == recId);
                    categories.AddRange(query.Select(r => r.tf["ServiceReqCategoryLink_RecID"].FetchString()));
                }
            }
            return data;
        }

        /// <summary>
        /// Returns a new, empty layout definition without reading the session context.
        /// </summary>
        public static ServiceReqLayoutDefiniton GetDefaultLayoutDef(ISessionContext sessionContext)
        {
            return new ServiceReqLayoutDefiniton();
        }

        /// <summary>
        /// Removes an offering that no request was made from, with its parameters, category links, subscriptions and fulfilment plan.
        /// </summary>
        public static bool RemoveDesignReqTemplate(string recId, string loginId, ISessionContext sessionContext, HttpContext httpContext, IConnection connection,
            ILocalizationController localization)
        {
            // Any request made from the offering blocks removal: false is returned before anything
            // is deleted.
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId");
                query.AddTable(ServiceReqController.RequestTable);
                query.AddWhere(r => r.tf["ServiceReqTemplateLink_RecID"] == recId);
                if (query.Select(r => r.tf["RecId"].FetchString()).Any())
                    return false;
            }
            using (var transaction = connection.StartTransaction())
            {
                var removed = 0;
                // Child tables are deleted before the offering row, all in one transaction on the
                // caller's connection. The key column is ParentLink_RecID for parameters, RecId
                // for the offering, and ServiceReqTemplateLink_RecID for the other tables.
                foreach (var table in new[] { TemplateParamTable, TemplateCategoryTable, SubscriptionTable, "ServiceReqFulfillmentPlan", TemplateTable })
                {
                    var column = table == TemplateParamTable ? "ParentLink_RecID" : table == TemplateTable ? "RecId" : "ServiceReqTemplateLink_RecID";
                    using (var delete = new Delete(table) { Connection = connection })
                    {
                        delete.AddWhere(r => r.tf[column] == recId);
                        removed = delete.Execute();
                    }
                }
                transaction.Commit();
                // removed holds only the count from the last delete, which is the offering table.
                // So the result is true exactly when the offering row itself was deleted.
                return removed > 0;
            }
        }

        /// <summary>
        /// Per offering: (copy, edit, delete, publish, view). A user with the object-level right over all offerings, or the offering's creator, has them all;
        /// others have the rights of the offering's access rows (Frs_ServiceCatalog_Access) whose org unit and location are empty or the user's.
        /// </summary>
        public static Dictionary<string, Tuple<bool, bool, bool, bool, bool>> GetAccessRightsNew(ISessionContext sessionContext, IConnection connection, string templateId,
            string userId, string loginId, bool hasObjectLevelRightForAllOfferings)
        {
            var result = new Dictionary<string, Tuple<bool, bool, bool, bool, bool>>(StringComparer.OrdinalIgnoreCase);
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "CreatedBy");
                query.AddTable(TemplateTable);
                // An empty templateId computes rights for every offering.
                if (!string.IsNullOrEmpty(templateId))
                    query.AddWhere(r => r.tf["RecId"] == templateId);
                foreach (Record r in query)
                {
                    // Owners start with all five rights; everyone else starts with all false, and
                    // only an access row can add to that.
                    var owner = hasObjectLevelRightForAllOfferings || string.Equals(r.tf["CreatedBy"].FetchString(), loginId, StringComparison.OrdinalIgnoreCase);
                    result[r.tf["RecId"].FetchString()] = Tuple.Create(owner, owner, owner, owner, owner);
                }
            }
            // The user's org units and locations are read once and reused for every access row.
            var orgUnits = SelfService.Controllers.OrganizationalUnitController.GetOrgUnitsIdsByUserId(userId, true, sessionContext);
            var locations = SelfService.Controllers.LocationController.GetLocationIdsByUserId(userId, true, sessionContext);
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("ServiceReqTemplateLink_RecID", "OrgUnitLink_RecID", "LocationLink_RecID", "CanCopy", "CanEdit", "CanDelete", "CanPublish", "CanView");
                query.AddTable(AccessController.AccessTableRef.TrimEnd('#'));
                foreach (Record r in query)
                {
                    string id = r.tf["ServiceReqTemplateLink_RecID"].FetchString(), orgUnit = r.tf["OrgUnitLink_RecID"].FetchString(), location = r.tf["LocationLink_RecID"].FetchString();
                    // A row is skipped when its offering was not loaded above, which keeps the
                    // templateId filter in force. It is also skipped when it names an org unit or
                    // location the user lacks; empty means any.
                    if (!result.TryGetValue(id, out var had) || (!string.IsNullOrEmpty(orgUnit) && !orgUnits.Contains(orgUnit, StringComparer.OrdinalIgnoreCase))
                        || (!string.IsNullOrEmpty(location) && !locations.Contains(location, StringComparer.OrdinalIgnoreCase)))
                        continue;
                    // Rights are OR-ed across rows, so once granted a right stays. Example: a
                    // non-owner with one row granting view to everyone and one granting edit to
                    // their org unit ends with (false, true, false, false, true).
                    result[id] = Tuple.Create(had.Item1 || (r.tf["CanCopy"].FetchBool() ?? false), had.Item2 || (r.tf["CanEdit"].FetchBool() ?? false),
                        had.Item3 || (r.tf["CanDelete"].FetchBool() ?? false), had.Item4 || (r.tf["CanPublish"].FetchBool() ?? false), had.Item5 || (r.tf["CanView"].FetchBool() ?? false));
                }
            }
            return result;
        }

        /// <summary>
        /// Null when no row matches; CreateSubscription treats null as a missing offering.
        /// </summary>
        public static string GetEnglishNameByTemplateId(string templateId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("Name");
                query.AddTable(TemplateTable);
                query.AddWhere(r => r.tf["RecId"] == templateId);
                return query.Select(r => r.tf["Name"].FetchString()).FirstOrDefault();
            }
        }

        /// <summary>
        /// The name is trimmed, and null becomes an empty string, before the equality query. The
        /// result is true when no offering row matches.
        /// </summary>
        public static bool IsTemplateNameUnique(string name, ISessionContext sessionContext)
        {
            var trimmed = (name ?? string.Empty).Trim();
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId");
                query.AddTable(TemplateTable);
                query.AddWhere(r => r.tf["Name"] == trimmed);
                return !query.Select(r => r.tf["RecId"].FetchString()).Any();
            }
        }
    }
}
