/*
 * Writes request offerings (ServiceReqTemplate rows) together with their parameters, category
 * links and fulfilment plans, and saves reusable parameter templates. UpdatePublication first
 * validates the name, works out whether a draft is being published over its original, and checks
 * that the name is free. It then writes the row and its children in one transaction, removes the
 * published draft, applies access items and optionally creates a subscription. SaveAsPublication
 * validates the new name and delegates to CopyOffering, and both methods finish by reading back a
 * PublicationBrief through GetBrief. WriteParameters and WriteCategories replace the child rows by
 * deleting and re-inserting them, so they run inside the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ObjectMatching.Localization;
using HEAT.ServiceCatalog.Models.Access;
using HEAT.ServiceCatalog.Models.Publication;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using HEAT.ServiceCatalog.Models.ServiceReqTemplateParam;
using MetaDataDefinition.Revisions.R1;
using SaaS.Shared;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServicePublicationController
    {
        /// <summary>
        /// The status values written to an offering. Any published status other than Design or
        /// Published (Automatic) comes from ServiceReqTemplateController.PublishedStatus.
        /// </summary>
        public const string DraftStatus = "Draft";
        public const string DesignStatus = "Design";
        public const string PublishedAutomaticStatus = "Published (Automatic)";

        private const string TemplateTable = "ServiceReqTemplate";
        private const string TemplateParamTable = "ServiceReqTemplateParam";
        private const string TemplateCategoryTable = "ServiceReqTemplateCategory";
        private const string ParameterTemplateTable = "ServiceReqParamTemplate";
        // what a copy of an offering keeps of it beside its name, description, icon, fulfilment plan and team/owner
        private static readonly string[] CopiedFields = { "IconName", "ServiceLink_RecID", "BusinessObjectLayoutName", "DeliveryCommitment", "Price", "RecurPrice",
            "RecurPeriod", "RequiresApproval", "IsFormOffering", "AllowAnonymousSubmit", "IsExternal" };

        /// <summary>
        /// Copies an offering (parameters, categories, fulfilment plan) under a new, unique name as a draft.
        /// </summary>
        public static PublicationBrief SaveAsPublication(ISessionContext sessionContext, HttpContext httpContext, string originalRecId, string newServiceName,
            ILocalizationController localization, Func<IExecuteAction> createAction, Func<SessionKey, string> getCsrfToken, Action<ExceptionMessage> throwUserException)
        {
            // Validation failures are reported through the throwUserException callback. The return
            // null that follows only matters when the callback returns instead of throwing.
            if (string.IsNullOrWhiteSpace(newServiceName))
            {
                throwUserException("The name of the new request offering is empty.");
                return null;
            }
            if (!ServiceReqTemplateController.IsTemplateNameUnique(newServiceName, sessionContext))
            {
                throwUserException("A request offering named \"" + newServiceName.Trim() + "\" already exists.");
                return null;
            }
            using (var connection = new Connection(sessionContext))
            {
                // draftOf is null, so the copy is a free-standing draft with no OriginalRecId; it
                // is stored under the trimmed name.
                var recId = CopyOffering(originalRecId, newServiceName.Trim(), null, connection, sessionContext);
                return GetBrief(recId, connection, sessionContext);
            }
        }

        /// <summary>
        /// Writes an offering from the designer: a new one or the given one, as a draft or published, with its parameters, categories and fulfilment plan;
        /// <paramref name="autoSubscribe"/> subscribes everyone to a published offering that has no subscription yet.
        /// </summary>
        public static PublicationBrief UpdatePublication(ISessionContext sessionContext, HttpContext httpContext, ServiceReqTemplateData data, bool isDraft, bool isNew,
            List<AccessItem> accessItems, bool autoSubscribe, ILocalizationController localization, Func<IExecuteAction> createAction,
            Func<AttachmentsConfiguration> getAttachmentsConfiguration, Func<string, ISessionContext, ExpressionMetaData> parseExpression,
            Action<ExceptionMessage> throwUserException)
        {
            // A null data object and a blank name are reported the same way, before any id
            // handling.
            if (data == null || string.IsNullOrWhiteSpace(data.strName))
            {
                throwUserException("The name of the request offering is empty.");
                return null;
            }
            var name = data.strName.Trim();
            // A fresh id is generated for a new offering, or when the incoming data carries no
            // RecId.
            var recId = isNew || string.IsNullOrEmpty(data.strRecId) ? ODB.NewGuid() : data.strRecId;
            // a draft of a published offering, when published, is written over that offering and then removed
            var draftId = isNew || isDraft ? null : recId;
            // When publishing an existing offering that is not new and not a draft, the write is
            // redirected to the draft's OriginalRecId if it has one. For example, draft D with
            // original P gives draftId D and recId P, and D is removed after the commit. A draft
            // with no original keeps recId equal to draftId, so nothing is removed.
            recId = isNew || isDraft ? recId : GetOriginalRecId(recId, sessionContext) ?? recId;
            // Rows sharing the name are ignored when they are the target itself or the draft being
            // published, since a draft usually carries its original's name.
            var others = FindByName(name, sessionContext).Where(id => !string.Equals(id, recId, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(id, draftId, StringComparison.OrdinalIgnoreCase)).ToList();
            if (others.Count > 0)
            {
                throwUserException("A request offering named \"" + name + "\" already exists.");
                return null;
            }
            // isDraft always gives Draft. Otherwise Design and Published (Automatic) are kept as
            // sent, and any other incoming status, such as Draft, becomes the controller's
            // PublishedStatus.
            var status = isDraft ? DraftStatus : data.strStatus == DesignStatus || data.strStatus == PublishedAutomaticStatus ? data.strStatus : ServiceReqTemplateController.PublishedStatus;
            using (var connection = new Connection(sessionContext))
            {
                // The existence check runs on the redirected recId, and a null English name is
                // taken to mean the offering is missing.
                if (!isNew && ServiceReqTemplateController.GetEnglishNameByTemplateId(recId, sessionContext) == null)
                {
                    throwUserException("Request offering " + recId + " does not exist.");
                    return null;
                }
                // The offering row, its parameters, its categories and its plan are committed
                // together at the single Commit below.
                using (var transaction = connection.StartTransaction())
                {
                    // A new offering gets an Insert that carries the RecId; an existing one gets
                    // an Update restricted to that RecId.
                    using (InsertUpdate command = isNew ? (InsertUpdate)new Insert(TemplateTable) : new Update(TemplateTable))
                    {
                        command.Connection = connection;
                        if (isNew)
                            command.SetValue("RecId", recId);
                        command.SetValue("Name", name);
                        command.SetValue("Description", data.strDescription);
                        command.SetValue("Icon", data.strIcon);
                        command.SetValue("Status", status);
                        command.SetValue("FulfillmentPlanType", data.FulfillmentAction?.FulfillmentPlanType);
                        ServiceReqCategoryController.SetModified(command, sessionContext, isNew);
                        (command as Update)?.AddWhere(r => r.tf["RecId"] == recId);
                        command.Execute();
                    }
                    // A null list never touches the stored parameters. For an existing offering,
                    // an empty list also leaves them untouched, because WriteParameters would
                    // delete them all. Every parameter is written without a category name.
                    if (data.lstParameters != null && (isNew || data.lstParameters.Count > 0))
                        WriteParameters(recId, data.lstParameters.Select(p => ((string)null, p)).ToList(), connection);
                    // Categories follow the same rule: null, or empty on an existing offering,
                    // keeps the current links.
                    if (data.lstCategories != null && (isNew || data.lstCategories.Count > 0))
                        WriteCategories(recId, data.lstCategories, connection);
                    if (data.FulfillmentAction != null)
                    {
                        // The caller's data object is updated to carry the id actually written to,
                        // which can be the original rather than the draft it arrived with.
                        data.strRecId = recId;
                        FulfillmentController.WritePlan(recId, data.FulfillmentAction, connection);
                    }
                    transaction.Commit();
                }
                // The draft is removed only after the commit and only when the write went to a
                // different row; otherwise the just-saved offering would be deleted.
                if (draftId != null && draftId != recId)
                    ServiceReqTemplateController.RemoveDesignReqTemplate(draftId, sessionContext.LoginID(), sessionContext, httpContext, connection, localization);
                // Access items are saved in their own object transaction after the offering has
                // been committed. Errors from it surface as InvalidOperationException, and real
                // ids are assigned before it commits.
                if (accessItems != null)
                    using (var access = new SelfService.Models.scObjects.scObjectTransaction(sessionContext))
                    {
                        AccessController.UpdateBunchOfAccessItems(sessionContext, accessItems, recId, access, null, null);
                        var response = new SaveAndActionResponse();
                        access.Execute(response.errors, createAction(), response);
                        if (response.errors.HasErrors())
                            throw new InvalidOperationException(response.errors.GetMessageText());
                        access.AssignRealIds();
                        access.Commit();
                    }
                // A subscription is created only for a non-draft save, and only when both checks
                // find none: no org unit subscribed with type Subscription, and no subscription
                // returned for the offering.
                if (autoSubscribe && !isDraft && ServiceReqSubscriptionController.GetOrgUnitsTemplateSubscribedTo(recId, Models.Subscription.SubscriptionType.Subscription, connection).Count == 0
                    && ServiceReqTemplateController.GetSubscriptionByTemplateId(recId, sessionContext) == null)
                {
                    ServiceReqSubscriptionController.CreateSubscription(new scServiceReqTemplate { strRecId = recId, strName = name }, null,
                        Models.Subscription.SubscriptionType.SubscriptionWithFulfillment, sessionContext, createAction);
                }
                return GetBrief(recId, connection, sessionContext);
            }
        }

        /// <summary>
        /// Saves a set of parameters as a reusable parameter template; an existing template of that name is replaced only when <paramref name="overrideExisting"/>.
        /// </summary>
        public static PubParameterTemplateBrief SaveTemplate(ISessionContext sessionContext, HttpContext httpContext, PubParameterTemplate data, bool overrideExisting,
            bool isPrivate, Func<IExecuteAction> createAction, ILocalizationController localization)
        {
            // Unlike the offering methods, a blank name here throws ArgumentException directly
            // instead of using a callback.
            if (data == null || string.IsNullOrWhiteSpace(data.strName))
                throw new ArgumentException("The name of the parameter template is empty.", nameof(data));
            var name = data.strName.Trim();
            using (var connection = new Connection(sessionContext))
            {
                string existing;
                // The lookup is by exact name; if several rows match, the first one is treated as
                // the existing template.
                using (var query = new DataLayer.Query() { Connection = connection })
                {
                    query.AddFields("RecId");
                    query.AddTable(ParameterTemplateTable);
                    query.AddWhere(r => r.tf["Name"] == name);
                    existing = query.Select(r => r.tf["RecId"].FetchString()).FirstOrDefault();
                }
                // With overrideExisting set, the existing row is updated in place and keeps its
                // RecId; without it, the save fails.
                if (existing != null && !overrideExisting)
                    throw new InvalidOperationException("A parameter template named \"" + name + "\" already exists.");
                var recId = existing ?? ODB.NewGuid();
                // The parameter list is stored as a JSON string, and a null list is stored as an
                // empty JSON array.
                var definition = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(data.lstParameters ?? new List<scServiceReqTemplateParam>());
                using (InsertUpdate command = existing == null ? (InsertUpdate)new Insert(ParameterTemplateTable) : new Update(ParameterTemplateTable))
                {
                    command.Connection = connection;
                    if (existing == null)
                        command.SetValue("RecId", recId);
                    command.SetValue("Name", name);
                    command.SetValue("Description", data.strDescription);
                    command.SetValue("Definition", definition);
                    command.SetValue("IsPrivate", isPrivate);
                    ServiceReqCategoryController.SetModified(command, sessionContext, existing == null);
                    (command as Update)?.AddWhere(r => r.tf["RecId"] == recId);
                    command.Execute();
                }
                // The brief is built from the input values rather than read back from the table.
                return new PubParameterTemplateBrief { strRecId = recId, strName = name, strDescription = data.strDescription };
            }
        }

        /// <summary>
        /// Copies the offering <paramref name="originalRecId"/> with its approval, price, delivery time, service, parameters, categories and fulfilment plan as a draft; <paramref name="draftOf"/>
        /// names the published offering the copy is a draft of.
        /// </summary>
        internal static string CopyOffering(string originalRecId, string name, string draftOf, IConnection connection, ISessionContext sessionContext)
        {
            // Parameters are flattened across their parameter categories, and each one keeps its
            // category's name so that WriteParameters stores it as CategoryName.
            var original = ServiceReqTemplateController.GetRequestTemplate(originalRecId, null, connection, ServiceReqTemplateType.Publication, sessionContext, null);
            var parameters = ServiceReqTemplateController.GetTemplateParamCategories(originalRecId, connection)
                .SelectMany(c => c.lstParameters.Select(p => (c.strName, p))).ToList();
            var categories = new List<string>();
            string team, owner;
            // Team and owner come back as out values; the categories list is handed to the same
            // call and is what WriteCategories writes for the copy.
            ServiceReqTemplateController.GetExistingTemplateById(originalRecId, connection, sessionContext.LoginID(), out team, out owner, null, categories, null);
            Dictionary<string, object> copied;
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields(CopiedFields);
                query.AddTable(TemplateTable);
                query.AddWhere(r => r.tf["RecId"] == originalRecId);
                // First() throws when no ServiceReqTemplate row has originalRecId; the row's
                // CopiedFields values are kept as raw values.
                copied = query.Select(r => CopiedFields.ToDictionary(f => f, f => r.tf[f].GetValue())).First();
            }
            var recId = ODB.NewGuid();
            using (var transaction = connection.StartTransaction())
            {
                using (var insert = new Insert(TemplateTable) { Connection = connection })
                {
                    insert.SetValue("RecId", recId);
                    insert.SetValue("Name", name);
                    insert.SetValue("Description", original.strDescription);
                    insert.SetValue("Icon", original.strIcon);
                    // A copy always starts as a draft, and OriginalRecId records draftOf, which
                    // may be null.
                    insert.SetValue("Status", DraftStatus);
                    insert.SetValue("OriginalRecId", draftOf);
                    insert.SetValue("FulfillmentPlanType", original.FulfillmentAction?.FulfillmentPlanType);
                    insert.SetValue("NotifyAssignTeam", team);
                    insert.SetValue("NotifyAssignOwner", owner);
                    // The CopiedFields values are set after the explicitly set columns; none of
                    // their names overlap with those columns.
                    foreach (var field in copied)
                        insert.SetValue(field.Key, field.Value);
                    ServiceReqCategoryController.SetModified(insert, sessionContext, true);
                    insert.Execute();
                }
                WriteParameters(recId, parameters, connection);
                WriteCategories(recId, categories, connection);
                // A plan is copied only when the original has one that is not a
                // FulfillmentNonePlan.
                if (original.FulfillmentAction != null && !(original.FulfillmentAction is Models.Fulfillment.FulfillmentNonePlan))
                    FulfillmentController.WritePlan(recId, original.FulfillmentAction, connection);
                transaction.Commit();
            }
            return recId;
        }

        /// <summary>
        /// Reads the offering back for the designer: parameters are flattened across their
        /// parameter categories in the order returned, and only id, name and type are kept for
        /// each.
        /// </summary>
        internal static PublicationBrief GetBrief(string recId, IConnection connection, ISessionContext sessionContext)
        {
            var data = ServiceReqTemplateController.GetRequestTemplate(recId, null, connection, ServiceReqTemplateType.Publication, sessionContext, null);
            var categories = new List<string>();
            string team, owner;
            ServiceReqTemplateController.GetExistingTemplateById(recId, connection, sessionContext.LoginID(), out team, out owner, null, categories, null);
            return new PublicationBrief
            {
                strRecId = data.strRecId,
                strName = data.strName,
                strDescription = data.strDescription,
                strStatus = data.strStatus,
                strIcon = data.strIcon,
                lstCategories = categories,
                lstParameters = ServiceReqTemplateController.GetTemplateParamCategories(recId, connection).SelectMany(c => c.lstParameters)
                    .Select(p => new ServiceReqTemplateParam.PublicationParameterBrief { strRecId = p.strRecId, strName = p.strName, strType = p.strType }).ToList()
            };
        }

        /// <summary>
        /// Only rows in Draft status are considered, and an empty OriginalRecId is treated as none,
        /// so the caller falls back to the id it already has.
        /// </summary>
        private static string GetOriginalRecId(string recId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("OriginalRecId");
                query.AddTable(TemplateTable);
                query.AddWhere(r => r.tf["RecId"] == recId && r.tf["Status"] == DraftStatus);
                return query.Select(r => r.tf["OriginalRecId"].FetchString()).FirstOrDefault(id => !string.IsNullOrEmpty(id));
            }
        }

        /// <summary>
        /// Returns every RecId with exactly this name, using its own connection outside any caller
        /// transaction.
        /// </summary>
        private static List<string> FindByName(string name, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId");
                query.AddTable(TemplateTable);
                query.AddWhere(r => r.tf["Name"] == name);
                return query.Select(r => r.tf["RecId"].FetchString()).ToList();
            }
        }

        /// <summary>
        /// Replaces the offering's parameters (each with the name of its parameter category, or none) by the given ones, in their order.
        /// </summary>
        private static void WriteParameters(string templateId, List<(string Category, scServiceReqTemplateParam Parameter)> categorized, IConnection connection)
        {
            // All checks run before the delete, so an invalid list leaves the stored parameters as
            // they were. Names are trimmed and compared ignoring case, so "Email" and " email"
            // count as duplicates; the duplicate check runs before the empty-name check.
            var parameters = categorized.Select(c => c.Parameter).ToList();
            var names = parameters.Where(p => !string.IsNullOrWhiteSpace(p.strName)).GroupBy(p => p.strName.Trim(), StringComparer.OrdinalIgnoreCase).ToList();
            var duplicate = names.FirstOrDefault(g => g.Count() > 1);
            if (duplicate != null)
                throw new ArgumentException("Parameter \"" + duplicate.Key + "\" is named twice.", nameof(parameters));
            if (parameters.Any(p => string.IsNullOrWhiteSpace(p.strName)))
                throw new ArgumentException("A parameter name is empty.", nameof(parameters));
            // Every existing parameter of the offering is removed before the new list is inserted,
            // so the input replaces them completely.
            using (var delete = new Delete(TemplateParamTable) { Connection = connection })
            {
                delete.AddWhere(r => r.tf["ParentLink_RecID"] == templateId);
                delete.Execute();
            }
            // Parameters without a positive nSequenceNum are numbered after the highest number
            // seen so far. For example, numbers 0, 5, 0 are written as 1, 5, 6, and 3, 0 are
            // written as 3, 4.
            var sequence = 0;
            foreach (var (category, parameter) in categorized)
            {
                using (var insert = new Insert(TemplateParamTable) { Connection = connection })
                {
                    insert.SetValue("RecId", ODB.NewGuid());
                    insert.SetValue("ParentLink_RecID", templateId);
                    insert.SetValue("Name", parameter.strName.Trim());
                    // The display name falls back to the trimmed name when no label is given.
                    insert.SetValue("DisplayName", string.IsNullOrEmpty(parameter.strLabel) ? parameter.strName.Trim() : parameter.strLabel);
                    insert.SetValue("DisplayType", parameter.strType);
                    insert.SetValue("DefaultValue", parameter.strDefaultValue);
                    insert.SetValue("Description", parameter.strDescription);
                    insert.SetValue("SequenceNum", parameter.nSequenceNum > 0 ? parameter.nSequenceNum : ++sequence);
                    insert.SetValue("IsHidden", parameter.bIsHidden);
                    // Any non-empty required expression other than the exact text "false" marks
                    // the parameter required, so "true", "False" and any longer expression all
                    // count.
                    insert.SetValue("IsRequired", !string.IsNullOrEmpty(parameter.strRequiredExpression) && parameter.strRequiredExpression != "false");
                    // An empty validation list id is stored as null.
                    insert.SetValue("ValidationList_RecID", string.IsNullOrEmpty(parameter.strValidationListRecId) ? null : parameter.strValidationListRecId);
                    insert.SetValue("CategoryName", category);
                    insert.Execute();
                }
                sequence = Math.Max(sequence, parameter.nSequenceNum);
            }
        }

        /// <summary>
        /// Replaces the offering's category links: all current links are deleted, then each
        /// non-empty id is inserted once, with duplicates compared ignoring case.
        /// </summary>
        private static void WriteCategories(string templateId, List<string> categoryIds, IConnection connection)
        {
            using (var delete = new Delete(TemplateCategoryTable) { Connection = connection })
            {
                delete.AddWhere(r => r.tf["ServiceReqTemplateLink_RecID"] == templateId);
                delete.Execute();
            }
            foreach (var categoryId in categoryIds.Where(id => !string.IsNullOrEmpty(id)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                using (var insert = new Insert(TemplateCategoryTable) { Connection = connection })
                {
                    insert.SetValue("RecId", ODB.NewGuid());
                    insert.SetValue("ServiceReqTemplateLink_RecID", templateId);
                    insert.SetValue("ServiceReqCategoryLink_RecID", categoryId);
                    insert.Execute();
                }
            }
        }
    }
}
