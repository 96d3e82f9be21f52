/*
 * A quick action carrying a grid definition, which the read-only interface returns as that same
 * object.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class ExportToExcelGridActionMetaData : QuickActionMetaData, IExportToExcelGridActionMetaData
	{
		public GridMetaData GridDef { get; set; }

		IGridMetaData IExportToExcelGridActionMetaData.GridDef => GridDef;
	}
}
