/*
 * Adds BusinessObjectCtrl overloads for listing forms from the forms definition table and for
 * saving a business object with default extra settings. Forms are queried per distinct, non-empty
 * table ref and the results are concatenated. A non-empty key narrows each query to the form with
 * exactly that name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.AdminUI.Controllers
{
	public static partial class BusinessObjectCtrl
	{
		private const string FormsTable = "Frs_def_forms";

		/// <summary>
		/// A string array binds to this overload rather than the IEnumerable one. Duplicates are
		/// removed with default case-sensitive comparison, and results follow the input order of
		/// table refs.
		/// </summary>
		public static IEnumerable<string[]> GetObjectForms(string[] tableRefs, bool getDetails, string key, bool isMobile, ISessionContext context)
		{
			var result = new List<string[]>();
			foreach (var tableRef in tableRefs.Where(t => !string.IsNullOrEmpty(t)).Distinct())
			{
				var objectTableRef = tableRef;
				var forms = string.IsNullOrEmpty(key)
					? AppDesignCtrl.GetObjects(context, FormsTable, "Name", "Name", r => r.tf["TableRef"] == objectTableRef, getDetails, CreateFormDetailsInfo(isMobile))
					: AppDesignCtrl.GetObjects(context, FormsTable, "Name", "Name", r => r.tf["TableRef"] == objectTableRef && r.tf["Name"] == key, getDetails, CreateFormDetailsInfo(isMobile));
				result.AddRange(forms);
			}
			return result;
		}

		public static DDLResult SaveBusinessObject(
			ISessionContext context
			, global::MetaDataDefinition.Revisions.R1.TableMetaData tableMeta
			, Dictionary<string, string> newConds
			, Dictionary<string, string> newRel2Conds
			, List<string> newFieldDefs
			, DateTime lastModified, DateTime baseModified
			, bool? isTableExtend
			)
		{
			// Forwards to the fuller overload, passing false and null as its last two arguments.
			return SaveBusinessObject(context, tableMeta, newConds, newRel2Conds, newFieldDefs, lastModified, baseModified, false, null);
		}
	}
}
