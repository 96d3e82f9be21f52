/*
 * Serializer model for an attribute advertised in identity provider metadata, with its name, name
 * format and friendly name taken from XML attributes.
 */
using System;
using System.Xml.Serialization;

namespace HEAT.Legacy.Authentication.Sso.Saml.Metadata
{
    [Serializable]
    [XmlType(AnonymousType = true)]
    public partial class EntityDescriptorIDPSSODescriptorAttribute
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string NameFormat { get; set; }

        [XmlAttribute]
        public string FriendlyName { get; set; }
    }
}
