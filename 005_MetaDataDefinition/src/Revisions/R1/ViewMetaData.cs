/*
 * A named layout view of a given type with its toolbar items, which read-only callers see as
 * interface items.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class ViewMetaData : IViewMetaData
	{
		public string Name { get; set; }
		public LayoutViewType Type { get; set; }
		public List<ObjectToolbarItemMetaData> Toolbar { get; set; }

		IReadOnlyList<IObjectToolbarItemMetaData> IViewMetaData.Toolbar => Toolbar;
	}
}
