// Stands in for MailBee.NET (commercial mail library) (no NuGet package here): MailBee.ImapMail.Folder.
namespace MailBee.ImapMail
{
	public class Folder
	{
		public string Name { get; set; }

		public string Delimiter { get; set; }
	}
}
