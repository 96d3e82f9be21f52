/*
 * Data conversion states stored as a byte; the EnumMember values make data contract serialization
 * write each member as its text name.
 */
using System.Runtime.Serialization;

namespace SaaS.WebUI.ServiceAPI
{
    [DataContract]
    public enum DataConversionState : byte
    {
        [EnumMember(Value = "Pending")]
        Pending,
        [EnumMember(Value = "Processing")]
        Processing,
        [EnumMember(Value = "Failed")]
        Failed,
        [EnumMember(Value = "Finished")]
        Finished
    }
}
