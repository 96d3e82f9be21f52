/*
 * Read-only contract for a form control: category, size, label and position, visible, editable and
 * searchable flags, and expressions for visibility, disabling and styling.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IFormControlMetaData
	{
		string Name { get; }
		FormControlCategory Category { get; }
		int Width { get; }
		int Height { get; }
		string Label { get; }
		FormControlLabelPos LabelPos { get; }
		bool Visible { get; }
		bool Editable { get; }
		bool Searchable { get; }
		int TenantMetaRevision { get; }
		IExpressionMetaData VisibleExpression { get; }
		IExpressionMetaData DisabledExpression { get; }
		IExpressionMetaData StyleExpression { get; }
		IExpressionMetaData LabelStyleExpression { get; }
		/// <summary>
		/// The four field methods return nothing and take a collection from the caller to fill, so
		/// one collection can gather field names across many controls.
		/// </summary>
		void AllFields(ICollection<string> fields);
		void DisplayFields(ICollection<string> fields);
		void EditableFields(ICollection<string> fields);
		void ReferencedFields(ICollection<string> fields);
	}
}
