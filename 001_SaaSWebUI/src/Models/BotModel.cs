/*
 * Holds bot settings exchanged as JSON; each JsonProperty attribute fixes the camelCase key, so
 * renaming a C# property leaves the JSON format unchanged.
 */
namespace SaaS.WebUI.Models
{
    public class BotModel
    {
        [Newtonsoft.Json.JsonProperty("appId")]
        public string AppId { get; set; }

        [Newtonsoft.Json.JsonProperty("appPassword")]
        public string AppPassword { get; set; }

        /// <summary>
        /// These three flags are independent booleans; a key missing from the JSON leaves the flag
        /// false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("allowUserOnlyWithEmployeeEmailId")]
        public bool AllowUserOnlyWithEmployeeEmailId { get; set; }

        [Newtonsoft.Json.JsonProperty("matchTeamsUserEmailIdWithEmployeeAccount")]
        public bool MatchTeamsUserEmailIdWithEmployeeAccount { get; set; }

        [Newtonsoft.Json.JsonProperty("allowUserOnlyWithOrgEmailDomainNames")]
        public bool AllowUserOnlyWithOrgEmailDomainNames { get; set; }

        [Newtonsoft.Json.JsonProperty("defaultAccountForNewIncident")]
        public string DefaultAccountForNewIncident { get; set; }

        /// <summary>
        /// A missing key leaves this at 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("numberOfTicketsToDisplay")]
        public int NumberOfTicketsToDisplay { get; set; }
    }
}
