/*
 * Gathers what the web client needs about the current session and signs farm administrators in.
 * GetUserDataInternal copies session facts into a UserData object. It returns an empty one for a
 * null session, and fills the role list and user object fields only when a role is active.
 * AuthenticateFRSAdmin lets the configuration service check the credentials for the tenant taken
 * from the request URL. On success it adds a sign-in cookie carrying the returned session key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CentralConfig.Contract;
using DataLayer;
using DataLayer.Security;
using HEAT.WebUI.Security.Session;
using SaaS.Shared;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Context;
using SaaS.WebUI.Management;
using ServiceManager.Service.Common;

namespace SaaS.WebUI.Services
{
	public static partial class SessionController
	{
		public static UserData GetUserDataInternal(SessionContext sessionContext, string appPath, HttpContext httpContext = null)
		{
			var data = new UserData();
			if (sessionContext == null)
			{
				return data;
			}

			// AppName falls back to an empty string, while ConnectionName keeps a null application
			// id.
			data.AppName = sessionContext.ApplicationID() ?? "";
			data.ConnectionName = sessionContext.ApplicationID();
			data.SessionKey = sessionContext.SessionKey();
			data.Authorized = !string.IsNullOrEmpty(sessionContext.LoginID());
			data.UserName = sessionContext.LoginID();
			data.ActiveRole = sessionContext.CurrentRole();
			data.RoleAssigned = !string.IsNullOrEmpty(data.ActiveRole);
			data.TimezoneName = sessionContext.TimezoneName();
			data.IsSuperAdmin = AppDesignCtrl.IsSuperAdmin(sessionContext);
			// Each perk is a bit flag, so the test is a bitwise AND against None.
			data.IsBRADALINAdmin = (sessionContext.SessionPerks() & DataLayer.SessionPerks.BradalinAdministrator) != DataLayer.SessionPerks.None;
			data.IsFRSAdmin = (sessionContext.SessionPerks() & DataLayer.SessionPerks.ChangeLogBrowsing) != DataLayer.SessionPerks.None;
			data.BuildVersion = ManagementUtils.GetBuildVersion();

			if (data.RoleAssigned)
			{
				data.userRoleList = Authorization.GetCurrentUserRolewithURL(sessionContext);
				data.HasMultipleRoles = data.userRoleList != null && data.userRoleList.Count > 1;
				// The display name is set only when the active role appears in the returned list.
				var selectedRole = data.userRoleList?.Find(r => r.Name == data.ActiveRole);
				if (selectedRole != null)
				{
					data.ActiveRoleDisplayName = S._S(selectedRole.DisplayName);
				}

				data.ObjectFields = new SerializableDictionary<string, object>();
				// Null field values are dropped. Date and Time values are stored as their string
				// form and all others as they are.
				foreach (var item in Authorization.GetAllFieldsOfCurrentUserObject(sessionContext).Where(r => r.Value != null))
				{
					data.ObjectFields.Add(item.Key, item.Value is Date || item.Value is Time ? item.Value.ToString() : item.Value);
				}
			}

			return data;
		}

		/// <summary>
		/// Signs a farm administrator in to the request's tenant through the configuration service; the session it opens
		/// becomes the sign-in cookie.
		/// </summary>
		public static bool AuthenticateFRSAdmin(string email, string password, HttpContext httpContext, List<System.Web.HttpCookie> sendCookies, string appPath)
		{
			// Empty input is refused before the configuration service is called.
			if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
			{
				return false;
			}

			string tenantId = ManagementInstance.GetId(httpContext?.Request.Url);
			TenantDbAuth auth = ServiceFactory.GetService<IConfigServiceAPI>().AuthenticateFRSAdmin(email, password, tenantId, ManagementUtils.GetBuildVersion());
			// Success needs all three: a result, a Success status and a non-empty session key.
			if (auth == null || auth.AuthenticationStatus != AuthenticationStatus.Success || string.IsNullOrEmpty(auth.SessionKey))
			{
				return false;
			}

			// With no cookie list the method still returns true but adds no cookie.
			if (sendCookies != null)
			{
				// in place of the empty sign-in cookie that the request's start put there
				AddHttpCookies(sendCookies, new List<DataLayer.HttpCookie> { HEAT.ServiceHelpers.Security.SecurityHelper.CreateSidCookie(auth.SessionKey, appPath) });
			}

			return true;
		}
	}
}
