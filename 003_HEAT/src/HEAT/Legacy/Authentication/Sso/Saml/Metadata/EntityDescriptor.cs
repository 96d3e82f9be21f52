/*
 * XML serializer model for one metadata entity: its IDPSSODescriptor child elements are collected
 * into an array, alongside the entityID and ID attributes, and it can also serve as a document
 * root.
 */
using System;
using System.Xml.Serialization;

namespace HEAT.Legacy.Authentication.Sso.Saml.Metadata
{
    [Serializable]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public partial class EntityDescriptor
    {
        [XmlElement("IDPSSODescriptor", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public EntityDescriptorIDPSSODescriptor[] IDPSSODescriptor { get; set; }

        [XmlAttribute]
        public string entityID { get; set; }

        [XmlAttribute]
        public string ID { get; set; }
    }
}
