/*
 * One SSO log record: action, detail text and its type, an optional exception, and a severity.
 */
using System;
using HEAT.Legacy.Authentication.Sso.Logging;

namespace Uno.Authentication.Logging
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
