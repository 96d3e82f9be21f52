/*
 * A plain data type with one settable Name string property.
 */
namespace SaaS.WebUI.Context
{
	public class Frs_def_images
	{
		public string Name { get; set; }
	}
}
