// Stands in for MailBee.NET (commercial mail library) (no NuGet package here): MailBee.Mime.MailMessage.
using System;
using System.IO;
using System.Linq;
using SysMail = System.Net.Mail;

namespace MailBee.Mime
{
	/// <summary>
	/// Holds a System.Net.Mail message and produces its RFC 822 form through the framework's own MIME writer.
	/// </summary>
	public class MailMessage : IDisposable
	{
		public SysMail.MailMessage SystemMessage { get; private set; }

		public void ConvertFromSystemNetMail(SysMail.MailMessage message)
		{
			if (message == null)
			{
				throw new ArgumentNullException("message");
			}

			SystemMessage = message;
		}

		public byte[] GetMessageRawData()
		{
			if (SystemMessage == null)
			{
				throw new InvalidOperationException("The message is empty.");
			}

			var directory = Path.Combine(Path.GetTempPath(), "mime-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(directory);
			try
			{
				using (var client = new SysMail.SmtpClient())
				{
					client.DeliveryMethod = SysMail.SmtpDeliveryMethod.SpecifiedPickupDirectory;
					client.PickupDirectoryLocation = directory;
					client.Send(SystemMessage);
				}

				var file = Directory.GetFiles(directory, "*.eml").Single();
				return File.ReadAllBytes(file);
			}
			finally
			{
				Directory.Delete(directory, true);
			}
		}

		public void Dispose()
		{
		}
	}
}
