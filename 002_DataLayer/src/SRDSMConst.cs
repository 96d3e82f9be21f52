/*
 * Shared string constants for business object type names, dictionary keys, field names and fixed
 * field values used by the software installation request code. Callers import them through using
 * static.
 */
namespace DataLayer
{
    public class SRDSMConst
    {
        #region BO Names
        public const string TaskSoftwareInstallationBOType = "Task.SoftwareInstallation";
        public const string TaskComputerProvisionBOType = "Task.ComputerProvisioning";
        /// <summary>
        /// Names already ending in "#" pass through ToProperBOType unchanged. Dotted names such as
        /// "Task.SoftwareInstallation" become "Task#SoftwareInstallation".
        /// </summary>
        public const string DataSoftwareBOType = "FRS_data_dsm_software#";
        public const string InstallationParametersBOType = "FRS_data_dsm_inst_params";
        public const string InstallationParametersDefBOType = "FRS_def_dsm_inst_params";
        /// <summary>
        /// These two are read as dictionary keys from incoming field values when building a
        /// FrsDsmHardwareProfile.
        /// </summary>
        public const string HWProfile = "HWProfile";
        public const string HWProfile_Valid = "HWProfile_Valid";
        #endregion

        #region field names
        public const string DSMStatusFieldName = "DSMStatus";
        public const string StatusFieldName = "Status";
        public const string IgnoreMaintenanceTimeFrameFieldName = "IgnoreMaintenanceTime";
        public const string RequestTypeFieldName = "RequestType";
        public const string SubjectFieldName = "Subject";
        /// <summary>
        /// The handler copies this pair onto a new task only when both keys are present in the
        /// parent object's values.
        /// </summary>
        public const string FRS_Software = "FRS_Software";
        public const string FRS_Software_Valid = "FRS_Software_Valid";
        #endregion “field names"

        #region Other …
        /// <summary>
        /// Fixed values written into DSMStatus and Status on every newly created software
        /// installation task.
        /// </summary>
        public const string DSMStatusRequestedValue = "Requested";
        public const string StatusLoggedValue = "Logged";

        public const string NameFieldName = "Name";
        public const string DSMSoftwareTypeFieldName = "DSMSoftwareType";
        public const string DSMIdFieldName = "DSMId";
        public const string DescriptionFieldName = "Description";
        public const string IsApprovalRequiredFieldName = "IsApprovalRequired";

        // Data BO FRS_data_dsm_inst_params
        public const string ParameterName = "Name";
        /// <summary>
        /// Field names on the install parameter records. InstallationParameter writes Name,
        /// ParameterType and TextValue.
        /// </summary>
        public const string ParameterTypeFieldName = "ParameterType";
        public const string TextValueFieldName = "TextValue";
        public const string BooleanValueFieldName = "BooleanValue";
        public const string NumericValueFieldName = "NumericValue";
        public const string DateTimeValueFieldName = "DateTimeValue";
        #endregion

    }
}
