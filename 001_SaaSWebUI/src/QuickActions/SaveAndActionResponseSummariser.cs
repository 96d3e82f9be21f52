/*
 * Turns a SaveAndActionResponse into one line of localised text. The line holds a status word and
 * a count message, and when errors are present, the aggregated error text follows after a divider.
 */
using System.Text;
using DataLayer;
using SaaS.WebUI.Webhooks.Interfaces;

namespace SaaS.WebUI.QuickActions
{
	public class SaveAndActionResponseSummariser : IResultSummariser
	{
		private readonly SaveAndActionResponse _result;
		private const string SectionDivider = "   ";

		public SaveAndActionResponseSummariser(SaveAndActionResponse result)
		{
			_result = result;
		}

		public string GetResultSummary()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append($"{GetSuccessStatus()} {GetCompletedRecordCountMessage()}");
			if (_result.errors != null && _result.errors.HasErrors())
			{
				sb.Append(SectionDivider);
				sb.Append("Failure Messages: ".S());
				sb.Append(SectionDivider);
				sb.Append(GetAggregatedErrors());
			}
			return sb.ToString();
		}

		private string GetSuccessStatus()
		{
			return (_result.OK() ? "Success" : "Failure").S();
		}

		private string GetCompletedRecordCountMessage()
		{
			if (!_result.OK())
			{
				// A failed response reports its error count instead of a saved-record count.
				return "({0} error(s) occurred)".S(GetErrorMessageCount());
			}

			// Null collections count as zero. For example, 2 new and 3 existing object values give
			// "(5 record(s) saved successfully)".
			int? completedRecordCount = (_result.newObjectValues?.Count ?? 0) + (_result.objectValues?.Count ?? 0);
			return "({0} record(s) saved successfully)".S(completedRecordCount);
		}

		private string GetAggregatedErrors()
		{
			return _result.errors.GetMessageText();
		}

		private int GetErrorMessageCount()
		{
			// The count comes from splitting the text on ';', so "a;b" gives 2 and text with no
			// separator gives 1.
			return GetAggregatedErrors().Split(';').Length;
		}
	}
}
