namespace ServiceManager.AppServer.Contract
{
    public class WebServiceFieldValue : global::DataLayer.Utility.WebServiceFieldValue
    {
    }
}
