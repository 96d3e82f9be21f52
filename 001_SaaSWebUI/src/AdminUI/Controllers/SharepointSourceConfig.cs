/*
 * A serializable wrapper around a single SourceConfig, and a search result item holding a title
 * and URL.
 */
using HEAT.ObjectMatching.Models;
using System;

namespace SaaS.WebUI.AdminUI.Controllers
{
	[Serializable]
	public class SharepointSourceConfig
	{
		// Properties
		public SourceConfig SourceConfig { get; set; }
	}
	public class SharepointMatchingSearchResultItem
	{
		// Properties
		public string Title { get; set; }
		public string Url { get; set; }
	}
}
