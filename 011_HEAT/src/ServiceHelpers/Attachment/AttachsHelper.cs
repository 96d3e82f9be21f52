/*
 * Builds the attachment settings for an application from its tenant configuration: save type and
 * save directory. An empty application id or a missing configuration gives null instead of
 * settings.
 */
using DataLayer;
using SaaS.WebUI.Management;

namespace HEAT.ServiceHelpers.Attachment
{
	public static class AttachsHelper
	{
		public static AttachmentsConfiguration GetAttachmentsConfiguration(string applicationId)
		{
			if (string.IsNullOrEmpty(applicationId))
			{
				return null;
			}

			var tenantConfig = ManagementInstance.GetConfiguration(applicationId);
			if (tenantConfig == null)
			{
				return null;
			}

			return new AttachmentsConfiguration
			{
				SaveType = tenantConfig.AttachmentSaveType,
				SaveDirectory = tenantConfig.AttachmentPath
			};
		}
	}
}
