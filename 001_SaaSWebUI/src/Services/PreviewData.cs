/*
 * Preview result: Records starts as an empty list of string-keyed rows, and Fields stays null
 * until it is set.
 */
using System.Collections.Generic;
using HEAT.ObjectMatching.Controllers;

namespace SaaS.WebUI.Services
{
	public class PreviewData
	{
		public List<Dictionary<string, object>> Records { get; set; } = new List<Dictionary<string, object>>();

		public List<HEAT.ObjectMatching.Controllers.TypedDisplayField> Fields { get; set; }
	}
}
