using System;
using DataLayer;
using HEAT.ServiceCatalog.Models.Agreement;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class AgreementController
    {
        private const string AgreementsInTenantDatabase = "Service agreements are stored in the tenant database.";

        public static AgreementData GetAgreementData(string agreementId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(AgreementsInTenantDatabase);
        }

        public static AgreementData GetExtAgreementData(string agreementId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(AgreementsInTenantDatabase);
        }

        public static AgreementResponse CheckAgreementsOverriding(AgreementData data, ISessionContext sessionContext)
        {
            throw new NotImplementedException(AgreementsInTenantDatabase);
        }

        public static AgreementResponse CreateAgreement(AgreementData data, ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            throw new NotImplementedException(AgreementsInTenantDatabase);
        }

        public static AgreementResponse UpdateAgreement(AgreementData data, ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            throw new NotImplementedException(AgreementsInTenantDatabase);
        }

        public static AgreementResponse RemoveAgreement(string agreementId, string packageId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(AgreementsInTenantDatabase);
        }

        public static AgreementResponse SynctoSLA(string recIds, AgreementData data, ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            throw new NotImplementedException(AgreementsInTenantDatabase);
        }
    }
}
