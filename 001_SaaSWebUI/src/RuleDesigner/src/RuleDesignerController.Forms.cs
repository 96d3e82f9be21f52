/*
 * Lists the distinct, non-empty names of the forms whose TableRef matches the given one, ignoring
 * case both in the match and in the de-duplication; an unknown TableRef yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.RuleDesigner.src
{
	public partial class RuleDesignerController
	{
		/// <summary>
		/// Names of the forms defined for the given business object.
		/// </summary>
		public List<string> GetFormsByTableRef(string tableRef)
		{
			return DataLayer.Meta.Readonly.GetAll<IFormMetaData>(context)
				.Where(form => string.Equals(form.TableRef, tableRef, StringComparison.OrdinalIgnoreCase))
				.Select(form => form.Name)
				.Where(name => !string.IsNullOrEmpty(name))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();
		}
	}
}
