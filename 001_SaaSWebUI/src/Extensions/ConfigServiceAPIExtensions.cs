/*
 * Exposes attachment-configuration lookups as extension methods on a tenant application id string,
 * both delegating to AttachsHelper. One passes through whatever the helper returns, and the other
 * turns a missing configuration into a UserInterfaceException.
 */
using HEAT.ServiceHelpers.Attachment;
using DataLayer;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.Translations;

namespace SaaS.WebUI.Extensions
{
    /// <summary>
    /// Provides extension methods for ConfigServiceAPI
    /// </summary>
    public static class ConfigServiceAPIExtensions
    {
        /// <summary>
        /// May return null when the tenant has no configuration. Callers that need a value should
        /// use GetDLAttachmentsConfiguration.
        /// </summary>
        public static AttachmentsConfiguration GetAttachmentsConfiguration(this string applicationId)
        {
            return AttachsHelper.GetAttachmentsConfiguration(applicationId);
        }

        public static AttachmentsConfiguration GetDLAttachmentsConfiguration(this string applicationId)
        {
            var attachmentsConfiguration = AttachsHelper.GetAttachmentsConfiguration(applicationId);

            if (attachmentsConfiguration == null)
            {
                // The application id fills placeholder {0} of the message.
                throw new UserInterfaceException(S._E("Unable to find attachment configuration for tenant {0}.", new object[] { applicationId }));
            }

            return attachmentsConfiguration;
        }
    }
}
