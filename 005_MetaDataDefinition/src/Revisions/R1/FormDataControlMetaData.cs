/*
 * Control bound to one field by FieldRef, which it reports as displayed and, when Editable is
 * true, as editable.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class FormDataControlMetaData : FormLabelControlMetaData, IFormDataControlMetaData
	{
		public string FieldRef { get; set; }

		public override void DisplayFields(ICollection<string> fields)
		{
			AddField(FieldRef, fields);
		}

		/// <summary>
		/// AddField ignores a null or empty FieldRef, so an unbound control adds nothing.
		/// </summary>
		public override void EditableFields(ICollection<string> fields)
		{
			if (Editable)
				AddField(FieldRef, fields);
		}
	}
}
