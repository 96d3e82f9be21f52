/*
 * Serializer model for a sign-on endpoint, with its binding and location read from attributes.
 */
using System;
using System.Xml.Serialization;

namespace HEAT.Legacy.Authentication.Sso.Saml.Metadata
{
    [Serializable]
    [XmlType(AnonymousType = true)]
    public partial class EntityDescriptorIDPSSODescriptorSingleSignOnService
    {
        [XmlAttribute]
        public string Binding { get; set; }

        [XmlAttribute]
        public string Location { get; set; }
    }
}
