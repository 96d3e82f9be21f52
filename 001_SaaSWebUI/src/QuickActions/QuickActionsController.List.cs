using System;
using System.Collections.Generic;
using DataLayer;
using SaaS.WebUI.Action;

namespace SaaS.WebUI.QuickActions
{
	public static partial class QuickActionsController
	{
		public static List<ActionListItem> GetQuickActionsList(string tableRef, string showMode, bool isWorkspace, string OwnerId, bool showHidden, bool forEdit, ISessionContext context, string actionId = "", string[] keywords = null)
		{
			throw new NotImplementedException();
		}
	}
}
