
/*
 * Kind of catalog item; ProvisionReport filters on Folder and on Report.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public enum ItemTypeEnum
    {
        Unknown,
        Folder,
        Report,
        Resource,
        LinkedReport,
        DataSource,
        Model
    }
}
