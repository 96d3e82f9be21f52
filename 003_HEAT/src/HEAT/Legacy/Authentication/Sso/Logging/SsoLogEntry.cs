/*
 * One SSO log record: an action, its details and their kind, an optional exception, and a severity
 * from Uno.Authentication.Logging.
 */
using System;
using Severity = Uno.Authentication.Logging.Severity;

namespace HEAT.Legacy.Authentication.Sso.Logging
{
    public class SsoLogEntry
    {
        public string Action { get; set; }

        public string Details { get; set; }

        public ClientLogDetailType DetailType { get; set; }

        public Exception Exception { get; set; }

        public Severity Severity { get; set; }
    }
}
