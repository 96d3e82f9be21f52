/*
 * Reads forms, grids, searches, view parts, validation lists and group members from the read-only
 * metadata registry and shapes them into rows or anonymous objects for the admin UI. Table refs
 * are matched without regard to case and results are sorted by name ignoring case. Several queries
 * share MatchesKey for an optional name prefix, and IsMobileGrid treats a grid as mobile when its
 * Perspective is "Mobile". Detail rows carry the modified time in round-trip "o" format and end
 * with a thumbnail entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.AdminUI.Controllers
{
	public static partial class BusinessObjectCtrl
	{
		private const string MobilePerspective = "Mobile";

		/// <summary>
		/// A null list of refs yields an empty set and so no rows. With getDetails each row has
		/// seven columns; otherwise it has name and display name.
		/// </summary>
		public static IEnumerable<string[]> GetObjectForms(IEnumerable<string> tableRefs, bool getDetails, string key, bool isMobile, ISessionContext context)
		{
			var refs = new HashSet<string>(tableRefs ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
			return Meta.Readonly.GetAll<IFormMetaData>(context)
				.Where(f => refs.Contains(f.TableRef) && f.IsMobile == isMobile && MatchesKey(f.Name, key))
				.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
				.Select(f => getDetails
					? new[] { f.Name, f.DisplayName, f.Description, f.TableRef, f.ModifiedBy, f.LastModified.ToString("o"), GetThumbInfo("form", f.TableRef, f.Name) }
					: new[] { f.Name, f.DisplayName })
				.ToList();
		}

		public static IEnumerable<string[]> GetObjectGrids(string tableRef, bool getDetails, string key, bool isMobile, ISessionContext context)
		{
			return Meta.Readonly.GetAll<IGridMetaData>(context)
				.Where(g => string.Equals(g.TableRef, tableRef, StringComparison.OrdinalIgnoreCase) && IsMobileGrid(g) == isMobile && MatchesKey(g.Name, key))
				.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
				.Select(g => getDetails
					? new[] { g.Name, g.DisplayName, g.Description, g.TableRef, g.ModifiedBy, g.LastModified.ToString("o"), GetThumbInfo("grid", g.TableRef, g.Name) }
					: new[] { g.Name, g.DisplayName })
				.ToList();
		}

		/// <summary>
		/// Lists desktop and mobile forms together, with IsMobile in each item, whereas the grid
		/// list filters on the mobile flag.
		/// </summary>
		public static List<object> GetObjectFormsList(string tableRef, ISessionContext context)
		{
			return Meta.Readonly.GetAll<IFormMetaData>(context)
				.Where(f => string.Equals(f.TableRef, tableRef, StringComparison.OrdinalIgnoreCase))
				.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
				.Select(f => (object)new
				{
					name = f.Name,
					displayName = f.DisplayName,
					description = f.Description,
					isMobile = f.IsMobile,
					isBradalinOwned = f.IsBradalinOwned,
					modifiedBy = f.ModifiedBy,
					lastModified = f.LastModified
				})
				.ToList();
		}

		public static List<object> GetObjectGridsList(string tableRef, bool isMobile, ISessionContext context)
		{
			return Meta.Readonly.GetAll<IGridMetaData>(context)
				.Where(g => string.Equals(g.TableRef, tableRef, StringComparison.OrdinalIgnoreCase) && IsMobileGrid(g) == isMobile)
				.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
				.Select(g => (object)new
				{
					name = g.Name,
					displayName = g.DisplayName,
					description = g.Description,
					isBradalinOwned = g.IsBradalinOwned,
					modifiedBy = g.ModifiedBy,
					lastModified = g.LastModified
				})
				.ToList();
		}

		public static IEnumerable<string[]> GetObjectSearches(string tableRef, ISessionContext context)
		{
			return Meta.Readonly.GetAll<ISearchMetaData>(context)
				.Where(s => string.Equals(s.ObjectId, tableRef, StringComparison.OrdinalIgnoreCase))
				.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
				.Select(s => new[] { s.Id, s.Name })
				.ToList();
		}

		public static IEnumerable<string[]> GetViewPartsList(string viewRef, ISessionContext context)
		{
			return Meta.Readonly.GetAll<IViewPartMetaData>(context)
				.Where(p => string.Equals(p.ViewRef, viewRef, StringComparison.OrdinalIgnoreCase))
				.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
				.Select(p => new[] { p.Name, p.TableRef })
				.ToList();
		}

		private static bool IsMobileGrid(IGridMetaData grid)
		{
			return string.Equals(grid.Perspective, MobilePerspective, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// A null or empty key matches every name. Otherwise the name must start with the key,
		/// ignoring case, so "inc" matches "Incident"; a null name never matches.
		/// </summary>
		private static bool MatchesKey(string name, string key)
		{
			return string.IsNullOrEmpty(key) || (name != null && name.StartsWith(key, StringComparison.OrdinalIgnoreCase));
		}
			/// <summary>
			/// Only the second column of each row is compared with the query. Rows with fewer than
			/// two entries never match a non-empty query.
			/// </summary>
			public static IEnumerable<string[]> GetExtensibleObjects(string query, ISessionContext context)
		{
			return AppDesignCtrl.GetExtensibleBusinessObjects(context)
				.Where(row => string.IsNullOrEmpty(query) || row.Skip(1).Take(1).Any(name => name != null && name.StartsWith(query, StringComparison.OrdinalIgnoreCase)))
				.ToList();
		}

		/// <summary>
		/// Returns no rows when the table is missing or is not a group base. Each row is the
		/// member's table ref plus either its display name, when displayColumn is "DisplayName" in
		/// any case, or its designer name. Rows are sorted by that second value.
		/// </summary>
		public static IEnumerable<string[]> GetMembers(string baseTableRef, string displayColumn, ISessionContext context)
		{
			var table = Meta.Readonly.Get<ITableMetaData>(baseTableRef, context);
			if (table == null || !table.IsGroupBase())
			{
				return new List<string[]>();
			}

			bool useDisplayName = string.Equals(displayColumn, "DisplayName", StringComparison.OrdinalIgnoreCase);
			return table.GetDerivedTypes(context)
				.Select(m => new[] { m.TableRef, useDisplayName ? m.DisplayName : m.DesignerName })
				.OrderBy(m => m[1], StringComparer.OrdinalIgnoreCase)
				.ToList();
		}

		/// <summary>
		/// Detail rows add the display name and description after the RecId and name.
		/// </summary>
		public static IEnumerable<string[]> GetValidationLists(string tableRef, bool getDetails, ISessionContext context)
		{
			return Meta.Readonly.GetAll<IValidationListDefinition>(context)
				.Where(v => string.Equals(v.TableRef, tableRef, StringComparison.OrdinalIgnoreCase))
				.OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
				.Select(v => getDetails
					? new[] { v.RecId, v.Name, v.DisplayName, v.Description }
					: new[] { v.RecId, v.Name })
				.ToList();
		}

		/// <summary>
		/// Delegates to the address-book object list, passing only the session context.
		/// </summary>
		public static IEnumerable<object> GetAddressBookMeta(string formId, string controlId, ISessionContext context, string tableRef = null)
		{
			return GetBusinessObjectListForAdressBook(context);
		}
	}
}
