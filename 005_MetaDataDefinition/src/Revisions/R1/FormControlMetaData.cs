/*
 * Base class for form controls, holding size, label, visibility, editability and four style or
 * state expressions. Its field-gathering methods add field names to a collection the caller passes
 * in, so several controls can fill one collection. AllFields combines DisplayFields with
 * ReferencedFields. The base leaves DisplayFields empty and data controls override it to add their
 * FieldRef, while ReferencedFields adds the fields named by the four expressions.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	// the kinds of control a form holds, which the WCF services' serializer writes and reads under this declared type
	[KnownType(typeof(FormButtonControlMetaData)), KnownType(typeof(FormCommandButtonControlMetaData)), KnownType(typeof(FormCurrencyControlMetaData)), KnownType(typeof(FormDataControlMetaData)), KnownType(typeof(FormExpressionControlMetaData)), KnownType(typeof(FormFlexListControlControlMetaData)), KnownType(typeof(FormFlexUploadListControlMetaData)), KnownType(typeof(FormLabelControlMetaData)), KnownType(typeof(FormLinkFieldControlMetaData)), KnownType(typeof(FormLinkFieldOnConditionControlMetaData)), KnownType(typeof(FormPictureControlMetaData)), KnownType(typeof(FormProgressBarControlMetaData)), KnownType(typeof(FormRadioButtonControlMetaData)), KnownType(typeof(FormURLButtonControlMetaData)), KnownType(typeof(GridControlMetaData)), KnownType(typeof(SPackageSelectorControlMetaData)), KnownType(typeof(SocialShareControlMetaData))]
	public class FormControlMetaData : IFormControlMetaData
	{
		public string Name { get; set; }
		public FormControlCategory Category { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
		public string Label { get; set; }
		public FormControlLabelPos LabelPos { get; set; }
		public bool Visible { get; set; }
		public bool Editable { get; set; }
		public bool Searchable { get; set; }
		public int TenantMetaRevision { get; set; }
		public ExpressionMetaData VisibleExpression { get; set; }
		public ExpressionMetaData DisabledExpression { get; set; }
		public ExpressionMetaData StyleExpression { get; set; }
		public ExpressionMetaData LabelStyleExpression { get; set; }

		IExpressionMetaData IFormControlMetaData.VisibleExpression => VisibleExpression;
		IExpressionMetaData IFormControlMetaData.DisabledExpression => DisabledExpression;
		IExpressionMetaData IFormControlMetaData.StyleExpression => StyleExpression;
		IExpressionMetaData IFormControlMetaData.LabelStyleExpression => LabelStyleExpression;

		/// <summary>
		/// Display fields go in first, then expression fields. A data control with FieldRef
		/// "Status" whose VisibleExpression refers to "Status" and "Owner" fills an empty list with
		/// "Status", "Owner".
		/// </summary>
		public virtual void AllFields(ICollection<string> fields)
		{
			DisplayFields(fields);
			ReferencedFields(fields);
		}

		public virtual void DisplayFields(ICollection<string> fields)
		{
		}

		/// <summary>
		/// Empty here; FormDataControlMetaData adds FieldRef only when Editable is true.
		/// </summary>
		public virtual void EditableFields(ICollection<string> fields)
		{
		}

		public virtual void ReferencedFields(ICollection<string> fields)
		{
			AddExpressionFields(VisibleExpression, fields);
			AddExpressionFields(DisabledExpression, fields);
			AddExpressionFields(StyleExpression, fields);
			AddExpressionFields(LabelStyleExpression, fields);
		}

		/// <summary>
		/// Skips null or empty names and names already present; Contains uses the collection's own
		/// comparison, which is case-sensitive for a plain List of strings.
		/// </summary>
		protected static void AddField(string fieldRef, ICollection<string> fields)
		{
			if (!string.IsNullOrEmpty(fieldRef) && !fields.Contains(fieldRef))
				fields.Add(fieldRef);
		}

		/// <summary>
		/// A null expression or a null FieldRefs list adds nothing.
		/// </summary>
		protected static void AddExpressionFields(IExpressionMetaData expression, ICollection<string> fields)
		{
			if (expression?.FieldRefs == null)
				return;
			foreach (var fieldRef in expression.FieldRefs)
				AddField(fieldRef, fields);
		}
	}
}
