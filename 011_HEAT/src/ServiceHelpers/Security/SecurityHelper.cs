/*
 * Reads and creates the session-id cookie named by ContextConst.SidCookie.
 */
using System;
using DataLayer;
using Microsoft.AspNetCore.Http;
using SaaS.WebUI;
using HttpCookie = DataLayer.HttpCookie;

namespace HEAT.ServiceHelpers.Security
{
	public static class SecurityHelper
	{
		public static HttpCookie GetSidCookie(this HttpContext context)
		{
			var cookies = context?.Request?.Cookies;
			if (cookies == null)
			{
				return null;
			}

			var cookie = CookieController.GetCookie(cookies, ContextConst.SidCookie);
			// A cookie present but empty counts as absent, so a cookie created from a null session
			// key is never returned.
			return string.IsNullOrEmpty(cookie?.Value) ? null : cookie;
		}

		public static HttpCookie CreateSidCookie(string sessionKey, string appPath, DateTime? expires = null)
		{
			var cookie = CookieController.CreateCookie(ContextConst.SidCookie, sessionKey ?? string.Empty, appPath, expires);
			// HttpOnly keeps the cookie from client-side script.
			cookie.HttpOnly = true;

			return cookie;
		}
	}
}
