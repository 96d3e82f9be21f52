/*
 * Serializer model that exposes the X509Certificate element's text as a string, still encoded as
 * it appears in the metadata.
 */
using System;
using System.Xml.Serialization;

namespace HEAT.Legacy.Authentication.Sso.Saml.Metadata
{
    [Serializable]
    [XmlType(AnonymousType = true)]
    public partial class EntityDescriptorIDPSSODescriptorKeyDescriptorKeyInfoX509Data
    {
        [XmlElement("X509Certificate", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string X509Certificate { get; set; }
    }
}
