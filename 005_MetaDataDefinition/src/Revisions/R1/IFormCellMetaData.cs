/*
 * One cell of a form layout: row and column position, spans, style, vertical alignment, section
 * break, placement kind and the names of its controls.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IFormCellMetaData
	{
		int Row { get; }
		int Column { get; }
		int RowSpan { get; }
		int ColSpan { get; }
		string CellStyle { get; }
		string CellStyleExpression { get; }
		string CellVAlign { get; }
		bool SectionBreak { get; }
		FormCellMetaData.ControlPlacementKind ControlPlacement { get; }
		IReadOnlyList<string> ControlNames { get; }
	}
}
