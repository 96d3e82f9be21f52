/*
 * Holds string names of fields, relationships and business-object types for software-management
 * records, so other code refers to them through constants instead of literals.
 */
namespace DataLayer
{
    public static class DSMConst
    {
        /// <summary>
        /// RecID and Category fields come in pairs (here CILink_RecID with CILink_Category, below
        /// ParentLink_ and DSMSoftwareLink_), and they share a prefix.
        /// </summary>
        public const string CILinkRecID = "CILink_RecID";
        public const string CILinkCategory = "CILink_Category";
        public const string SoftwareRevisionField = "Revision";
        public const string DSMIdField = "DSMId";
        /// <summary>
        /// Same value "Name" as InstParamsNameFieldName, so a lookup by value cannot tell these two
        /// constants apart.
        /// </summary>
        public const string SoftwareName = "Name";
        /// <summary>
        /// The type field name carries the BRADALIN_def_dsm_ prefix, unlike the plain field names
        /// around it.
        /// </summary>
        public const string SoftwareType = "BRADALIN_def_dsm_softwareType";
        public const string SoftwareDescription = "Description";
        public const string IsApprovalRequired = "IsApprovalRequired";

        // Software Request fields
        public const string SofwareRequestTypeFieldName = "SoftwareRequestType";
        public const string SoftwareRequestParentLinkRecIdFieldName = "ParentLink_RecID"; // Common SwR parent field on the new request mechanism (#2925)
        public const string SoftwareRequestParentLinkCategoryFieldName = "ParentLink_Category"; // Common SwR parent field on the new request mechanism (#2925)
        public const string SoftwareRequestSoftwareRecIdFieldName = "DSMSoftwareLink_RecID";
        public const string SoftwareRequestSoftwareCategoryFieldName = "DSMSoftwareLink_Category";
        /// <summary>
        /// Only a RecID constant exists for the software-set link; no matching Category constant is
        /// declared here.
        /// </summary>
        public const string SoftwareRequestSoftwareSetRecIdFieldName = "SoftwareSetLink_RecID";

        // SoftwareRequest to CI Relationship Name
        public const string SoftwareRequestCIRelationshipName = "SoftwareRequestAssociatesCI";

        // DSMSoftware to Installation Parameters Relationship Name
        public const string ManagedSoftwareInstallParamRelationshipName = "BRADALIN_def_dsm_inst_paramsAssocBRADALIN_def_dsm_software";

        //DSMSoftware Install Params related constants
        public const string SoftwareRequestInstallParamRelationshipName = "SoftwareRequestAssocInstParams";
        /// <summary>
        /// The constant name and its value differ: the field stored is
        /// "IgnoreMaintenanceTimeframe".
        /// </summary>
        public const string SoftwareRequestInstallationOptionFieldName = "IgnoreMaintenanceTimeframe";
        public const string DefSoftwareToInstParamRelationshipName = "BRADALIN_def_dsm_softwareAssociatedBRADALIN_dsm_inst_params";
        public const string DataSoftwareToInstParamRelationshipName = "BRADALIN_DataDsmSoftwareAssociatedBRADALIN_DataDsmInstParams";
        public const string TaskToDSMSoftware = "TaskSoftwareInstallAssociatedBRADALIN_def_dsm_software";

        // Provisioning Request
        public const string BRADALIN_ProvisioningProfileSW = "BRADALIN_ProvisioningProfileSW#";
        public const string ProvisionRequestProvProfileSWLinkRecIdFieldName = "SWProfileLink_RecID";

        // Types of Software Entity
        public const string SoftwarePackageType = "SoftwarePackage";

        //Software Request Installation Params field names
        public const string InstParamsNameFieldName = "Name";
        public const string InstParamsParameterTypeFieldName = "ParameterType";
        public const string InstParamsNumericValueFieldName = "NumericValue";
        public const string InstParamsTextValueFieldName = "TextValue";

        /// <summary>
        /// These type strings end in "#"; appending a subtype gives the longer forms, for example
        /// ManagedSoftwareBOType plus SoftwarePackageType gives
        /// "BRADALIN_def_dsm_software#SoftwarePackage", equal to ManagedSoftwarePackageBOType.
        /// </summary>
        public const string ManagedSoftwareBOType = "BRADALIN_def_dsm_software#";
        public const string DataSoftwareBOType = "BRADALIN_data_dsm_software#";
        public const string ManagedSoftwareSetBOType = "BRADALIN_def_dsm_software#SoftwareSet";
        public const string ManagedSoftwarePackageBOType = "BRADALIN_def_dsm_software#SoftwarePackage";
        /// <summary>
        /// Follows the same base-plus-subtype pattern, with subtype "OSSet".
        /// </summary>
        public const string ManagedSoftwareOSSetBOType = "BRADALIN_def_dsm_software#OSSet";
        public const string ManagedSoftwareCategoryType = "BRADALIN_def_dsm_software_category#";
        public const string ManagedSoftwareCategoryMembersBOType = "BRADALIN_def_dsm_software_cat_assn#";

    }
}
