/*
 * Quick action contract holding nested quick actions together with read-only field values.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface ITemplateItemActionMetaData : IQuickActionMetaData
	{
		IReadOnlyList<IQuickActionMetaData> actions { get; }
		IReadOnlyList<IFieldValue> FieldValues { get; }
	}
}
