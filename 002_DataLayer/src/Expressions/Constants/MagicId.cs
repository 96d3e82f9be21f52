/*
 * Identifiers grouped by area in nested static classes: Agreement, Incident.EntryPoint,
 * PhysicalContactSite and ServiceCatalog. Each value repeats its constant name, and any comparison
 * sees the value rather than the name. Changing a value therefore changes which text matches,
 * while renaming only the constant leaves the text the same.
 */
namespace DataLayer.Expressions.Constants
{
    public static class MagicId
    {
        /// <summary>
        /// Thirteen agreement identifiers, five of them sharing the ServiceLevelSequencing prefix.
        /// </summary>
        public static class Agreement
        {
            public const string BusinessProcessOnChangeApproval = "BusinessProcessOnChangeApproval";
            public const string BusinessProcessOnChangeApprovalPhysicalContactSite = "BusinessProcessOnChangeApprovalPhysicalContactSite";
            public const string CommuncationWithSupplier = "CommuncationWithSupplier";
            public const string CommunicationRestoreTowardsCustomer = "CommunicationRestoreTowardsCustomer";
            public const string CommunicationTowardsAux = "CommunicationTowardsAux";
            public const string CoverageTowardsAux = "CoverageTowardsAux";
            public const string DefaultApprovalAgreementForAuxiliary5 = "DefaultApprovalAgreementForAuxiliary5";
            public const string ServiceLevel = "ServiceLevel";
            public const string ServiceLevelSequencing = "ServiceLevelSequencing";
            public const string ServiceLevelSequencingCustomer = "ServiceLevelSequencingCustomer";
            public const string ServiceLevelSequencingDisplay = "ServiceLevelSequencingDisplay";
            public const string ServiceLevelSequencingExternal = "ServiceLevelSequencingExternal";
            public const string ServiceLevelSequencingOwnership = "ServiceLevelSequencingOwnership";
        }
        /// <summary>
        /// Incident.EntryPoint.Email holds the bare text "Email", unlike the prefixed SR_ values in
        /// EntryPointNames.
        /// </summary>
        public static class Incident
        {
            public static class EntryPoint
            {
                public const string Email = "Email";
            }
        }
        public static class PhysicalContactSite
        {
            public const string ResolutionContactSiteFromPhysicalDimension = "ResolutionContactSiteFromPhysicalDimension";
            public const string ResolutionSiteFromPhysicalDimension = "ResolutionSiteFromPhysicalDimension";
        }
        public static class ServiceCatalog
        {
            public const string ServiceCatalogChangeRequestSubmission = "ServiceCatalogChangeRequestSubmission";
            public const string ServiceCatalogFileInternal = "ServiceCatalogFileInternal";
        }
    }
}
