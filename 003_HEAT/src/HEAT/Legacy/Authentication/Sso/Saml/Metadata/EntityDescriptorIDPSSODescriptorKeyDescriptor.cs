/*
 * Serializer model for a key descriptor: the unqualified KeyInfo child holds the certificate data,
 * and the use attribute is kept as raw text.
 */
using System;
using System.Xml.Serialization;

namespace HEAT.Legacy.Authentication.Sso.Saml.Metadata
{
    [Serializable]
    [XmlType(AnonymousType = true)]
    public partial class EntityDescriptorIDPSSODescriptorKeyDescriptor
    {
        [XmlElement("KeyInfo", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public EntityDescriptorIDPSSODescriptorKeyDescriptorKeyInfo KeyInfo { get; set; }

        [XmlAttribute]
        public string use { get; set; }
    }
}
