/*
 * A data contract for one role: its internal name plus a display name.
 */
using System.Runtime.Serialization;

namespace SaaS.WebUI.Extensions
{
    [DataContract]
    public class Role
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string DisplayName { get; set; }
    }
}
