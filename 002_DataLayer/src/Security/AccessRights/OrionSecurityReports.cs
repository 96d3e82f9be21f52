/*
 * Declares the reports module's rights: Global and User access-right settings plus a boolean
 * PublishReports that defaults to false. Field names are the keys stored rights are matched
 * against.
 */
using MetaDataDefinition.Revisions.R1;

namespace DataLayer.Security.AccessRights
{
    [ModuleSecurityDefinition("69DCA835BE84453C9A364F5CAECDC63C", "Orion.Security.Reports", "Security for reports.", "Reports")]
    public class OrionSecurityReports : ModuleSecurityDefinition
    {
        /// <summary>
        /// Global starts narrower than User: only the first AccessRightSetting argument is true,
        /// against all four for User.
        /// </summary>
        [ModuleRightDefinition(
             "E733CAC78DC04B10ABD5D6E96945FEDB",
             "Global",
             "Allows or restricts the rights to run, add, edit, and delete Global reports.",
             "Global Reports", "Run")]
        [AccessRightSetting(true, false, false, false)]
        public AccessRightSetting Global;

        [ModuleRightDefinition(
             "3F232B519D97479AB30DC6196F5D19CE",
             "User",
             "Allows or restricts the rights to run, add, edit, and delete User reports.",
             "User Reports", "Run")]
        [AccessRightSetting(true, true, true, true)]
        public AccessRightSetting User;

        [ModuleRightDefinition(
            "ADA9CBB7A6DD4861954F108E4D7C2496",
            "PublishReports",
            "Allows or restricts the right to manage published reports in the Report Center.",
            "Report Publishing Wizard")]
        [BooleanRightSetting(false)]
        public BooleanRightSetting PublishReports;

    }
}
