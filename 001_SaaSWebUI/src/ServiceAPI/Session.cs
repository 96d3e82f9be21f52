/*
 * Defines the Session resource, an entity whose one key property is a string session key, as
 * returned by the Logon and SetRole operations. The static constructor builds its resource type
 * and set once, and ObjectData adds these shared instances to each tenant's metadata.
 */
using System.Data.Services;
using System.Data.Services.Common;
using System.Data.Services.Providers;
using System.Runtime.Serialization;
using System.ServiceModel.Activation;
using System.Web.Services;

using ServiceManager.Logging;

namespace SaaS.WebUI.ServiceAPI
{
    /// <summary>
    /// This is the Session resource. It exposes its single property, Session Key.
    /// </summary>
    [DataContract(Namespace = "")]
    public class Session : ObjectDSPResource<Session>
    {
        internal const string ResourceName = "Session";
        internal const string SessionKeyPropertyName = "SessionKey";
        internal static readonly ResourceSet ResourceSet;
        internal static readonly ResourceType ResourceType;
        
        private ServiceManager.Logging.LogAccess _logAccess = new ServiceManager.Logging.LogAccess();        

        /// <summary>
        /// Runs before the first instance is made, so the base constructor always receives a built
        /// type. CanReflectOnInstanceType is false, so property values are not read by reflecting
        /// over this class.
        /// </summary>
        static Session()
        {
            Session.ResourceType = new ResourceType(
                instanceType: typeof(Session),
                resourceTypeKind: ResourceTypeKind.EntityType,
                baseType: null,
                namespaceName: ObjectData.StaticContainerNamespace,
                name: Session.ResourceName,
                isAbstract: false)
            {
                CanReflectOnInstanceType = false,
                CustomState = new ResourceTypeAnnotation() 
            };

            Session.ResourceType.AddProperty(new ResourceProperty(
                name: Session.SessionKeyPropertyName,
                kind: ResourcePropertyKind.Primitive | ResourcePropertyKind.Key,
                propertyResourceType: ResourceType.GetPrimitiveResourceType(typeof(string))));

            Session.ResourceSet = new ResourceSet(
                name: Session.ResourceName,
                elementType: Session.ResourceType);
            
            // The annotation ties the type back to its set. It is assigned only after both exist,
            // because the set was already built from the type.
            Session.ResourceType.GetAnnotation().ResourceSet = Session.ResourceSet;            
        }

        public Session() : base(Session.ResourceType)            
        {
        }

        /// <summary>
        /// Getter and Setter for the Session's Session Key property.
        /// </summary>
        [DataMember]
        public string SessionKey
        {
            get
            {
                // Values are stored by property name in the base resource, so the getter reads
                // back the same SessionKey entry that the setter writes.
                return (string)this.GetValue(Session.SessionKeyPropertyName);
            }
            set
            {
                this.SetValue(Session.SessionKeyPropertyName, value);
            }
        }
    }
}
