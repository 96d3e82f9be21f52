/*
 * The common base of layout views: a name, a view type and its toolbar items.
 */
using System;
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IViewMetaData
	{
		string Name { get; }
		LayoutViewType Type { get; }
		IReadOnlyList<IObjectToolbarItemMetaData> Toolbar { get; }
	}
}
