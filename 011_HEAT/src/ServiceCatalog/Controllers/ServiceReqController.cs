/*
 * Reads, checks and writes service requests and their parameter rows, moving them through a set of
 * status names. ReadStatus is the shared gate: null means no request row, and the status arrays
 * decide what may be edited, cancelled or treated as final. Saving and submitting all end in
 * Store, which resolves the offering of a subscription and maps form values onto its parameters.
 * Store validates the values, writes the request and parameter rows in one transaction, and may
 * then start fulfilment. Most methods take the caller's connection and do not dispose it, so
 * several calls can share one connection, as SubmitBundleRequest does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALSATIA.Email;
using DataLayer;
using HEAT.ServiceCatalog.Models.ServiceReq;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServiceReqController
    {
        private const string RequestsInTenantDatabase = "Service requests are stored in the tenant database (ServiceReq).";

        /// <summary>
        /// Returns the named fields of one row in the table behind a validation list. The result is
        /// an empty dictionary when the list, its table, the field list or every known field is
        /// missing, or when no row has recId.
        /// </summary>
        public static Dictionary<string, object> GetBOFieldValues(string validationListRecId, string recId, List<string> fields, ISessionContext sessionContext)
        {
            var result = new Dictionary<string, object>();
            var validationList = Meta.Readonly.Get<IValidationListDefinition>(validationListRecId, sessionContext);
            if (validationList == null || string.IsNullOrEmpty(validationList.TableRef) || fields == null || fields.Count == 0)
                return result;

            var table = Meta.Readonly.Get<ITableMetaData>(validationList.TableRef, sessionContext);
            // Names the table does not define are dropped, and duplicates are read once.
            var knownFields = fields.Where(f => table != null && table.Fields.ContainsKey(f)).Distinct().ToList();
            if (knownFields.Count == 0)
                return result;

            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields(knownFields.ToArray());
                // Trailing '#' characters are removed from the table reference before querying.
                query.AddTable(validationList.TableRef.TrimEnd('#'));
                query.AddWhere(r => r.tf["RecId"] == recId);
                // The values are the raw column values from GetValue, keyed by the requested
                // names.
                var values = query.Select(r => knownFields.ToDictionary(f => f, f => r.tf[f].GetValue())).FirstOrDefault();
                return values ?? result;
            }
        }

        public const string StatusDraft = "Draft";
        public const string StatusSubmitted = "Submitted";
        public const string StatusWaitingForApproval = "Waiting for Approval";
        public const string StatusApproved = "Approved";
        public const string StatusRejected = "Rejected";
        public const string StatusActive = "Active";
        public const string StatusFulfilled = "Fulfilled";
        public const string StatusCancelled = "Cancelled";
        public const string StatusClosed = "Closed";

        internal const string RequestTable = "ServiceReq";
        private const string RequestParamTable = "ServiceReqParam";
        private const string StatusTable = "ServiceReqStatus";

        /// <summary>
        /// The statuses in which SaveRequest may still rewrite a request; all status checks compare
        /// case-insensitively.
        /// </summary>
        private static readonly string[] EditableStatuses = { StatusDraft, StatusSubmitted, StatusWaitingForApproval };
        /// <summary>
        /// The statuses from which CancelRequestByQuickAction may cancel.
        /// </summary>
        private static readonly string[] CancellableStatuses = { StatusSubmitted, StatusWaitingForApproval, StatusApproved };
        /// <summary>
        /// IsRequestEditableSda treats every existing status outside this set as editable.
        /// </summary>
        private static readonly string[] FinalStatuses = { StatusRejected, StatusFulfilled, StatusCancelled, StatusClosed };

        /// <summary>
        /// Returns null when no request row exists. Parameters are copied twice, into the flat
        /// lstParameters list and into one "Parameters" category whose RecId is the request's. Both
        /// copies are ordered by SequenceNum.
        /// </summary>
        public static scServiceReqRequest GetServiceRequest(string requestId, IConnection connection, ISessionContext sessionContext)
        {
            scServiceReqRequest request;
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddTable(new QuerySyntax.Table(RequestTable, "r"));
                // A left join, so a request whose offering is gone is still read, with its Subject
                // used as the name.
                query.AddJoin("r", new QuerySyntax.Table("ServiceReqTemplate", "t"), QueryJoinKind.LeftOuterJoin, r => r.tf["t.RecId"] == r.tf["r.ServiceReqTemplateLink_RecID"]);
                query.AddFields("r.RecId", "r.ServiceReqNumber", "r.Subject", "r.Symptom", "r.Status", "r.Urgency", "r.ProfileLink_RecID", "r.CreatedBy", "r.LastModBy",
                    "r.CreatedDateTime", "r.LastModDateTime", "r.SubscriptionLink_RecID", "r.CustomerLocation", "r.Price", "r.FulfillmentPlanType", "t.Name",
                    "t.DeliveryCommitment");
                query.AddWhere(r => r.tf["r.RecId"] == requestId);
                request = query.Select(r => new scServiceReqRequest
                {
                    strRecId = r.tf["r.RecId"].FetchString(),
                    strRequestRecId = r.tf["r.RecId"].FetchString(),
                    strRequestNum = Convert.ToString(r.tf["r.ServiceReqNumber"].GetValue()),
                    strName = r.tf["t.Name"].FetchString() ?? r.tf["r.Subject"].FetchString(),
                    strDescription = r.tf["r.Symptom"].FetchString(),
                    strStatus = r.tf["r.Status"].FetchString(),
                    strUrgency = r.tf["r.Urgency"].FetchString(),
                    strByEmployee = r.tf["r.ProfileLink_RecID"].FetchString(),
                    strCreatedBy = r.tf["r.CreatedBy"].FetchString(),
                    strUpdatedBy = r.tf["r.LastModBy"].FetchString(),
                    DateSubmitted = r.tf["r.CreatedDateTime"].FetchDateTime(),
                    DateUpdated = r.tf["r.LastModDateTime"].FetchDateTime(),
                    strSubscriptionRecId = r.tf["r.SubscriptionLink_RecID"].FetchString(),
                    strCustomerLocation = r.tf["r.CustomerLocation"].FetchString(),
                    fPrice = r.tf["r.Price"].FetchDecimal() ?? 0m,
                    fTotalPrice = r.tf["r.Price"].FetchDecimal() ?? 0m,
                    strFulfillmentPlanType = r.tf["r.FulfillmentPlanType"].FetchString(),
                    nDeliveryCommitment = r.tf["t.DeliveryCommitment"].FetchInt() ?? 0
                }).FirstOrDefault();
            }
            // isFulfilled is derived from the status, with an exact, case-sensitive comparison.
            if (request == null)
                return null;
            request.isFulfilled = request.strStatus == StatusFulfilled;

            var category = new scServiceReqTemplateParamCategory { strRecId = request.strRecId, strName = "Parameters", strDisplayName = "Parameters" };
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "ParameterName", "ParameterValue", "DisplayValue", "DisplayType", "SequenceNum");
                query.AddTable(RequestParamTable);
                query.AddWhere(r => r.tf["ParentLink_RecID"] == requestId);
                query.AddOrderBy(r => r.tf["SequenceNum"]);
                foreach (Record r in query)
                {
                    var value = r.tf["ParameterValue"].FetchString();
                    // A parameter without a stored display value shows its raw value.
                    var display = r.tf["DisplayValue"].FetchString() ?? value;
                    request.lstParameters.Add(new ServiceReqTemplateParam
                    {
                        strRecId = r.tf["RecId"].FetchString(),
                        strName = r.tf["ParameterName"].FetchString(),
                        strValue = value,
                        strDisplayValue = display
                    });
                    category.lstParameters.Add(new Models.ServiceReqTemplateParam.scServiceReqTemplateParam
                    {
                        strRecId = r.tf["RecId"].FetchString(),
                        strName = r.tf["ParameterName"].FetchString(),
                        strType = r.tf["DisplayType"].FetchString(),
                        nSequenceNum = r.tf["SequenceNum"].FetchInt() ?? 0,
                        strDefaultValue = value,
                        strDefaultDisplayValue = display,
                        strDefaultPureDisplayValue = display
                    });
                }
            }
            request.lstParamCategories.Add(category);
            return request;
        }

        /// <summary>
        /// Same as GetServiceRequest but throws ArgumentException instead of returning null.
        /// </summary>
        public static scServiceReqRequest GetServiceRequestData(string requestId, IConnection connection, string userId, string loginId, ISessionContext sessionContext)
        {
            var request = GetServiceRequest(requestId, connection, sessionContext);
            if (request == null)
                throw new ArgumentException("Service request " + requestId + " does not exist.", nameof(requestId));
            return request;
        }

        /// <summary>
        /// Throws for a missing request. A request whose Status column is null comes back with an
        /// empty status string.
        /// </summary>
        public static RequestStatusBrief GetRequestStatus(string requestId, IConnection connection, string userId, string loginId, ISessionContext sessionContext)
        {
            var status = ReadStatus(requestId, connection);
            if (status == null)
                throw new ArgumentException("Service request " + requestId + " does not exist.", nameof(requestId));
            return new RequestStatusBrief { strRecId = requestId, strStatus = status };
        }

        public static List<ServiceReqStatus> GetServiceReqStatuses(ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "Status");
                query.AddTable(StatusTable);
                query.AddOrderBy(r => r.tf["SortOrder"]);
                return query.Select(r => new ServiceReqStatus { strRecId = r.tf["RecId"].FetchString(), strName = r.tf["Status"].FetchString() }).ToList();
            }
        }

        /// <summary>
        /// A missing request gives null, which matches no entry, so the result is false.
        /// </summary>
        public static bool IsRequestEditable(string requestId, IConnection connection, ISessionContext sessionContext)
        {
            return EditableStatuses.Contains(ReadStatus(requestId, connection), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for any existing request that is not final, including Approved, Active and one with
        /// an empty status.
        /// </summary>
        public static bool IsRequestEditableSda(string requestId, IConnection connection, ISessionContext sessionContext)
        {
            var status = ReadStatus(requestId, connection);
            return status != null && !FinalStatuses.Contains(status, StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsRequestCancellable(string requestId, IConnection connection, ISessionContext sessionContext)
        {
            return CancellableStatuses.Contains(ReadStatus(requestId, connection), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Approves or rejects a request that waits for approval; an approved request goes on to its fulfilment, a rejected one is closed.
        /// </summary>
        public static RequestBrief ApproveRequest(string requestId, bool approve, string details, ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            using (var connection = new Connection(sessionContext))
            {
                // Only a request waiting for approval may be decided; any other status throws
                // before anything is written.
                var status = ReadStatus(requestId, connection);
                if (status == null)
                    throw new ArgumentException("Service request " + requestId + " does not exist.", nameof(requestId));
                if (!string.Equals(status, StatusWaitingForApproval, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Service request " + requestId + " is " + status + ", not waiting for approval.");

                var newStatus = approve ? StatusApproved : StatusRejected;
                using (var update = new Update(RequestTable) { Connection = connection })
                {
                    update.SetValue("Status", newStatus);
                    update.SetValue("ApprovalDetails", details);
                    // A rejected request is closed at once, and an approved one stays open for
                    // fulfilment.
                    update.SetValue("IsClosed", !approve);
                    ServiceReqCategoryController.SetModified(update, sessionContext, false);
                    update.AddWhere(r => r.tf["RecId"] == requestId);
                    update.Execute();
                }
                if (approve)
                {
                    FulfillmentController.Fulfill(requestId, connection, null, null, sessionContext, createAction, null, null);
                    // The status is read again because fulfilment may have moved the request past
                    // Approved.
                    newStatus = ReadStatus(requestId, connection);
                }
                return new RequestBrief { strRecId = requestId, strStatus = newStatus };
            }
        }

        /// <summary>
        /// Returns false when the request is missing or not cancellable. Otherwise it sets
        /// Cancelled and closes the request, and returns whether a row changed.
        /// </summary>
        public static bool CancelRequestByQuickAction(string requestId, ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            using (var connection = new Connection(sessionContext))
            {
                if (!IsRequestCancellable(requestId, connection, sessionContext))
                    return false;
                using (var update = new Update(RequestTable) { Connection = connection })
                {
                    update.SetValue("Status", StatusCancelled);
                    update.SetValue("IsClosed", true);
                    ServiceReqCategoryController.SetModified(update, sessionContext, false);
                    update.AddWhere(r => r.tf["RecId"] == requestId);
                    return update.Execute() > 0;
                }
            }
        }

        /// <summary>
        /// A missing request is ignored, and a request that is not a draft makes it throw.
        /// Parameter rows go before the request row, both in one transaction.
        /// </summary>
        public static void RemoveRequestById(string requestId, ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            using (var connection = new Connection(sessionContext))
            {
                var status = ReadStatus(requestId, connection);
                if (status == null)
                    return;
                if (!string.Equals(status, StatusDraft, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Only a draft can be removed; service request " + requestId + " is " + status + ".");
                using (var transaction = connection.StartTransaction())
                {
                    DeleteParameters(requestId, connection);
                    using (var delete = new Delete(RequestTable) { Connection = connection })
                    {
                        delete.AddWhere(r => r.tf["RecId"] == requestId);
                        delete.Execute();
                    }
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Saves the values as a draft; required parameters are not checked, and addToCart sets
        /// IsInCart.
        /// </summary>
        public static ServiceRequestResult SaveRequest(string requestId, string subscriptionId, Dictionary<string, object> parameters, List<string[]> attachmentsToDelete,
            List<string[]> attachmentsToUpload, bool addToCart, ISessionContext sessionContext, Func<AttachmentsConfiguration> getAttachmentsConfiguration,
            Func<IExecuteAction> createAction)
        {
            string userId, orgUnit;
            SelfService.Controllers.UserInfoController.RetrieveUserInfo(out userId, out orgUnit, sessionContext);
            using (var connection = new Connection(sessionContext))
            {
                // A new request (empty id) skips the check. An existing Submitted or waiting
                // request is editable, so saving it writes it back as Draft.
                if (!string.IsNullOrEmpty(requestId) && !IsRequestEditable(requestId, connection, sessionContext))
                    return Failure("Service request " + requestId + " cannot be changed any more.");
                return Store(subscriptionId, requestId, parameters, userId, orgUnit, null, null, StatusDraft, addToCart, false, connection, sessionContext, createAction, false);
            }
        }

        public static ServiceRequestResult SubmitRequest(string subscriptionId, string draftId, Dictionary<string, object> parameters, List<string[]> attachmentsToDelete,
            List<string[]> attachmentsToUpload, ISessionContext sessionContext, Func<IExecuteAction> createAction, Func<AttachmentsConfiguration> getAttachmentsConfiguration,
            Func<string, SmtpConfig> getSmtpConfig, Func<ISessionContext, string, string, string, byte[]> getAttachmentContent)
        {
            string userId, orgUnit;
            SelfService.Controllers.UserInfoController.RetrieveUserInfo(out userId, out orgUnit, sessionContext);
            using (var connection = new Connection(sessionContext))
            {
                // Submits with no customer location, form data or delayed fulfilment, on a
                // connection opened here.
                return SubmitRequestForUser(subscriptionId, draftId, parameters, attachmentsToDelete, attachmentsToUpload, userId, orgUnit, null, null, null, false, false,
                    connection, sessionContext, createAction, getAttachmentsConfiguration, getSmtpConfig, getAttachmentContent);
            }
        }

        /// <summary>
        /// Submits stored drafts one after another on one connection. Each submission commits on
        /// its own, so when a later draft fails, the earlier ones stay submitted and the failure of
        /// that draft is returned.
        /// </summary>
        public static ServiceRequestResult SubmitBundleRequest(List<string> draftIds, ISessionContext sessionContext, Func<IExecuteAction> createAction,
            Func<AttachmentsConfiguration> getAttachmentsConfiguration, Func<string, SmtpConfig> getSmtpConfig, Func<ISessionContext, string, string, string, byte[]> getAttachmentContent)
        {
            if (draftIds == null || draftIds.Count == 0)
                return Failure("No drafts to submit.");
            string userId, orgUnit;
            SelfService.Controllers.UserInfoController.RetrieveUserInfo(out userId, out orgUnit, sessionContext);
            var bundle = new ServiceRequestResult { bSuccess = true, IsSuccess = true };
            using (var connection = new Connection(sessionContext))
            {
                foreach (var draftId in draftIds)
                {
                    var draft = GetServiceRequest(draftId, connection, sessionContext);
                    if (draft == null || !string.Equals(draft.strStatus, StatusDraft, StringComparison.OrdinalIgnoreCase))
                        return Failure("Draft " + draftId + " does not exist or was already submitted.");
                    // Rebuilds the form values from the stored parameter rows by name; with
                    // duplicate names (ignoring case) the first row's value wins.
                    var parameters = draft.lstParameters.Where(p => !string.IsNullOrEmpty(p.strName))
                        .GroupBy(p => p.strName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => (object)g.First().strValue);
                    var single = SubmitRequestForUser(draft.strSubscriptionRecId, draftId, parameters, null, null, userId, orgUnit, draft.strCustomerLocation, null, null, false,
                        false, connection, sessionContext, createAction, getAttachmentsConfiguration, getSmtpConfig, getAttachmentContent);
                    if (!single.IsSuccess)
                        return single;
                    bundle.ServiceRequests.AddRange(single.ServiceRequests);
                }
            }
            // The bundle's request id is that of the first submitted request.
            bundle.strRequestRecId = bundle.ServiceRequests.Select(r => r.strRequestRecId).FirstOrDefault();
            return bundle;
        }

        /// <summary>
        /// saveRequestState stores the values as Draft without the required-parameter check.
        /// Otherwise the request is submitted with the check, and fulfilment starts unless
        /// delayedFulfill is set or approval is needed.
        /// </summary>
        public static ServiceRequestResult SubmitRequestForUser(string subscriptionId, string draftId, Dictionary<string, object> parameters, List<string[]> attachmentsToDelete,
            List<string[]> attachmentsToUpload, string userId, string orgUnitId, string customerLocation, string formName, Dictionary<string, object> serviceReqData,
            bool delayedFulfill, bool saveRequestState, IConnection connection, ISessionContext sessionContext, Func<IExecuteAction> createAction,
            Func<AttachmentsConfiguration> getAttachmentsConfiguration, Func<string, SmtpConfig> getSmtpConfig, Func<ISessionContext, string, string, string, byte[]> getAttachmentContent)
        {
            if (!string.IsNullOrEmpty(draftId))
            {
                var status = ReadStatus(draftId, connection);
                // a request already submitted (the REST call hands it back once its attachments are uploaded to it) stays as it is
                if (status != null && !string.Equals(status, StatusDraft, StringComparison.OrdinalIgnoreCase) && !saveRequestState)
                {
                    var submitted = GetServiceRequest(draftId, connection, sessionContext);
                    return new ServiceRequestResult { bSuccess = true, IsSuccess = true, strRequestRecId = draftId, strMessage = submitted.strStatus,
                        ServiceRequests = new List<scServiceReqRequest> { submitted } };
                }
            }
            // A draftId with no row is still passed on, and Store then inserts the new request
            // under that id.
            var result = Store(subscriptionId, draftId, parameters, userId, orgUnitId, customerLocation, serviceReqData, saveRequestState ? StatusDraft : StatusSubmitted,
                false, !saveRequestState, connection, sessionContext, createAction, delayedFulfill);
            return result;
        }
        /// <summary>
        /// The REST form of the call: the form name comes before the customer location; <paramref name="state"/> is not used.
        /// </summary>
        public static ServiceRequestResult SubmitRequestForUser(string subscriptionId, string draftId, Dictionary<string, object> parameters, List<string[]> attachmentsToDelete,
            List<string[]> attachmentsToUpload, string userId, string orgUnitId, string formName, string customerLocation, Dictionary<string, object> serviceReqData,
            bool delayedFulfill, bool saveRequestState, IConnection connection, ISessionContext sessionContext, Func<IExecuteAction> createAction,
            Func<AttachmentsConfiguration> getAttachmentsConfiguration, Func<string, SmtpConfig> getSmtpConfig, Func<ISessionContext, string, string, string, byte[]> getAttachmentContent,
            object state)
        {
            return SubmitRequestForUser(subscriptionId, draftId, parameters, attachmentsToDelete, attachmentsToUpload, userId, orgUnitId, customerLocation, formName,
                serviceReqData, delayedFulfill, saveRequestState, connection, sessionContext, createAction, getAttachmentsConfiguration, getSmtpConfig, getAttachmentContent);
        }
            /// <summary>
            /// Sets both success flags and both message fields to the same values.
            /// </summary>
            private static ServiceRequestResult Failure(string message)
        {
            return new ServiceRequestResult { bSuccess = false, IsSuccess = false, strMessage = message, ErrorText = message };
        }

        /// <summary>
        /// Returns null for an empty id or a missing row, and an empty string for a row whose
        /// Status is null, so callers can tell a missing request from a blank status.
        /// </summary>
        private static string ReadStatus(string requestId, IConnection connection)
        {
            if (string.IsNullOrEmpty(requestId))
                return null;
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("Status");
                query.AddTable(RequestTable);
                query.AddWhere(r => r.tf["RecId"] == requestId);
                return query.Select(r => r.tf["Status"].FetchString() ?? string.Empty).FirstOrDefault();
            }
        }

        /// <summary>
        /// Removes every parameter row of the request; Store calls it before writing the parameters
        /// again.
        /// </summary>
        private static void DeleteParameters(string requestId, IConnection connection)
        {
            using (var delete = new Delete(RequestParamTable) { Connection = connection })
            {
                delete.AddWhere(r => r.tf["ParentLink_RecID"] == requestId);
                delete.Execute();
            }
        }

        /// <summary>
        /// Writes the request of a subscription and its parameters (the offering's parameters, valued from <paramref name="parameters"/> by name or from their
        /// defaults). A submitted request whose offering needs approval waits for it; otherwise its fulfilment starts unless it is delayed.
        /// </summary>
        private static ServiceRequestResult Store(string subscriptionId, string requestId, Dictionary<string, object> parameters, string userId, string orgUnitId,
            string customerLocation, Dictionary<string, object> serviceReqData, string status, bool inCart, bool checkRequired, IConnection connection,
            ISessionContext sessionContext, Func<IExecuteAction> createAction, bool delayedFulfill)
        {
            if (string.IsNullOrEmpty(subscriptionId))
                return Failure("The subscription is empty.");
            // The offering comes from the subscription and the customer location, and a null
            // result stops before anything is written.
            var offering = ServiceReqSubscriptionController.GetOfferingSubscriptionData(subscriptionId, customerLocation, connection, sessionContext);
            if (offering == null)
                return Failure("Subscription " + subscriptionId + " does not exist or is not active.");

            // All parameters of the offering, taken from every parameter category in one list.
            var templateParams = offering.lstParamCategories.SelectMany(c => c.lstParameters).ToList();
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in parameters ?? new Dictionary<string, object>())
            {
                // a form names a parameter par-<its RecId>, and the record id of a validated parameter's value par-<RecId>-recId (which no column keeps)
                var byRecId = templateParams.FirstOrDefault(p => string.Equals(pair.Key, "par-" + p.strRecId, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(pair.Key, "par-" + p.strRecId + "-recId", StringComparison.OrdinalIgnoreCase));
                // A key that names no parameter by RecId is kept as it is, to be matched by name
                // below. For example, with a parameter named Color whose RecId is X, "par-X"
                // becomes "Color", "par-X-recId" is dropped, and "Color" passes through unchanged.
                if (byRecId == null)
                    values[pair.Key] = pair.Value;
                else if (!pair.Key.EndsWith("-recId", StringComparison.OrdinalIgnoreCase))
                    values[byRecId.strName] = pair.Value;
            }
            // Any key that is still not a parameter name fails the whole call before anything is
            // written.
            var unknown = values.Keys.Where(k => !templateParams.Any(p => string.Equals(p.strName, k, StringComparison.OrdinalIgnoreCase))).ToList();
            if (unknown.Count > 0)
                return Failure("Unknown parameter(s) of " + offering.strName + ": " + string.Join(", ", unknown));
            if (checkRequired)
            {
                // A parameter counts as required when its RequiredExpression is set. It is missing
                // when the given value, or else its default, is blank, and it is reported by its
                // label, or by its name when there is no label.
                var missing = templateParams.Where(p => !string.IsNullOrEmpty(p.strRequiredExpression)
                        && string.IsNullOrWhiteSpace(Convert.ToString(values.ContainsKey(p.strName) ? values[p.strName] : p.strDefaultValue)))
                    .Select(p => string.IsNullOrEmpty(p.strLabel) ? p.strName : p.strLabel).ToList();
                if (missing.Count > 0)
                    return Failure("Required parameter(s) are empty: " + string.Join(", ", missing));
            }

            var template = ServiceReqSubscriptionController.GetTemplateRow(offering.strRecId, connection);
            // Approval turns a submission into Waiting for Approval, which also keeps fulfilment
            // from starting below.
            if (status == StatusSubmitted && template.RequiresApproval)
                status = StatusWaitingForApproval;

            // a list parameter's choice (its stored value): the row of the parameter's validation list, with its display and price
            var choices = templateParams.Where(p => !string.IsNullOrEmpty(p.strValidationListRecId) && values.ContainsKey(p.strName))
                .Select(p => (p.strName, row: HEAT.ValidationList.Controllers.SCValidationListController.QuerySpecificValidationListValues(offering.strRecId,
                    p.strValidationListRecId, null, customerLocation, null, null, new List<string> { Convert.ToString(values[p.strName]) }, sessionContext).FirstOrDefault()))
                .Where(c => c.row != null).ToDictionary(c => c.strName, c => c.row, StringComparer.OrdinalIgnoreCase);

            // A given id with no row counts as new, and that id is kept as the RecId.
            var isNew = string.IsNullOrEmpty(requestId) || ReadStatus(requestId, connection) == null;
            var recId = string.IsNullOrEmpty(requestId) ? ODB.NewGuid() : requestId;
            // The next number is the highest stored ServiceReqNumber plus one; the first request
            // gets 1.
            var number = 0;
            using (var transaction = connection.StartTransaction())
            {
                using (InsertUpdate command = isNew ? (InsertUpdate)new Insert(RequestTable) : new Update(RequestTable))
                {
                    command.Connection = connection;
                    if (isNew)
                    {
                        using (var last = new DataLayer.Query() { Connection = connection, Top = 1 })
                        {
                            last.AddFields("ServiceReqNumber");
                            last.AddTable(RequestTable);
                            last.AddWhere(r => r.tf["ServiceReqNumber"] != null);
                            last.AddOrderBy(r => r.tf["ServiceReqNumber"], OrderByDirection.Descending);
                            number = (last.Select(r => r.tf["ServiceReqNumber"].FetchInt()).FirstOrDefault() ?? 0) + 1;
                        }
                        // These columns are set only on insert, so a later save keeps the
                        // request's number, owner and org unit.
                        command.SetValue("RecId", recId);
                        command.SetValue("ServiceReqNumber", number);
                        command.SetValue("ProfileLink_RecID", userId);
                        command.SetValue("ProfileLink_Category", "Employee");
                        command.SetValue("OrgUnitLink_RecID", orgUnitId);
                    }
                    command.SetValue("Subject", offering.strName);
                    command.SetValue("Symptom", offering.strDescription);
                    command.SetValue("Status", status);
                    command.SetValue("IsInCart", inCart);
                    // Every save reopens the request.
                    command.SetValue("IsClosed", false);
                    command.SetValue("ServiceReqTemplateLink_RecID", offering.strRecId);
                    command.SetValue("SubscriptionLink_RecID", subscriptionId);
                    command.SetValue("CustomerLocation", customerLocation);
                    // The price is the offering's price plus the price of each chosen list row: 10
                    // with choices of 2.5 and 1 gives 13.5. With no choices it is the offering's
                    // price, which may be null.
                    command.SetValue("Price", choices.Count == 0 ? template.Price : (template.Price ?? 0) + choices.Values.Sum(c => Convert.ToDecimal(c[3] ?? 0m)));
                    object urgency;
                    // Urgency is only written when the caller's data carries it, so an update
                    // otherwise keeps the stored urgency.
                    if (serviceReqData != null && serviceReqData.TryGetValue("Urgency", out urgency))
                        command.SetValue("Urgency", Convert.ToString(urgency));
                    ServiceReqCategoryController.SetModified(command, sessionContext, isNew);
                    // An update must be limited to this request's row, while an insert takes no
                    // filter.
                    var update = command as Update;
                    if (update != null)
                        update.AddWhere(r => r.tf["RecId"] == recId);
                    command.Execute();
                }

                // The parameter rows are replaced: every offering parameter is written again with
                // a new RecId, using the given value or else its default.
                DeleteParameters(recId, connection);
                foreach (var parameter in templateParams)
                {
                    var value = values.ContainsKey(parameter.strName) ? Convert.ToString(values[parameter.strName]) : parameter.strDefaultValue;
                    using (var insert = new Insert(RequestParamTable) { Connection = connection })
                    {
                        insert.SetValue("RecId", ODB.NewGuid());
                        insert.SetValue("ParentLink_RecID", recId);
                        insert.SetValue("ParentLink_Category", RequestTable);
                        insert.SetValue("ParameterName", parameter.strName);
                        insert.SetValue("ParameterValue", value);
                        // For a list choice, column 2 of the chosen row is the display value and
                        // column 3 its price; other parameters show their raw value and have no
                        // price.
                        insert.SetValue("DisplayValue", choices.ContainsKey(parameter.strName) ? Convert.ToString(choices[parameter.strName][2]) : value);
                        insert.SetValue("Price", choices.ContainsKey(parameter.strName) ? choices[parameter.strName][3] : null);
                        insert.SetValue("DisplayType", parameter.strType);
                        insert.SetValue("SequenceNum", parameter.nSequenceNum);
                        insert.Execute();
                    }
                }
                transaction.Commit();
            }

            // Fulfilment runs after the commit and only for Submitted, never for drafts or for
            // requests waiting for approval.
            if (status == StatusSubmitted && !delayedFulfill)
                FulfillmentController.Fulfill(recId, connection, userId, null, sessionContext, createAction, null, null);

            // The request is read back so the result shows the status after any fulfilment.
            var stored = GetServiceRequest(recId, connection, sessionContext);
            return new ServiceRequestResult
            {
                bSuccess = true,
                IsSuccess = true,
                strRequestRecId = recId,
                strMessage = stored.strStatus,
                ServiceRequests = new List<scServiceReqRequest> { stored }
            };
        }
    }
}
