// Stands in for SpreadsheetGear (commercial spreadsheet engine); a small in-memory workbook saved as SpreadsheetML 2003 XML (no NuGet package here): SpreadsheetGear.Calculation.IArguments.
namespace SpreadsheetGear.Calculation
{
	public interface IArguments
	{
		int Count { get; }
	}
}
