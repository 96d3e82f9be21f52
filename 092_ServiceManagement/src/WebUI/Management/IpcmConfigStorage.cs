using System;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Security;

namespace ServiceManagement.WebUI.Management
{
	public static class IpcmConfigStorage
	{
		private const string IpcmLoginIdField = "IPCMLoginID";

		public static TenantIPCMConfig GetConfig(string applicationId)
		{
			throw new NotImplementedException();
		}

		public static bool IsUserIPCMEnabled(ISessionContext sessionContext, out string ipcmLoginId)
		{
			ipcmLoginId = Authorization.GetCurrentUserAdditionalValue(sessionContext, IpcmLoginIdField);
			return !string.IsNullOrEmpty(ipcmLoginId);
		}
	}
}
