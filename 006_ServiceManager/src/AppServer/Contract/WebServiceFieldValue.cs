/*
 * Gives this derived type an XML type name distinct from its base class's name.
 */
namespace ServiceManager.AppServer.Contract
{
    [System.Xml.Serialization.XmlType("AppServerWebServiceFieldValue")]
    public class WebServiceFieldValue : global::DataLayer.Utility.WebServiceFieldValue
    {
    }
}
