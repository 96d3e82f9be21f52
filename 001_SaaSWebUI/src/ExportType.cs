/*
 * Export file formats with fixed numeric values from 0 to 3.
 */
namespace SaaS.WebUI
{
	public enum ExportType
	{
		/// <summary>
		/// Values are explicit, so reordering the members keeps each number unchanged.
		/// </summary>
		XLS = 0,
		XLSX = 1,
		CSV = 2,
		XML = 3
	}
}
