// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.Data.EmailMessage.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Exchange.WebServices.StandIn;

namespace Microsoft.Exchange.WebServices.Data
{
	public class EmailMessage
	{
		public EmailMessage(ExchangeService service)
		{
			if (service == null)
			{
				throw new ArgumentNullException("service");
			}

			Service = service;
			ToRecipients = new EmailAddressCollection();
			CcRecipients = new EmailAddressCollection();
			BccRecipients = new EmailAddressCollection();
			Attachments = new AttachmentCollection();
		}

		public ExchangeService Service { get; private set; }

		public EmailAddress From { get; set; }

		public EmailAddressCollection ToRecipients { get; private set; }

		public EmailAddressCollection CcRecipients { get; private set; }

		public EmailAddressCollection BccRecipients { get; private set; }

		public string Subject { get; set; }

		public MessageBody Body { get; set; }

		public AttachmentCollection Attachments { get; private set; }

		public Task SendAndSaveCopy()
		{
			return CreateAsync("SendAndSaveCopy", new XElement(EwsSoapClient.Messages + "SavedItemFolderId",
				new XElement(EwsSoapClient.Types + "DistinguishedFolderId", new XAttribute("Id", "sentitems"))));
		}

		public Task Send()
		{
			return CreateAsync("SendOnly", null);
		}

		/// <summary>
		/// Attachments are sent inline in this single CreateItem request. The EWS Managed API
		/// instead first saves a new message that has attachments as a draft, then sends it with a
		/// separate SendItem call.
		/// </summary>
		private Task CreateAsync(string disposition, XElement savedItemFolder)
		{
			var t = EwsSoapClient.Types;
			var message = new XElement(t + "Message", new XElement(t + "Subject", Subject ?? string.Empty));
			if (Body != null)
			{
				message.Add(new XElement(t + "Body", new XAttribute("BodyType", Body.BodyType.ToString()), Body.Text ?? string.Empty));
			}

			var files = Attachments.OfType<FileAttachment>().ToList();
			if (files.Count > 0)
			{
				message.Add(new XElement(t + "Attachments", files.Select(a =>
				{
					var element = new XElement(t + "FileAttachment", new XElement(t + "Name", a.Name ?? "attachment"));
					if (!string.IsNullOrEmpty(a.ContentType))
					{
						element.Add(new XElement(t + "ContentType", a.ContentType));
					}

					if (!string.IsNullOrEmpty(a.ContentId))
					{
						element.Add(new XElement(t + "ContentId", a.ContentId));
					}

					element.Add(new XElement(t + "Content", Convert.ToBase64String(ReadAll(a.ContentStream))));
					return element;
				})));
			}

			AddRecipients(message, "ToRecipients", ToRecipients);
			AddRecipients(message, "CcRecipients", CcRecipients);
			AddRecipients(message, "BccRecipients", BccRecipients);
			if (From != null)
			{
				message.Add(new XElement(t + "From", EwsSoapClient.Mailbox(From)));
			}

			var create = new XElement(EwsSoapClient.Messages + "CreateItem", new XAttribute("MessageDisposition", disposition));
			if (savedItemFolder != null)
			{
				create.Add(savedItemFolder);
			}

			create.Add(new XElement(EwsSoapClient.Messages + "Items", message));
			return EwsSoapClient.CallAsync(Service, create);
		}

		private static void AddRecipients(XElement message, string name, EmailAddressCollection addresses)
		{
			if (addresses.Count > 0)
			{
				message.Add(new XElement(EwsSoapClient.Types + name, addresses.Select(EwsSoapClient.Mailbox)));
			}
		}

		private static byte[] ReadAll(Stream stream)
		{
			if (stream == null)
			{
				return new byte[0];
			}

			using (var copy = new MemoryStream())
			{
				if (stream.CanSeek)
				{
					stream.Position = 0;
				}

				stream.CopyTo(copy);
				return copy.ToArray();
			}
		}
	}
}
