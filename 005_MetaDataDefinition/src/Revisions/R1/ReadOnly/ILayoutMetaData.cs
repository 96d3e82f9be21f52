/*
 * Read-only view of a layout for one table: its views and the default view, a mobile flag, modal
 * forms keyed by string, and the flags that shape the search controls. The form views and the
 * toolbar entries are reached through methods rather than properties.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface ILayoutMetaData : IReadOnlyMetaDataBrief, IReadOnlyMetaData
	{
		string Id { get; }
		string Name { get; }
		string TableRef { get; }
		string TableName { get; }
		IReadOnlyList<IViewMetaData> Views { get; }
		string DefaultViewName { get; }
		bool IsMobile { get; }
		IReadOnlyDictionary<string, ObjectModalForms> ModalForms { get; }
		bool DisplayAdvancedControls { get; }
		bool DisplaySimpleControls { get; }
		bool DoNotSortSearch { get; }
		bool EnableTypeAheadSearch { get; }
		bool PartialWordSearch { get; }
		bool ShowSavedSearch { get; }
		bool UseLikeSearch { get; }
		bool IsBradalinOwned { get; }
		/// <summary>
		/// This is nullable, so a layout may carry no permissions value.
		/// </summary>
		Permissions? Permissions { get; }
		DateTime LastModified { get; }
		string ModifiedBy { get; }
		IEnumerable<IFormViewMetaData> GetFormViews();

		IEnumerable<string> GetToolbarList();
	}
}
