using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace HEAT.Legacy.Authentication.Sso.Saml.Metadata
{
    [Serializable]
    [GeneratedCode("xsd", "4.0.30319.33440")]
    [XmlType(AnonymousType=true)]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    public partial class EntityDescriptorIDPSSODescriptor
    {
        private EntityDescriptorIDPSSODescriptorKeyDescriptor[] keyDescriptorField;

        private EntityDescriptorIDPSSODescriptorArtifactResolutionService[] artifactResolutionServiceField;

        private EntityDescriptorIDPSSODescriptorSingleLogoutService[] singleLogoutServiceField =
            new EntityDescriptorIDPSSODescriptorSingleLogoutService[0];

        private EntityDescriptorIDPSSODescriptorNameIDFormat[] nameIDFormatField;

        private EntityDescriptorIDPSSODescriptorSingleSignOnService[] singleSignOnServiceField =
            new EntityDescriptorIDPSSODescriptorSingleSignOnService[0];

        private EntityDescriptorIDPSSODescriptorAttribute[] attributeField;

        private string protocolSupportEnumerationField;

        [XmlElement("KeyDescriptor", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public EntityDescriptorIDPSSODescriptorKeyDescriptor[] KeyDescriptor
        {
            get { return this.keyDescriptorField; }
            set { this.keyDescriptorField = value; }
        }

        [XmlElement("ArtifactResolutionService", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public EntityDescriptorIDPSSODescriptorArtifactResolutionService[] ArtifactResolutionService
        {
            get { return this.artifactResolutionServiceField; }
            set { this.artifactResolutionServiceField = value; }
        }

        [XmlElement("SingleLogoutService", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public EntityDescriptorIDPSSODescriptorSingleLogoutService[] SingleLogoutService
        {
            get { return this.singleLogoutServiceField; }
            set
            {
                if (value == null)
                    value = new EntityDescriptorIDPSSODescriptorSingleLogoutService[0];
                this.singleLogoutServiceField = value;
            }
        }

        [XmlElement("NameIDFormat", Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = true)]
        public EntityDescriptorIDPSSODescriptorNameIDFormat[] NameIDFormat
        {
            get { return this.nameIDFormatField; }
            set { this.nameIDFormatField = value; }
        }

        [XmlElement("SingleSignOnService", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public EntityDescriptorIDPSSODescriptorSingleSignOnService[] SingleSignOnService
        {
            get { return this.singleSignOnServiceField; }
            set
            {
                if (value == null)
                    value = new EntityDescriptorIDPSSODescriptorSingleSignOnService[0];
                this.singleSignOnServiceField = value;
            }
        }

        [XmlElement("Attribute", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public EntityDescriptorIDPSSODescriptorAttribute[] Attribute
        {
            get { return this.attributeField; }
            set { this.attributeField = value; }
        }

        
        [XmlAttribute()]
        public string protocolSupportEnumeration
        {
            get { return this.protocolSupportEnumerationField; }
            set { this.protocolSupportEnumerationField = value; }
        }
    }
}
