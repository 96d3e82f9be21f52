/*
 * Options object carrying a single URL string named JstzSourceUrl.
 */
namespace CentralConfig.Contract.Model
{
	public class InitTimezoneDetectionOptions
	{
		public string JstzSourceUrl { get; set; }
	}
}
