namespace SaaS.WebUI.Maintenance
{
    // Database engine of a metadata provider.
    public enum MetaDataProviderEngine
    {
        SqlServer
    }
}
