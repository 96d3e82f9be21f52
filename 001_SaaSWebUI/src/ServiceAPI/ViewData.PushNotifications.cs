using System;
using SaaS.Mobile.Model.ServiceProxies;
using BusinessObject = SaaS.Mobile.Model.Models.BusinessObject;

namespace SaaS.WebUI.ServiceAPI
{
	public partial class ViewData
	{
		public WorkspaceDataResult GetLinkFieldData(string tableRef, string objectId, string linkFieldRef, string fieldValue, string displayField, string gridName, long lastWorkspaceMetaSyncDateTicks)
		{
			var businessObject = new BusinessObject
			{
				RecId = objectId,
				TableRef = tableRef,
				Fields = new SaaS.Mobile.Model.Models.Field[0]
			};
			return GetLinkFieldData2(tableRef, linkFieldRef, fieldValue, displayField, gridName, lastWorkspaceMetaSyncDateTicks, businessObject);
		}

		public object UnregisterPushNotificationsJson(MobileDeviceUnregister deviceInfo)
		{
			var sessionContext = GetContextFromCookie();
			if (sessionContext == null)
			{
				sessionContext = GetContextFromSessionToken(deviceInfo.SessionToken);
			}
			return Unregister(deviceInfo.DeviceId, sessionContext);
		}

		public object UnregisterPushNotifications(string deviceId)
		{
			return Unregister(deviceId, ValidateCookieAndGetContext());
		}

		private object Unregister(string deviceId, SessionContext sessionContext)
		{
			try
			{
				RemoveDevicePushNotificationToken(deviceId, sessionContext);
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (Exception ex)
			{
				Mobile.MobileUtils.LogServiceException(ex, sessionContext);
				throw;
			}
			return new object();
		}

		private static void UpdateDevicePushNotificationToken(MobileDeviceInformation deviceInfo, SessionContext sessionContext)
		{
			throw new NotImplementedException();
		}

		private static void RemoveDevicePushNotificationToken(string deviceId, SessionContext sessionContext)
		{
			throw new NotImplementedException();
		}
	}
}
