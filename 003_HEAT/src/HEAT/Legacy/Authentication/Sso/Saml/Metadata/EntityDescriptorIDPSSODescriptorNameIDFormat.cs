/*
 * Serializer model that binds a NameIDFormat element's text content to Value.
 */
using System;
using System.Xml.Serialization;

namespace HEAT.Legacy.Authentication.Sso.Saml.Metadata
{
    [Serializable]
    [XmlType(AnonymousType = true)]
    public partial class EntityDescriptorIDPSSODescriptorNameIDFormat
    {
        [XmlText]
        public string Value { get; set; }
    }
}
