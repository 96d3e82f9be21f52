/*
 * Result envelope holding a code, data, client actions and JSON text; XmlInclude lets XML
 * serialization emit an ErrorResult wherever a GenericResult is declared.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SaaS.WebUI.Services
{
    [Serializable]
    [XmlInclude(typeof(ErrorResult))]
    public class GenericResult
    {
        public int Code { get; set; }

        public object[] Data { get; set; }

        public List<string> ClientActions { get; set; }

        public string JSON { get; set; }
    }
}
