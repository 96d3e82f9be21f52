/*
 * Serializable record of sign-in details: login, application id, an untyped application list, and
 * Windows, by-path and anonymous flags.
 */
using System;
using System.Collections;

namespace SaaS.WebUI
{
	[Serializable]
	public class LoginInfo
	{
		public string Login { get; set; }

		public string ApplicationId { get; set; }

		public ArrayList Applications { get; set; }

		public bool Windows { get; set; }

		public bool ByPath { get; set; }

		public bool IsAnonimous { get; set; }

		public string AnonymousLogin { get; set; }
	}
}
