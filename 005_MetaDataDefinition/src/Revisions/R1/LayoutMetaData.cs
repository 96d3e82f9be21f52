/*
 * Editable layout of a table made of views, with modal forms by key, search options, ownership and
 * revision data. It also serves as the read-only ILayoutMetaData, where TableRef appears as
 * TableName, and Id is an alias of Name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	/// <summary>
	/// The attribute's second argument names Name, which Id forwards to.
	/// </summary>
	[MetaDataType("Frs_def_businessobjectlayouts", "Name")]
	public class LayoutMetaData : IMetaData, ILayoutMetaData, IPermission, IWorkspaceMetaData
	{
		public string Id
		{
			get { return Name; }
			set { Name = value; }
		}
		public string Name { get; set; }
		public string TableRef { get; set; }
		/// <summary>
		/// Views and ModalForms start null; the two helpers below treat a null Views as empty.
		/// </summary>
		public List<ViewMetaData> Views { get; set; }
		public string DefaultViewName { get; set; }
		public bool IsMobile { get; set; }
		public Dictionary<string, ObjectModalForms> ModalForms { get; set; }
		public bool DisplayAdvancedControls { get; set; }
		public bool DisplaySimpleControls { get; set; }
		public bool DoNotSortSearch { get; set; }
		public bool EnableTypeAheadSearch { get; set; }
		public bool PartialWordSearch { get; set; }
		public bool ShowSavedSearch { get; set; }
		public bool UseLikeSearch { get; set; }
		public bool IsBradalinOwned { get; set; }
		public Permissions? Permissions { get; set; }
		public DateTime LastModified { get; set; }
		public string ModifiedBy { get; set; }
		public int Revision { get; set; }
		public int TenantMetaRevision { get; set; }

		string ILayoutMetaData.TableName => TableRef;
		IReadOnlyList<IViewMetaData> ILayoutMetaData.Views => Views;
		IReadOnlyDictionary<string, ObjectModalForms> ILayoutMetaData.ModalForms => ModalForms;

		/// <summary>
		/// Keeps only the views that also implement IFormViewMetaData; the filtering is lazy, so
		/// the list's contents are read when the result is enumerated.
		/// </summary>
		public IEnumerable<IFormViewMetaData> GetFormViews()
		{
			return (Views ?? new List<ViewMetaData>()).OfType<IFormViewMetaData>();
		}

		public IEnumerable<string> GetToolbarList()
		{
			// Yields names of views with a non-null, non-empty Toolbar; for example views A with
			// two items and B with none yield just A.
			return (Views ?? new List<ViewMetaData>()).Where(v => v.Toolbar != null && v.Toolbar.Count > 0).Select(v => v.Name);
		}

		/// <summary>
		/// Shallow copy: the clone shares the Views list and the ModalForms dictionary with the
		/// original.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
