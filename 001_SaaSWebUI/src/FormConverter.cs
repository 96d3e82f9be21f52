/*
 * Flattens a form's cell metadata into nested lists of dictionaries. TransformToTableLayout groups
 * cells by Row and sorts the groups, then sorts cells by Column inside each row. ToCell copies
 * each cell's layout and style values under fixed string keys.
 */
using System.Collections.Generic;
using System.Linq;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI
{
    /// <summary>
    /// Turns the cell grid of a form definition into rows of cells, ordered by row and column, for table rendering.
    /// </summary>
    public static class FormConverter
    {
        public static List<List<Dictionary<string, object>>> TransformToTableLayout(IFormMetaData form)
        {
            var rows = new List<List<Dictionary<string, object>>>();
            // A null form or a null cell collection gives an empty list.
            if (form?.Cells == null)
                return rows;

            // Null cells are skipped. Rows that have no cells produce no entry, so rows 0 and 2
            // give two lists, not three.
            foreach (var rowGroup in form.Cells.Where(c => c != null).GroupBy(c => c.Row).OrderBy(g => g.Key))
            {
                rows.Add(rowGroup.OrderBy(c => c.Column).Select(ToCell).ToList());
            }
            return rows;
        }

        private static Dictionary<string, object> ToCell(IFormCellMetaData cell)
        {
            return new Dictionary<string, object>
            {
                { "Row", cell.Row },
                { "Column", cell.Column },
                { "RowSpan", cell.RowSpan < 1 ? 1 : cell.RowSpan },
                { "ColSpan", cell.ColSpan < 1 ? 1 : cell.ColSpan },
                { "CellStyle", cell.CellStyle },
                { "CellStyleExpression", cell.CellStyleExpression },
                { "CellVAlign", cell.CellVAlign },
                { "SectionBreak", cell.SectionBreak },
                { "ControlPlacement", cell.ControlPlacement.ToString() },
                { "ControlNames", cell.ControlNames?.ToList() ?? new List<string>() }
            };
        }
    }
}
