/*
 * Decorator that stamps the current TenantId onto log entries before passing them to the inner
 * logger.
 */
using System;

namespace HEAT.Legacy.Authentication.Sso.Logging
{
    public class SsoTenantLogger : ISsoLogger
    {
        public SsoTenantLogger(ISsoLogger innerLogger)
        {
            InnerLogger = innerLogger ?? throw new ArgumentNullException(nameof(innerLogger));
        }

        public ISsoLogger InnerLogger { get; private set; }

        public string TenantId { get; set; }

        public void Log(SsoLogEntry logEntry)
        {
            if (logEntry == null)
            {
                return;
            }

            // Entries that are already TenantLogEntry objects pass through unchanged, and when no
            // tenant is set the original entry is forwarded as it is.
            if (!(logEntry is TenantLogEntry) && !string.IsNullOrEmpty(TenantId))
            {
                logEntry = new TenantLogEntry(logEntry, TenantId);
            }

            InnerLogger.Log(logEntry);
        }
    }
}
