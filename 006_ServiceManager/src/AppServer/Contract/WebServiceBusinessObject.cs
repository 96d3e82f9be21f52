/*
 * One business object sent to or from a web service: its ids, name, table and field values.
 */
using System.Collections.Generic;

namespace ServiceManager.AppServer.Contract
{
    public class WebServiceBusinessObject
    {
        public string RecID;
        public string Alias;
        public string BusinessObjectName;
        public string TableRef;
        /// <summary>
        /// When serialized to XML, each list element is written as a WebServiceFieldValue item.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItem("WebServiceFieldValue")]
        public List<WebServiceFieldValue> FieldValues;
    }
}
