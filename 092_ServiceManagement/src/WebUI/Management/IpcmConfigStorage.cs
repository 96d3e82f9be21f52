/*
 * Reads the farm's IPCM settings from appSettings and tells whether the current user has an IPCM
 * login.
 */
using System;
using System.Configuration;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Security;

namespace ServiceManagement.WebUI.Management
{
	public static class IpcmConfigStorage
	{
		/// <summary>
		/// Name of the user's additional value that holds the IPCM login id.
		/// </summary>
		private const string IpcmLoginIdField = "IPCMLoginID";

		// The IPCM (HEAT Voice) telephony server of the farm, as web.config's IPCM.* settings name it; null when none is configured.
		public static TenantIPCMConfig GetConfig(string applicationId)
		{
			var settings = ConfigurationManager.AppSettings;
			// IPCM.Url alone decides whether a config exists; the other keys are copied as they
			// are, and a missing one stays null.
			if (string.IsNullOrEmpty(settings["IPCM.Url"]))
			{
				return null;
			}

			return new TenantIPCMConfig
			{
				Url = settings["IPCM.Url"],
				LoginID = settings["IPCM.LoginID"],
				Password = settings["IPCM.Password"],
				Click2TalkApp = settings["IPCM.Click2TalkApp"],
				Click2TalkAppAfterHours = settings["IPCM.Click2TalkAppAfterHours"],
				HOP = settings["IPCM.HOP"],
				MessageServerHost = settings["IPCM.MessageServerHost"],
				MessageServerPort = settings["IPCM.MessageServerPort"]
			};
		}

		public static bool IsUserIPCMEnabled(ISessionContext sessionContext, out string ipcmLoginId)
		{
			// Enabled means a non-empty login id; the out value is set either way and may be null
			// or empty.
			ipcmLoginId = Authorization.GetCurrentUserAdditionalValue(sessionContext, IpcmLoginIdField);
			return !string.IsNullOrEmpty(ipcmLoginId);
		}
	}
}
