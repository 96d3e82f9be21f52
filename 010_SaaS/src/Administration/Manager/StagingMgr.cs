/*
 * Stores a staging progress message as JSON in a default option under one fixed key, using a
 * connection that is disposed after the save; e.g. status "Importing" with 25 is formatted
 * invariantly as "Importing (25%)".
 */
using System.Globalization;
using DataLayer;
using JsonReadWrite;
using SaaS.WebUI.Staging;

namespace SaaS.Administration.Manager
{
	public static class StagingMgr
	{
		private const string StagingStatusOption = "$Default$StagingManagerStatus";

		public static void UpdateStagingStatus(ISessionContext sessionContext, string status, int percentComplete)
		{
			var info = new StagingInfo
			{
				Status = string.Format(CultureInfo.InvariantCulture, "{0} ({1}%)", status, percentComplete)
			};
			using (IConnection connection = new Connection(sessionContext))
			{
				UserOptionController.SaveDefaultOption(StagingStatusOption, info.ObjectToJson(), connection);
			}
		}
	}
}
