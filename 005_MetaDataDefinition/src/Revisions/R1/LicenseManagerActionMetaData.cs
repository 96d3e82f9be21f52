/*
 * A quick action that carries field values. The read-only interface returns this same List rather
 * than a copy, and returns null while the list is unset.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class LicenseManagerActionMetaData : QuickActionMetaData, ILicenseManagerActionMetaData, IFieldValuesList
	{
		public List<FieldValue> FieldValues { get; set; }

		IReadOnlyList<IFieldValue> ILicenseManagerActionMetaData.FieldValues => FieldValues;
	}
}
