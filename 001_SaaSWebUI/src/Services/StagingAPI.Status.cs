/*
 * Reads the staging manager's last saved status, kept as JSON in a default user option, and turns
 * it into a StagingInfo. It returns null when no text is stored, and the connection is closed
 * before parsing.
 */
using DataLayer;
using JsonReadWrite;
using SaaS.WebUI.Staging;

namespace SaaS.WebUI.Services
{
    public partial class StagingAPI
    {
        private const string StagingStatusOption = "$Default$StagingManagerStatus";

        private StagingInfo LoadOperationStatus()
        {
            string json;
            using (IConnection connection = new Connection(SessionContext))
            {
                json = UserOptionController.GetDefaultOption(connection, StagingStatusOption);
            }
            return string.IsNullOrEmpty(json) ? null : json.JsonToObject<StagingInfo>();
        }
    }
}
