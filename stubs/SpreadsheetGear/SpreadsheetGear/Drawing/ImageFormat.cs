// Stands in for SpreadsheetGear (commercial spreadsheet engine); a small in-memory workbook saved as SpreadsheetML 2003 XML (no NuGet package here): SpreadsheetGear.Drawing.ImageFormat.
namespace SpreadsheetGear.Drawing
{
	public enum ImageFormat
	{
		Png,
		Gif,
		Jpeg,
		Bmp
	}
}
