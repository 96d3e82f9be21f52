/*
 * A quick action that groups further quick actions with field values to set. The read-only
 * interface hands out both lists as they are, and because this type derives from
 * QuickActionMetaData, nested actions can themselves be templates.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class TemplateItemActionMetaData : QuickActionMetaData, ITemplateItemActionMetaData, IFieldValuesList
	{
		public List<QuickActionMetaData> actions { get; set; }
		public List<FieldValue> FieldValues { get; set; }

		IReadOnlyList<IQuickActionMetaData> ITemplateItemActionMetaData.actions => actions;
		IReadOnlyList<IFieldValue> ITemplateItemActionMetaData.FieldValues => FieldValues;
	}
}
