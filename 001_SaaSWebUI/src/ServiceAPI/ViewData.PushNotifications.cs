/*
 * Serves link field data for a workspace, and sets or clears the push token on a user's mobile
 * device registration. The unregister calls find the session and then go through Unregister, which
 * logs failures and rethrows them. All SQL goes through RunPushSql, which binds only the
 * parameters that each statement names.
 */
using System;
using SaaS.Mobile.Model.ServiceProxies;
using BusinessObject = SaaS.Mobile.Model.Models.BusinessObject;

namespace SaaS.WebUI.ServiceAPI
{
	public partial class ViewData
	{
		/// <summary>
		/// Builds a record from just the object ID and table ref, with no fields, and passes it to
		/// GetLinkFieldData2.
		/// </summary>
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
			// The cookie session is tried first, and the session token in the request body is the
			// fallback.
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

		/// <summary>
		/// A ThreadAbortException is rethrown without logging, while any other exception is logged
		/// with the session and then rethrown. Success returns an empty object.
		/// </summary>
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

		// the push token of a device is kept on the user's mobile device registration, whose device ID is encrypted by the
		// tenant (as RestAPI MobileDeviceController keeps and looks it up)
		private static void UpdateDevicePushNotificationToken(MobileDeviceInformation deviceInfo, SessionContext sessionContext)
		{
			string deviceId = new RestAPI.Helpers.CentralConfigHelper().EncryptData(deviceInfo.DeviceId, sessionContext.ApplicationID());
			using (var connection = new DataLayer.Connection(sessionContext))
			{
				// The update matches on the device ID alone. Only when it changes no row is a new
				// registration inserted, with a new 32-character uppercase RecId and the RecId of
				// the Profile row with that login, or null when no profile matches.
				if (RunPushSql(connection, "update dallelix_MobileDeviceRegistration set dallelix_NotificationToken = @token, LastModBy = @login, LastModDateTime = getutcdate() where dallelix_DeviceId = @device",
					deviceInfo.DeviceNotificationToken, sessionContext.LoginID(), deviceId) == 0)
				{
					RunPushSql(connection, "insert into dallelix_MobileDeviceRegistration (RecId, CreatedBy, CreatedDateTime, LastModBy, LastModDateTime, dallelix_DeviceId, dallelix_EmpID, dallelix_EmpLink, dallelix_NotificationToken)"
						+ " select @recId, @login, getutcdate(), @login, getutcdate(), @device, @login, (select RecId from Profile where LoginID = @login), @token",
						deviceInfo.DeviceNotificationToken, sessionContext.LoginID(), deviceId, Guid.NewGuid().ToString("N").ToUpperInvariant());
				}
			}
		}

		private static void RemoveDevicePushNotificationToken(string deviceId, SessionContext sessionContext)
		{
			using (var connection = new DataLayer.Connection(sessionContext))
			{
				// Clearing needs both the device and the login to match, so a registration held
				// under another login is left unchanged.
				RunPushSql(connection, "update dallelix_MobileDeviceRegistration set dallelix_NotificationToken = null, LastModBy = @login, LastModDateTime = getutcdate() where dallelix_DeviceId = @device and dallelix_EmpID = @login",
					null, sessionContext.LoginID(), new RestAPI.Helpers.CentralConfigHelper().EncryptData(deviceId, sessionContext.ApplicationID()));
			}
		}

		private static int RunPushSql(DataLayer.Connection connection, string sql, string token, string login, string device, string recId = null)
		{
			using (var command = connection.CreateCommand())
			{
				command.CommandText = sql;
				// Each name is bound only if the SQL contains it, so "@recId" is added just for
				// the insert; a null value is sent as DBNull.
				foreach (var p in new[] { new[] { "@token", token }, new[] { "@login", login }, new[] { "@device", device }, new[] { "@recId", recId } })
				{
					if (!sql.Contains(p[0]))
						continue;
					var parameter = command.CreateParameter();
					parameter.ParameterName = p[0];
					parameter.DbType = System.Data.DbType.String;
					parameter.Value = (object)p[1] ?? DBNull.Value;
					command.Parameters.Add(parameter);
				}
				connection.Open();
				// Returns the affected row count, which tells the caller of the update whether a
				// row already existed.
				return command.ExecuteNonQuery();
			}
		}
	}
}
