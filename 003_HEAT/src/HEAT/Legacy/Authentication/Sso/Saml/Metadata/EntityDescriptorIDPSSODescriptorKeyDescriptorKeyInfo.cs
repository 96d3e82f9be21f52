/*
 * Serializer model for key info that wraps a single unqualified X509Data element, the only child
 * it binds.
 */
using System;
using System.Xml.Serialization;

namespace HEAT.Legacy.Authentication.Sso.Saml.Metadata
{
    [Serializable]
    [XmlType(AnonymousType = true)]
    public partial class EntityDescriptorIDPSSODescriptorKeyDescriptorKeyInfo
    {
        [XmlElement("X509Data", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public EntityDescriptorIDPSSODescriptorKeyDescriptorKeyInfoX509Data X509Data { get; set; }
    }
}
