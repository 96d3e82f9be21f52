/*
 * Forwards the published quick action lookup for a role, unchanged, to the data layer's controller
 * of the same name.
 */
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.QuickActions
{
	public static partial class QuickActionsController
	{
		public static IEnumerable<string> GetAllQuickActionsPublishedForRole(string roleName, ISessionContext sessionContext)
		{
			return global::DataLayer.QuickAction.QuickActionsController.GetAllQuickActionsPublishedForRole(roleName, sessionContext);
		}
	}
}
