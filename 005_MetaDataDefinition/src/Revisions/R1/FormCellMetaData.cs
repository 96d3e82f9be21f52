/*
 * One cell of a form's layout grid: its row, column and spans, style and style expression,
 * vertical alignment, section break, and the names of the controls placed in it.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public class FormCellMetaData : IFormCellMetaData
	{
		/// <summary>
		/// Nine placements, one for each pair of horizontal and vertical position, from LeftTop to
		/// RightBottom.
		/// </summary>
		public enum ControlPlacementKind
		{
			LeftTop,
			LeftCenter,
			LeftBottom,
			CenterTop,
			Center,
			CenterBottom,
			RightTop,
			RightCenter,
			RightBottom
		}

		public int Row { get; set; }
		public int Column { get; set; }
		public int RowSpan { get; set; }
		public int ColSpan { get; set; }
		public string CellStyle { get; set; }
		public string CellStyleExpression { get; set; }
		public string CellVAlign { get; set; }
		public bool SectionBreak { get; set; }
		public ControlPlacementKind ControlPlacement { get; set; }
		public List<string> ControlNames { get; set; }

		IReadOnlyList<string> IFormCellMetaData.ControlNames => ControlNames;
	}
}
