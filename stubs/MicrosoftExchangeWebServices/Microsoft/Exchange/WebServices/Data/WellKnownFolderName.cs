// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.WellKnownFolderName.
namespace Microsoft.Exchange.WebServices.Data
{
	public enum WellKnownFolderName
	{
		Calendar,
		Contacts,
		DeletedItems,
		Drafts,
		Inbox,
		Journal,
		Notes,
		Outbox,
		SentItems,
		Tasks,
		MsgFolderRoot,
		PublicFoldersRoot,
		Root,
		JunkEmail,
		SearchFolders,
		VoiceMail,
		ArchiveRoot,
		ArchiveMsgFolderRoot
	}
}
