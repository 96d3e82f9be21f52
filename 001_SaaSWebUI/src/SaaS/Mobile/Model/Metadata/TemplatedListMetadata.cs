/*
 * Describes a list UI that shows the listed fields through a template picked by name, serialized
 * as a data contract.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SaaS.Mobile.Model.Metadata {
    [DataContract]
    [System.Serializable]
    public class TemplatedListMetadata : ListUIMetadata {
        [DataMember]
        public List<string> Fields { get; set; }
        [DataMember]
        public string TemplateName { get; set; }
    }
}
