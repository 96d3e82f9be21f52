/*
 * Reports a tenant's database revision beside the expected one, under JSON keys that contain
 * spaces.
 */
namespace SaaS.WebUI.Models
{
    public class VersionInfoModel
    {
        [Newtonsoft.Json.JsonProperty("Tenant ID")]
        public string TenantId { get; set; }

        /// <summary>
        /// Nullable, so an unknown revision serializes as null.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("DB revision")]
        public int? DBRevision { get; set; }

        [Newtonsoft.Json.JsonProperty("Expected DB revision")]
        public int ExpectedDBRevision { get; set; }
    }
}
