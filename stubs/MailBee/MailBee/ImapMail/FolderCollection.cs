// Stands in for MailBee.NET (commercial mail library) (no NuGet package here): MailBee.ImapMail.FolderCollection.
using System.Collections.ObjectModel;

namespace MailBee.ImapMail
{
	public class FolderCollection : Collection<Folder>
	{
	}
}
