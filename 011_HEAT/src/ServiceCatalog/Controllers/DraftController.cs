/*
 * Reads and maintains the current user's drafts. These are draft service requests, which are
 * request records with draft status, and draft copies of published request offerings, which are
 * kept in the ServiceReqTemplate table. Draft requests are found by the user id from
 * UserInfoController and then loaded one by one through ServiceReqController, newest first.
 * Offering drafts are tied to their published original by OriginalRecId and to their author by
 * CreatedBy. GetPublicationDraft creates one through ServicePublicationController when the user
 * has none, and RemoveDraftReqTemplate deletes one only while it is still a draft. ApplyDraftData
 * works only in memory, copying a draft request's saved values onto a subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ObjectMatching.Localization;
using HEAT.ServiceCatalog.Models;
using HEAT.ServiceCatalog.Models.ServiceReq;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using HEAT.ServiceCatalog.Models.Subscription;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class DraftController
    {
        private const string TemplateTable = "ServiceReqTemplate";

        /// <summary>
        /// Copies a draft's saved parameter values onto the subscription's matching parameters and
        /// returns the same subscription object, now changed.
        /// </summary>
        public static scServiceReqSubscription ApplyDraftData(scServiceReqRequest draft, scServiceReqSubscription subscription)
        {
            // If either side is missing, the subscription comes back unchanged.
            if (draft == null || subscription == null)
                return subscription;
            // Parameters are indexed by name, ignoring case. Unnamed ones are skipped, and when
            // names repeat the first in category order is kept, so "Location" in one category and
            // "location" in a later one give a single entry from the first.
            var draftParameters = draft.lstParamCategories
                .SelectMany(c => c.lstParameters)
                .Where(p => !string.IsNullOrEmpty(p.strName))
                .GroupBy(p => p.strName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in subscription.lstParamCategories.SelectMany(c => c.lstParameters))
            {
                // Parameters with no name, or with no counterpart in the draft, keep their own
                // defaults.
                if (parameter.strName == null || !draftParameters.TryGetValue(parameter.strName, out var saved))
                    continue;
                // Only the three default-value fields are copied; every other setting of the
                // parameter stays as the subscription has it.
                parameter.strDefaultValue = saved.strDefaultValue;
                parameter.strDefaultDisplayValue = saved.strDefaultDisplayValue;
                parameter.strDefaultPureDisplayValue = saved.strDefaultPureDisplayValue;
            }
            return subscription;
        }

        /// <summary>
        /// The current user's drafts (those put in the cart when <paramref name="inCart"/>), newest first.
        /// </summary>
        public static List<scServiceReqRequest> GetServiceRequestDrafts(ISessionContext sessionContext, bool inCart = false)
        {
            // Drafts are matched by the user's profile id, so only the signed-in user's own
            // requests are listed.
            var userId = SelfService.Controllers.UserInfoController.RetrieveUserId(sessionContext);
            using (var connection = new Connection(sessionContext))
            {
                List<string> ids;
                using (var query = new DataLayer.Query() { Connection = connection })
                {
                    query.AddFields("RecId");
                    query.AddTable(ServiceReqController.RequestTable);
                    query.AddWhere(r => r.tf["ProfileLink_RecID"] == userId && r.tf["Status"] == ServiceReqController.StatusDraft);
                    if (inCart)
                        query.AddWhere(r => r.tf["IsInCart"] == true);
                    query.AddOrderBy(r => r.tf["LastModDateTime"], MetaDataDefinition.OrderByDirection.Descending);
                    // The ids are gathered into a list and the query is disposed before each
                    // request is loaded through the same connection.
                    ids = query.Select(r => r.tf["RecId"].FetchString()).ToList();
                }
                // Requests for which GetServiceRequest returns null are dropped; the rest keep the
                // newest-first order.
                return ids.Select(id => ServiceReqController.GetServiceRequest(id, connection, sessionContext)).Where(d => d != null).ToList();
            }
        }

        /// <summary>
        /// Returns the RecId of the user's most recently changed draft request for the given
        /// offering, or null when there is none.
        /// </summary>
        public static string GetDraftIdByTemplateId(string templateId, ISessionContext sessionContext)
        {
            var userId = SelfService.Controllers.UserInfoController.RetrieveUserId(sessionContext);
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId");
                query.AddTable(ServiceReqController.RequestTable);
                query.AddWhere(r => r.tf["ProfileLink_RecID"] == userId && r.tf["Status"] == ServiceReqController.StatusDraft
                    && r.tf["ServiceReqTemplateLink_RecID"] == templateId);
                query.AddOrderBy(r => r.tf["LastModDateTime"], MetaDataDefinition.OrderByDirection.Descending);
                return query.Select(r => r.tf["RecId"].FetchString()).FirstOrDefault();
            }
        }

        /// <summary>
        /// The user's draft of a published offering for editing: the one they already have, or a new draft copy of it.
        /// </summary>
        public static scServiceReqDraft GetPublicationDraft(ISessionContext sessionContext, HttpContext httpContext, string originalRecId,
            ILocalizationController localization, Func<IExecuteAction> createAction)
        {
            // Offering drafts are owned by login id (CreatedBy), whereas the draft requests above
            // are matched by profile id.
            var loginId = sessionContext.LoginID();
            using (var connection = new Connection(sessionContext))
            {
                string draftId;
                using (var query = new DataLayer.Query() { Connection = connection })
                {
                    query.AddFields("RecId");
                    query.AddTable(TemplateTable);
                    query.AddWhere(r => r.tf["OriginalRecId"] == originalRecId && r.tf["Status"] == ServicePublicationController.DraftStatus
                        && r.tf["CreatedBy"] == loginId);
                    // If several such drafts exist, whichever the query returns first is used.
                    draftId = query.Select(r => r.tf["RecId"].FetchString()).FirstOrDefault();
                }
                if (draftId == null)
                {
                    // The English name serves both as the existence check and as the name given to
                    // the copy.
                    var name = ServiceReqTemplateController.GetEnglishNameByTemplateId(originalRecId, sessionContext);
                    if (name == null)
                        throw new ArgumentException("Request offering " + originalRecId + " does not exist.", nameof(originalRecId));
                    // The RecId of the new copy becomes the draft that is loaded below.
                    draftId = ServicePublicationController.CopyOffering(originalRecId, name, originalRecId, connection, sessionContext);
                }
                // The template is read on the same connection, so a copy made above is already
                // visible to it.
                var data = ServiceReqTemplateController.GetRequestTemplate(draftId, originalRecId, connection, ServiceReqTemplateType.Publication, sessionContext, localization);
                return new scServiceReqDraft
                {
                    strRecId = data.strRecId,
                    strName = data.strName,
                    strDescription = data.strDescription,
                    strIcon = data.strIcon,
                    strStatus = data.strStatus,
                    FulfillmentAction = data.FulfillmentAction,
                    lstParameters = ServiceReqTemplateController.GetTemplateParamCategories(draftId, connection).SelectMany(c => c.lstParameters).ToList(),
                    strOrigRecId = originalRecId
                };
            }
        }

        /// <summary>
        /// Removes a draft offering that the user made (any draft for an administrator).
        /// </summary>
        public static bool RemoveDraftReqTemplate(string recId, string loginId, ServiceReqTemplateType templateType, ISessionContext sessionContext, IConnection connection, bool isAdmin)
        {
            // The query runs on the caller's connection, which this method does not dispose.
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("Status", "CreatedBy");
                query.AddTable(TemplateTable);
                query.AddWhere(r => r.tf["RecId"] == recId);
                // When no record has this RecId, FirstOrDefault gives the default tuple, with both
                // fields null.
                var row = query.Select(r => (Status: r.tf["Status"].FetchString(), CreatedBy: r.tf["CreatedBy"].FetchString())).FirstOrDefault();
                // An offering that is not in draft status, such as a published one, is never
                // removed here.
                if (row.Status != ServicePublicationController.DraftStatus)
                    return false;
                // Authorship is compared ignoring case, and administrators skip this check.
                if (!isAdmin && !string.Equals(row.CreatedBy, loginId, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            // The result of the removal itself is what the caller gets.
            return ServiceReqTemplateController.RemoveDesignReqTemplate(recId, loginId, sessionContext, null, connection, null);
        }
    }
}
