/*
 * Extends the list UI metadata with a serializable list of field reference names carried with the
 * list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
namespace SaaS.Mobile.Model.Metadata {
    [DataContract]
    [System.Serializable]
    public class AdditionalFieldsListMetadata : ListUIMetadata {
        [DataMember]
        public List<string> AdditionalFieldRefs { get; set; }
    }
}
