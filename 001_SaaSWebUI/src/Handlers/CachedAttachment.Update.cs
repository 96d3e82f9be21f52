/*
 * Overwrites the Data column of the Frs_ops_upload_cache row whose RecId is attachmentId with
 * fileData, on the caller's connection.
 */
using DataLayer;

namespace SaaS.WebUI.Handlers
{
	public partial class CachedAttachment
	{
		private void Update(IConnection connection)
		{
			string recId = attachmentId;
			using (var cmd = new DataLayer.Update("Frs_ops_upload_cache"))
			{
				cmd.Connection = connection;

				cmd.SetValue("Data", fileData);
				cmd.AddWhere(r => r.tf["RecId"] == recId);

				cmd.Execute();
			}
		}
	}
}
