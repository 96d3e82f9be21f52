/*
 * Holds one SSO diagnostic log line: the action, its detail text, the kind of detail, a severity
 * string and the UTC time it was recorded.
 */
using JetBrains.Annotations;
using System;

namespace HEAT.Legacy.Authentication.Sso.Logging
{
    public class ClientSsoLogItem
    {
        public string Action { get; set; }

        public string Details { get; set; }

        public ClientLogDetailType DetailType { get; set; }
        public string Severity { get; set; }

        public DateTime UtcLogTime { get; set; }
        
        /// <summary>
        /// Copies all five properties into a new instance; the strings are shared references, which
        /// do not change because strings are immutable.
        /// </summary>
        public ClientSsoLogItem Clone()
        {
            return new ClientSsoLogItem()
            {
                Action = this.Action,
                Details = this.Details,
                DetailType = DetailType,
                Severity = this.Severity,
                UtcLogTime = UtcLogTime,
            };
        }
    }
}
