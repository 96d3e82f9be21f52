/*
 * Serializer model for an artifact resolution endpoint, read entirely from attributes: binding,
 * location and index, with the index kept as a string.
 */
using System;
using System.Xml.Serialization;

namespace HEAT.Legacy.Authentication.Sso.Saml.Metadata
{
    [Serializable]
    [XmlType(AnonymousType = true)]
    public partial class EntityDescriptorIDPSSODescriptorArtifactResolutionService
    {
        [XmlAttribute]
        public string Binding { get; set; }

        [XmlAttribute]
        public string Location { get; set; }

        [XmlAttribute]
        public string index { get; set; }
    }
}
