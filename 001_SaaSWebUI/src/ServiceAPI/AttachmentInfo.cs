/*
 * Data contract that pairs an attachment file name with an object record id.
 */
using System.Runtime.Serialization;

namespace SaaS.WebUI.ServiceAPI
{
    [DataContract]
    public class AttachmentInfo
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public string ObjectRecId { get; set; }
    }
}
