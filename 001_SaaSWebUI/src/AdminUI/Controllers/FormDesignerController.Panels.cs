/*
 * Gathers the forms and grids tied to a business object and picks panels from them for the form
 * designer. FillInRelatedPanels collects the table ref, its group base table and the table part of
 * each relationship key. It then appends every form and grid on those tables to the caller's
 * lists. The commonly used and customized getters both go through SelectPanels with different
 * filters. SelectPanels re-reads the full form and grid metadata, keeps entries whose names appear
 * in the related lists and pass the filter, and hands both the related and the filtered sets to
 * GetPanels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.AdminUI.Controllers
{
	public partial class FormDesignerController
	{
		public static void FillInRelatedPanels(string tableRef, ISessionContext sessionContext, List<IFormMetaDataBreif> relatedForms, List<IGridMetaDataBrief> relatedGrids)
		{
			ITableMetaData tableMetaData = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext);
			// An unknown table ref leaves both lists unchanged.
			if (tableMetaData == null)
				return;

			var tableRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { tableRef };
			if (tableMetaData.IsGroupMember())
				tableRefs.Add(tableMetaData.GroupBaseTableRef());

			if (tableMetaData.Relationships != null)
			{
				foreach (var relationshipKey in tableMetaData.Relationships.Keys)
				{
					// Keys are cut at the first dot, so "A.B" adds "A". Keys with no dot, or with
					// a dot first, add nothing.
					int dot = relationshipKey.IndexOf('.');
					if (dot > 0)
						tableRefs.Add(relationshipKey.Substring(0, dot));
				}
			}

			// Matches are appended, so entries the lists already hold are kept.
			relatedForms.AddRange(Meta.Readonly.GetAll<IFormMetaData>(sessionContext).Where(f => tableRefs.Contains(f.TableRef)));
			relatedGrids.AddRange(Meta.Readonly.GetAll<IGridMetaData>(sessionContext).Where(g => tableRefs.Contains(g.TableRef)));
		}

		public static IEnumerable<UIPanel> GetCommonlyUsedPanels(IEnumerable<IFormMetaDataBreif> relatedForms, IEnumerable<IGridMetaDataBrief> relatedGrids, ISessionContext sessionContext)
		{
			return SelectPanels(relatedForms, relatedGrids, f => f.IsCommonlyUsed, g => g.IsCommonlyUsed, sessionContext);
		}

		public static IEnumerable<UIPanel> GetCustomizedPanels(IEnumerable<IFormMetaDataBreif> relatedForms, IEnumerable<IGridMetaDataBrief> relatedGrids, ISessionContext sessionContext)
		{
			return SelectPanels(relatedForms, relatedGrids, f => !f.IsOutOfTheBox, g => !g.IsOutOfTheBox, sessionContext);
		}

		private static IEnumerable<UIPanel> SelectPanels(IEnumerable<IFormMetaDataBreif> relatedForms, IEnumerable<IGridMetaDataBrief> relatedGrids,
			Func<IFormMetaData, bool> formFilter, Func<IGridMetaData, bool> gridFilter, ISessionContext sessionContext)
		{
			// The inputs are turned into lists once because they are read twice: here for their
			// names and again by GetPanels.
			var forms = relatedForms.ToList();
			var grids = relatedGrids.ToList();
			var formNames = new HashSet<string>(forms.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
			var gridNames = new HashSet<string>(grids.Select(g => g.Name), StringComparer.OrdinalIgnoreCase);

			// The filters take the full metadata types, so each related name is matched again
			// against all forms or grids, ignoring case.
			IEnumerable<IFormMetaDataBreif> availableForms = Meta.Readonly.GetAll<IFormMetaData>(sessionContext)
				.Where(f => formNames.Contains(f.Name) && formFilter(f))
				.Cast<IFormMetaDataBreif>()
				.ToList();
			IEnumerable<IGridMetaDataBrief> availableGrids = Meta.Readonly.GetAll<IGridMetaData>(sessionContext)
				.Where(g => gridNames.Contains(g.Name) && gridFilter(g))
				.Cast<IGridMetaDataBrief>()
				.ToList();

			return GetPanels(forms, availableForms, grids, availableGrids);
		}
	}
}
