/*
 * Serializable reply carrying an authorization status, an error message and the returned metadata
 * as XML.
 */
using System;
using System.Xml.Linq;
using SaaS.WebUI.Extensions;

namespace SaaS.WebUI.MetadataServices
{
    [Serializable]
    public class MetadataResponse
    {
        public HttpAuthStatus Status { get; set; }

        public string ErrorMessage { get; set; }

        public XElement Metadata { get; set; }
    }
}
