/*
 * Writes SSO log entries to the persistent SSO error log. An entry that is a TenantLogEntry is
 * logged under its tenant, and any other entry under "SystemLog". The action and details are
 * joined into one HTML-encoded message. Info and Debug go to the debug channel, and every other
 * severity goes to the error channel together with the exception.
 */
using HEAT.Legacy.Authentication.Sso.Base;
using JetBrains.Annotations;
using LanguageResource = ServiceManager.Authentication.Localization.S;
using Severity = Uno.Authentication.Logging.Severity;
using DataLayer.Extensions;

namespace HEAT.Legacy.Authentication.Sso.Logging
{
    public class SsoErrorLogImpl : ISsoLogger
    {
        public void Log(SsoLogEntry logEntry)
        {
            string tenantName = "SystemLog";

            if (logEntry is TenantLogEntry entry) { 
                tenantName = entry.TenantId;
            }

            string details = GetResultingFormatMessage(logEntry.Action, logEntry.Details).EncodeHtml();

            switch (logEntry.Severity)
            {
                case Severity.Info:
                case Severity.Debug:
                    DataLayer.Security.Sso.SsoErrorLog.LogDebug(tenantName, details);
                    break;
                default:
                    DataLayer.Security.Sso.SsoErrorLog.Error(tenantName, details, logEntry.Exception);
                    break;
            }
        }

        private static string GetResultingFormatMessage(string action, string detailFormat)
        {
            // For example, the action "Decrypt assertion" with the details "Failed" yields
            // "Decrypt assertion. Failed.".
            return $"{action}. {detailFormat}.";
        }
    }
}
