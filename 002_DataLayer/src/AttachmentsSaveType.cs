/*
 * Names the two places attachments can be stored, as string constants.
 */
namespace DataLayer
{
	public static class AttachmentsSaveType
	{
		public const string Database = "Database";

		public const string FileSystem = "FileSystem";
	}
}
