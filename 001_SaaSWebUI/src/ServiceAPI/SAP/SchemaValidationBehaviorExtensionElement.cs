/*
 * Defines a WCF configuration element that exposes optional validateRequest and validateReply
 * attributes, both defaulting to false. It builds a SAPAuthenticationBehavior from them when the
 * configured endpoint behavior is created.
 */
using System.Configuration;
using System.ServiceModel.Configuration;

namespace SaaS.WebUI.ServiceAPI.SAP
{
    public class SchemaValidationBehaviorExtensionElement : BehaviorExtensionElement
    {
        /// <summary>
        /// When the attribute is omitted, the stored default makes the getter return false.
        /// </summary>
        [ConfigurationProperty("validateRequest", DefaultValue = false, IsRequired = false)]
        public bool ValidateRequest
        {
            get { return (bool)base["validateRequest"]; }
            set { base["validateRequest"] = value; }
        }

        [ConfigurationProperty("validateReply", DefaultValue = false, IsRequired = false)]
        public bool ValidateReply
        {
            get { return (bool)base["validateReply"]; }
            set { base["validateReply"] = value; }
        }


        /// <summary>
        /// Tells the WCF configuration system which behavior type this element produces.
        /// </summary>
        public override System.Type BehaviorType
        {
            get { return typeof(SAPAuthenticationBehavior); }
        }

        /// <summary>
        /// A new behavior is created from the current attribute values each time WCF asks for one.
        /// </summary>
        protected override object CreateBehavior()
        {
            return new SAPAuthenticationBehavior(this.ValidateRequest, this.ValidateReply);
        }
    }
}
