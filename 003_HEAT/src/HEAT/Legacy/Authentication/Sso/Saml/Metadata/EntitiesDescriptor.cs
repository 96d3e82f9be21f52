/*
 * XML serializer model for a metadata root that lists entity descriptors; repeated unqualified
 * EntityDescriptor elements fill the array, and Name is read from an attribute.
 */
using System;
using System.Xml.Serialization;

namespace HEAT.Legacy.Authentication.Sso.Saml.Metadata
{
    [Serializable]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public partial class EntitiesDescriptor
    {
        [XmlElement("EntityDescriptor", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public EntityDescriptor[] EntityDescriptor { get; set; }

        [XmlAttribute]
        public string Name { get; set; }
    }
}
