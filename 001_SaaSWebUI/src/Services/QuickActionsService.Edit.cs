/*
 * Overload that calls the four-argument GetQuickActionsListForEdit, passing false and null as its
 * last two arguments.
 */
using System.Collections.Generic;
using SaaS.WebUI.Action;

namespace SaaS.WebUI.Services
{
	public partial class QuickActionsService
	{
		public List<ActionListItem> GetQuickActionsListForEdit(string sTableRef, string showmode)
		{
			return GetQuickActionsListForEdit(sTableRef, showmode, false, null);
		}
	}
}
