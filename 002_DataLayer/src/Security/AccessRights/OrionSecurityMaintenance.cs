/*
 * Declares application-wide rights: one access-right setting for relationship descriptor
 * maintenance and six boolean settings. Of the booleans, three default to false (BusObMaintenance,
 * AllowCustomizeGridFieldSelections, DedupeRecords) and three default to true (export to Excel,
 * global printing, chart printing). As in the other definition classes, each public field becomes
 * a right at construction, and its name is the key that stored values are matched against.
 */
using MetaDataDefinition.Revisions.R1;

namespace DataLayer.Security.AccessRights
{
    [ModuleSecurityDefinition("A14465B93780460E8501265A9EEC752B", "Orion.Security.Maintenance", "Security for application.", "Application")]
    public class OrionSecurityMaintenance : ModuleSecurityDefinition
    {
        /// <summary>
        /// Boolean rights pass no fifth argument to ModuleRightDefinition, unlike the access-right
        /// field below. Their default comes from BooleanRightSetting, because GetRightDefault
        /// dispatches on the field type's name.
        /// </summary>
        [ModuleRightDefinition(
            "CC6C61FF4EE54C8B86405BA096F32147",
            "BusObMaintenance",
            "Allows or restricts the rights to view, add, edit, and delete values using Business Object maintenance.",
            "Business Object Maintenance")]
        [BooleanRightSetting(false)]
        public BooleanRightSetting BusObMaintenance;

        /// <summary>
        /// The only access-right setting here; it is resolved through AccessRightSetting, not
        /// BooleanRightSetting.
        /// </summary>
        [ModuleRightDefinition(
             "3E60C04C006E11DF83B38AA555D89593",
             "RelationshipDescriptorMaintenance",
             "Allows or restricts the rights to view, add, edit, and delete values using Relationship Descriptor Maintenance.",
             "Relationship Descriptor Maintenance", "View")]
        [AccessRightSetting(true, true, true, true)]
        public AccessRightSetting RelationshipDescriptorMaintenance;

        [ModuleRightDefinition(
            "6A45BE2167DC4F1C93B33DAE9E5D8A26",
            "AllowCustomizeGridFieldSelections",
            "Allows the user to change the field selection in the grid setting during runtime.",
            "Customize grid field selections")]
        [BooleanRightSetting(false)]
        public BooleanRightSetting AllowCustomizeGridFieldSelections;

        [ModuleRightDefinition(
            "DC389EBBF49B4833A02DB97C4DE4F09E",
            "DedupeRecords",
            "Allows the user to manually select records in a grid and then merge/purge them.",
            "Dedupe records")]
        [BooleanRightSetting(false)]
        public BooleanRightSetting DedupeRecords;

        /// <summary>
        /// Defaults to true, so unless stored data sets it otherwise, ToJson leaves it out until it
        /// is changed.
        /// </summary>
        [ModuleRightDefinition(
            "849CD8F6E717419F989667ACD0E89DC5",
            "AllowExportDataToExcel",
            "Allows the user to export grid data to Microsoft Excel.",
            "Export data to Excel")]
        [BooleanRightSetting(true)]
        public BooleanRightSetting AllowExportDataToExcel;

        [ModuleRightDefinition(
            "860FEC8DF4AD47E7A3D767F9D426AF2E",
            "AllowGlobalPrinting",
            "Allows the user to print by using top menu option and also context menu from individual grid or chart.",
            "Global Printing")]
        [BooleanRightSetting(true)]
        public BooleanRightSetting AllowGlobalPrinting;

        /// <summary>
        /// This class only declares the default; nothing in it links this right to
        /// AllowGlobalPrinting.
        /// </summary>
        [ModuleRightDefinition(
            "2541F46EFB944BB58D949E7320A84F9E",
            "AllowChartPrinting",
            "Still Allow the user to have the option to print dashboard chart part when users don't have the global printing right.",
            "Dashboard Chart Printing")]
        [BooleanRightSetting(true)]
        public BooleanRightSetting AllowChartPrinting;


    }
}
