using System.Collections.Generic;

namespace ServiceManager.AppServer.Contract
{
    public class WebServiceBusinessObject
    {
        public string RecID;
        public string Alias;
        public string BusinessObjectName;
        public string TableRef;
        public List<WebServiceFieldValue> FieldValues;
    }
}
