namespace SaaS.WebUI.ServiceAPI
{
    /// <summary>
    /// The data source type of the ObjectDSP data service.
    /// </summary>
    public class ObjectDSPContext
    {
        public ObjectDSPContext()
        {
        }
    }
}
