/*
 * Re-exposes five values of DataLayer.SessionPerks as constants nested in SessionController, so
 * they can be named as SessionController.SessionPerks; each equals its DataLayer counterpart.
 */
namespace SaaS.WebUI.Services
{
	public static partial class SessionController
	{
		public static class SessionPerks
		{
			public const DataLayer.SessionPerks None = DataLayer.SessionPerks.None;
			public const DataLayer.SessionPerks Administrator = DataLayer.SessionPerks.Administrator;
			public const DataLayer.SessionPerks SuperAdmin = DataLayer.SessionPerks.SuperAdmin;
			public const DataLayer.SessionPerks ChangeLogBrowsing = DataLayer.SessionPerks.ChangeLogBrowsing;
			public const DataLayer.SessionPerks FrsAdmin = DataLayer.SessionPerks.FrsAdmin;
		}
	}
}
