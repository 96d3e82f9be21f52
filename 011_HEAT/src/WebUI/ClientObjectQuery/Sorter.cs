/*
 * One sort key: a field name and a direction string.
 */
namespace HEAT.WebUI.ClientObjectQuery
{
	public class Sorter
	{
		public string Field { get; set; }

		public string Direction { get; set; }
	}
}
