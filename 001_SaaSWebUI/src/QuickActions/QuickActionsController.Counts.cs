/*
 * Counts the non-internal quick actions that have a table ref, grouped by table ref
 * case-insensitively and ordered by it, as objects with TableRef and Count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.QuickActions
{
	public static partial class QuickActionsController
	{
		public static IEnumerable<object> GetCountedQuickActions(ISessionContext context)
		{
			return Meta.Readonly.GetAll<IQuickActionMetaData>(context)
				.Where(a => !a.IsInternal && !string.IsNullOrEmpty(a.TableRef))
				.GroupBy(a => a.TableRef, StringComparer.OrdinalIgnoreCase)
				.OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
				.Select(g => (object)new { TableRef = g.Key, Count = g.Count() })
				.ToList();
		}
	}
}
