/*
 * Exposes the mutable FieldValues list that several action classes share.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IFieldValuesList
	{
		List<FieldValue> FieldValues { get; }
	}
}
