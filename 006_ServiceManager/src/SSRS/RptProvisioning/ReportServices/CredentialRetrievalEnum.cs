
/*
 * How a data source gets its credentials; CreateConnection uses only Integrated or Store.
 */
namespace ServiceManager.SSRS.RptProvisioning.ReportServices
{
    public enum CredentialRetrievalEnum
    {
        Prompt,
        Store,
        Integrated,
        None
    }
}
