/*
 * Manages agreements that tie an org unit to a service and a service level package, together with
 * the org unit subscriptions to request offerings that come with each agreement. Create and update
 * each write the agreement row and its subscriptions inside one database transaction. Update first
 * marks the agreement's active subscriptions cancelled. Then one active subscription is inserted
 * per distinct offering, taken from the caller's template list or, when that is empty, from the
 * package. Removal cancels the subscriptions and deletes the row, and synchronising applies one
 * package to several agreements by reusing update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ServiceCatalog.Models.Agreement;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class AgreementController
    {
        /// <summary>
        /// Shares the table name with ServiceLevelPackageController, so both read the same
        /// agreement rows.
        /// </summary>
        private const string AgreementTable = ServiceLevelPackageController.AgreementTable;
        private const string SubscriptionTable = "ServiceReqSubscription";

        public static AgreementData GetAgreementData(string agreementId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "Name", "Description", "ServiceLink_RecID", "ServiceLevelPackageLink_RecID", "OrgUnitLink_RecID");
                query.AddTable(AgreementTable);
                query.AddWhere(r => r.tf["RecId"] == agreementId);
                var data = query.Select(r => new AgreementData
                {
                    strRecId = r.tf["RecId"].FetchString(),
                    strName = r.tf["Name"].FetchString(),
                    strDescription = r.tf["Description"].FetchString(),
                    strServiceId = r.tf["ServiceLink_RecID"].FetchString(),
                    strPackageId = r.tf["ServiceLevelPackageLink_RecID"].FetchString(),
                    strOrgUnitId = r.tf["OrgUnitLink_RecID"].FetchString()
                }).FirstOrDefault();
                // A missing agreement throws rather than returning null, so SynctoSLA stops with
                // an exception at the first unknown id.
                if (data == null)
                    throw new ArgumentException("Agreement " + agreementId + " does not exist.", nameof(agreementId));
                return data;
            }
        }

        /// <summary>
        /// The agreement with the offerings of its package.
        /// </summary>
        public static AgreementData GetExtAgreementData(string agreementId, ISessionContext sessionContext)
        {
            var data = GetAgreementData(agreementId, sessionContext);
            using (var connection = new Connection(sessionContext))
            {
                // Offering ids come from the package alone, on a second connection opened after
                // the agreement has been read.
                data.lstTemplateIds = ServiceLevelPackageController.GetTemplateIdsOfPackage(data.strPackageId, connection);
            }
            return data;
        }

        /// <summary>
        /// An org unit has one agreement per service: a new one for a service the org unit already has an agreement for asks to replace it.
        /// </summary>
        public static AgreementResponse CheckAgreementsOverriding(AgreementData data, ISessionContext sessionContext)
        {
            // A validation failure comes back as ErrorMsg. A clash comes back as Success false,
            // with a ConfirmationMsg and the id of the clashing agreement.
            var error = Validate(data);
            if (error != null)
                return new AgreementResponse { Success = false, ErrorMsg = error };
            // The agreement being edited is excluded by id, ignoring case, so saving an agreement
            // again does not clash with itself; only the first clash is reported.
            var existing = FindAgreements(data.strServiceId, data.strOrgUnitId, sessionContext).Where(a => !string.Equals(a.Id, data.strRecId, StringComparison.OrdinalIgnoreCase)).ToList();
            if (existing.Count > 0)
                return new AgreementResponse { Success = false, RecId = existing[0].Id, ConfirmationMsg = "The org unit already has the agreement \"" + existing[0].Name + "\" for this service; it will be replaced." };
            return new AgreementResponse { Success = true };
        }

        /// <summary>
        /// Makes the agreement (replacing the org unit's agreement for the same service) and subscribes the org unit to the offerings of its package.
        /// </summary>
        public static AgreementResponse CreateAgreement(AgreementData data, ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            var error = Validate(data);
            if (error != null)
                return new AgreementResponse { Success = false, ErrorMsg = error };
            // Every agreement for the same service and org unit is removed first, each in its own
            // transaction that also cancels its subscriptions. This happens before the new
            // agreement's transaction starts.
            foreach (var old in FindAgreements(data.strServiceId, data.strOrgUnitId, sessionContext))
                RemoveAgreement(old.Id, null, sessionContext);
            // The id is generated here so the subscriptions can reference it before the commit.
            var recId = ODB.NewGuid();
            using (var connection = new Connection(sessionContext))
            using (var transaction = connection.StartTransaction())
            {
                using (var insert = new Insert(AgreementTable) { Connection = connection })
                {
                    insert.SetValue("RecId", recId);
                    // A blank name falls back to the package's name, or to the package id when no
                    // package row is found.
                    insert.SetValue("Name", string.IsNullOrWhiteSpace(data.strName) ? GetDefaultName(data, connection) : data.strName.Trim());
                    insert.SetValue("Description", data.strDescription);
                    insert.SetValue("ServiceLink_RecID", data.strServiceId);
                    insert.SetValue("ServiceLevelPackageLink_RecID", data.strPackageId);
                    insert.SetValue("OrgUnitLink_RecID", data.strOrgUnitId);
                    insert.SetValue("Status", "Active");
                    // This class passes true on inserts and false on updates.
                    ServiceReqCategoryController.SetModified(insert, sessionContext, true);
                    insert.Execute();
                }
                Subscribe(recId, data, connection, sessionContext);
                // The agreement row and its subscriptions are committed together.
                transaction.Commit();
            }
            return new AgreementResponse { Success = true, RecId = recId };
        }

        public static AgreementResponse UpdateAgreement(AgreementData data, ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            // An update needs an id as well as the fields that Validate checks.
            var error = string.IsNullOrEmpty(data?.strRecId) ? "The agreement is empty." : Validate(data);
            if (error != null)
                return new AgreementResponse { Success = false, ErrorMsg = error };
            using (var connection = new Connection(sessionContext))
            using (var transaction = connection.StartTransaction())
            {
                using (var update = new Update(AgreementTable) { Connection = connection })
                {
                    // A blank name leaves the stored name unchanged, while description and package
                    // are always overwritten, even with null.
                    if (!string.IsNullOrWhiteSpace(data.strName))
                        update.SetValue("Name", data.strName.Trim());
                    update.SetValue("Description", data.strDescription);
                    update.SetValue("ServiceLevelPackageLink_RecID", data.strPackageId);
                    ServiceReqCategoryController.SetModified(update, sessionContext, false);
                    update.AddWhere(r => r.tf["RecId"] == data.strRecId);
                    // Zero affected rows means there is no such agreement; returning here leaves
                    // the transaction without a commit.
                    if (update.Execute() == 0)
                        return new AgreementResponse { Success = false, ErrorMsg = "Agreement " + data.strRecId + " does not exist." };
                }
                // Cancelling before subscribing replaces the agreement's set of offerings; the
                // cancelled rows stay in the table.
                CancelSubscriptions(data.strRecId, connection, sessionContext);
                Subscribe(data.strRecId, data, connection, sessionContext);
                transaction.Commit();
            }
            return new AgreementResponse { Success = true, RecId = data.strRecId };
        }

        public static AgreementResponse RemoveAgreement(string agreementId, string packageId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            using (var transaction = connection.StartTransaction())
            {
                CancelSubscriptions(agreementId, connection, sessionContext);
                using (var delete = new Delete(AgreementTable) { Connection = connection })
                {
                    delete.AddWhere(r => r.tf["RecId"] == agreementId);
                    // With a package id given, the row is deleted only while it still points at
                    // that package.
                    if (!string.IsNullOrEmpty(packageId))
                        delete.AddWhere(r => r.tf["ServiceLevelPackageLink_RecID"] == packageId);
                    // When nothing is deleted the method returns before Commit, so the
                    // subscription cancellations above are not committed either.
                    if (delete.Execute() == 0)
                        return new AgreementResponse { Success = false, ErrorMsg = "Agreement " + agreementId + " does not exist." };
                }
                transaction.Commit();
            }
            return new AgreementResponse { Success = true, RecId = agreementId };
        }

        /// <summary>
        /// Gives the agreements named in <paramref name="recIds"/> (comma separated) the package of <paramref name="data"/>.
        /// </summary>
        public static AgreementResponse SynctoSLA(string recIds, AgreementData data, ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            // Commas and semicolons both separate ids, and blank entries are dropped; for example
            // "a, b;;c" gives a, b and c.
            var ids = (recIds ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(id => id.Trim()).ToList();
            if (ids.Count == 0)
                return new AgreementResponse { Success = false, ErrorMsg = "No agreements to synchronise." };
            foreach (var id in ids)
            {
                var agreement = GetAgreementData(id, sessionContext);
                // Only the package and the template list come from data; name, description,
                // service and org unit stay those of each agreement.
                agreement.strPackageId = data.strPackageId;
                agreement.lstTemplateIds = data.lstTemplateIds;
                var response = UpdateAgreement(agreement, sessionContext, createAction);
                // Stops at the first failure; agreements updated before it stay updated, because
                // each update commits on its own.
                if (!response.Success)
                    return response;
            }
            return new AgreementResponse { Success = true, RecId = string.Join(",", ids) };
        }

        private static string Validate(AgreementData data)
        {
            // Returns the message for the first missing field, checking service, then package,
            // then org unit; null means the data is valid.
            if (data == null || string.IsNullOrEmpty(data.strServiceId))
                return "The service of the agreement is empty.";
            if (string.IsNullOrEmpty(data.strPackageId))
                return "The service level package of the agreement is empty.";
            if (string.IsNullOrEmpty(data.strOrgUnitId))
                return "The org unit of the agreement is empty.";
            return null;
        }

        private static string GetDefaultName(AgreementData data, IConnection connection)
        {
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("Name");
                query.AddTable(ServiceLevelPackageController.PackageTable);
                query.AddWhere(r => r.tf["RecId"] == data.strPackageId);
                return query.Select(r => r.tf["Name"].FetchString()).FirstOrDefault() ?? data.strPackageId;
            }
        }

        private static List<(string Id, string Name)> FindAgreements(string serviceId, string orgUnitId, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "Name");
                query.AddTable(AgreementTable);
                // More than one row can match a service and org unit, and CreateAgreement removes
                // every one of them.
                query.AddWhere(r => r.tf["ServiceLink_RecID"] == serviceId && r.tf["OrgUnitLink_RecID"] == orgUnitId);
                return query.Select(r => (r.tf["RecId"].FetchString(), r.tf["Name"].FetchString())).ToList();
            }
        }

        private static void Subscribe(string agreementId, AgreementData data, IConnection connection, ISessionContext sessionContext)
        {
            // A non-empty caller list wins over the package's offerings and is used exactly as
            // given.
            var templateIds = data.lstTemplateIds != null && data.lstTemplateIds.Count > 0
                ? data.lstTemplateIds
                : ServiceLevelPackageController.GetTemplateIdsOfPackage(data.strPackageId, connection);
            // Duplicate offering ids, compared ignoring case, produce a single subscription.
            foreach (var templateId in templateIds.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                using (var insert = new Insert(SubscriptionTable) { Connection = connection })
                {
                    insert.SetValue("RecId", ODB.NewGuid());
                    insert.SetValue("ServiceReqTemplateLink_RecID", templateId);
                    insert.SetValue("OrgUnitLink_RecID", data.strOrgUnitId);
                    // Each subscription points back at its agreement, and CancelSubscriptions
                    // finds rows by this link.
                    insert.SetValue("AgreementLink_RecID", agreementId);
                    insert.SetValue("SubscriptionType", Models.Subscription.SubscriptionType.OrgUnit.ToString());
                    insert.SetValue("Status", ServiceReqTemplateController.SubscriptionActiveStatus);
                    // Subscription dates are stored in UTC.
                    insert.SetValue("DateSubscribed", DateTime.UtcNow);
                    ServiceReqCategoryController.SetModified(insert, sessionContext, true);
                    insert.Execute();
                }
            }
        }

        private static void CancelSubscriptions(string agreementId, IConnection connection, ISessionContext sessionContext)
        {
            using (var update = new Update(SubscriptionTable) { Connection = connection })
            {
                update.SetValue("Status", "Cancelled");
                ServiceReqCategoryController.SetModified(update, sessionContext, false);
                // Only this agreement's active subscriptions are cancelled. Rows in other states
                // are left alone, and finding no matching rows is not an error.
                update.AddWhere(r => r.tf["AgreementLink_RecID"] == agreementId && r.tf["Status"] == ServiceReqTemplateController.SubscriptionActiveStatus);
                update.Execute();
            }
        }
    }
}
