using System;
using System.Linq;
using SaaS.WebUI.src;
using Xunit;

namespace SaaS.Tests.ServiceCatalog
{
	/// <summary>
	/// Surveys (C7): the questions and answers of the survey responses sent for a request (16-catalog2.sql), in question order.
	/// </summary>
	public class SurveyResultsTests
	{
		private readonly CatalogSession _admin = new CatalogSession("Admin", "Admin");

		[Fact]
		public void ResultsOfARequestAreListedInQuestionOrder()
		{
			var results = SurveyController.GetSurveyResults("ServiceReq#", "27A8D39B5B9401AFC0FC7A9A87B5254E", _admin);

			Assert.Equal(new[] { "How satisfied are you with the access you got?|4 of 5", "Would you use the catalog again?|Yes" },
				results.Select(r => r.Question + "|" + r.Answer));
			Assert.Empty(SurveyController.GetSurveyResults("ServiceReq#", "70469DE5946A4945176598BBF209179A", _admin));
			Assert.Throws<ArgumentException>(() => SurveyController.GetSurveyResults("", "70469DE5946A4945176598BBF209179A", _admin));
		}
	}
}
