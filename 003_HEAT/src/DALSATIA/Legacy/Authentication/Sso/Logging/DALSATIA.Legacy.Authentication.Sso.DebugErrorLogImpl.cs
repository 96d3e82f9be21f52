/*
 * Collects SSO log entries in memory so a diagnostic run can read them back later as an array.
 * Each entry becomes one item with HTML-encoded action and details, and an entry that carries an
 * exception adds a second item.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using LanguageResource = ServiceManager.Authentication.Localization.S;
using DataLayer.Extensions;

namespace HEAT.Legacy.Authentication.Sso.Logging
{
    public class DebugErrorLogImpl : ISsoLogger
    {
        /// <summary>
        /// This list grows for the lifetime of the instance and nothing here clears it;
        /// List&lt;T&gt; is not synchronized, so concurrent Log calls on one instance are not
        /// coordinated.
        /// </summary>
        private List<ClientSsoLogItem> loggedItems = new List<ClientSsoLogItem>();
        public void Log(SsoLogEntry logEntry)
        {
            AddLogItem(logEntry.Severity.ToString(), logEntry.Exception, logEntry.Action,
                logEntry.Details, logEntry.DetailType);
        }

        private void AddLogItem(string severity, Exception ex, string action, string details, ClientLogDetailType detailType)
        {
            var item = new ClientSsoLogItem
            {
                Severity = severity,
                Action = action.EncodeHtml(),
                Details = details.EncodeHtml(),
                DetailType = detailType,
                UtcLogTime = DateTime.UtcNow
            };
            loggedItems.Add(item);

            // For an entry with an exception, the exception's full ToString text (type, message
            // and stack trace) goes into a separate item tagged Exception, so that entry yields
            // two items in order.
            if (ex != null)
            {
                var exItem = new ClientSsoLogItem()
                {
                    Severity = severity,
                    Action = action.EncodeHtml(),
                    Details = ex.ToString().EncodeHtml(),
                    DetailType = ClientLogDetailType.Exception,
                    UtcLogTime = DateTime.UtcNow
                };
                loggedItems.Add(exItem);
            }
        }

        public ClientSsoLogItem[] GetLoggedItems()
        {
            // Returns a copy, so later logging does not change an array already handed out.
            return loggedItems.ToArray();
        }

        public string TenantId { get; set; }
    }
}
