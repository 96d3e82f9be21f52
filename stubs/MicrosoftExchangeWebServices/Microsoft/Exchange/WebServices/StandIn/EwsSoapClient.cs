// Stands in for the EWS Managed API (Microsoft.Exchange.WebServices) (no NuGet package here): Microsoft.Exchange.WebServices.StandIn.EwsSoapClient.
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Exchange.WebServices.Data;

namespace Microsoft.Exchange.WebServices.StandIn
{
	/// <summary>
	/// Sends the few EWS SOAP operations the stand-in API needs (CreateItem, FindFolder) and reads the answers.
	/// </summary>
	public static class EwsSoapClient
	{
		public static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
		public static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
		public static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

		public static async Task<XElement> CallAsync(ExchangeService service, XElement operation)
		{
			if (service.Url == null)
			{
				throw new InvalidOperationException("The Exchange service URL is not set.");
			}

			var header = new XElement(Soap + "Header",
				new XElement(Types + "RequestServerVersion", new XAttribute("Version", service.RequestedServerVersion.ToString())));
			if (service.ImpersonatedUserId != null)
			{
				var idElement = service.ImpersonatedUserId.IdType == ConnectingIdType.SmtpAddress ? "SmtpAddress"
					: service.ImpersonatedUserId.IdType == ConnectingIdType.SID ? "SID" : "PrincipalName";
				header.Add(new XElement(Types + "ExchangeImpersonation",
					new XElement(Types + "ConnectingSID", new XElement(Types + idElement, service.ImpersonatedUserId.Id))));
			}

			var envelope = new XDocument(new XElement(Soap + "Envelope",
				new XAttribute(XNamespace.Xmlns + "soap", Soap),
				new XAttribute(XNamespace.Xmlns + "t", Types),
				new XAttribute(XNamespace.Xmlns + "m", Messages),
				header,
				new XElement(Soap + "Body", operation)));

			var handler = new HttpClientHandler();
			var web = service.Credentials as WebCredentials;
			if (web != null)
			{
				handler.Credentials = web.Credentials;
			}
			else if (service.Credentials == null)
			{
				handler.UseDefaultCredentials = true;
			}

			using (var client = new HttpClient(handler))
			{
				client.Timeout = TimeSpan.FromMilliseconds(service.Timeout);
				var request = new HttpRequestMessage(HttpMethod.Post, service.Url)
				{
					Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
				};
				var oauth = service.Credentials as OAuthCredentials;
				if (oauth != null)
				{
					request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", oauth.Token);
				}

				foreach (var pair in service.HttpHeaders)
				{
					request.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
				}

				using (var response = await client.SendAsync(request).ConfigureAwait(false))
				{
					var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
					XDocument answer;
					// If the body is not XML, an error status gives HttpRequestException and a
					// success status rethrows the XmlException. The EWS Managed API reports a
					// failed request as ServiceRequestException.
					try
					{
						answer = XDocument.Parse(text);
					}
					catch (XmlException)
					{
						response.EnsureSuccessStatusCode();
						throw;
					}

					var fault = answer.Descendants(Soap + "Fault").FirstOrDefault();
					if (fault != null)
					{
						throw new InvalidOperationException("Exchange SOAP fault: " + (string)fault.Element("faultstring"));
					}

					response.EnsureSuccessStatusCode();
					var message = answer.Descendants().FirstOrDefault(e => e.Attribute("ResponseClass") != null);
					if (message == null)
					{
						throw new InvalidOperationException("The Exchange answer has no response message.");
					}

					// Every class other than Success, Warning included, throws
					// InvalidOperationException here. The EWS Managed API throws
					// ServiceResponseException, and only for Error results.
					if ((string)message.Attribute("ResponseClass") != "Success")
					{
						throw new InvalidOperationException("Exchange error " + (string)message.Element(Messages + "ResponseCode") + ": " + (string)message.Element(Messages + "MessageText"));
					}

					return message;
				}
			}
		}

		public static XElement Mailbox(EmailAddress address)
		{
			var mailbox = new XElement(Types + "Mailbox");
			if (!string.IsNullOrEmpty(address.Name))
			{
				mailbox.Add(new XElement(Types + "Name", address.Name));
			}

			mailbox.Add(new XElement(Types + "EmailAddress", address.Address));
			return mailbox;
		}

		public static FindFoldersResults ReadFolders(ExchangeService service, XElement message)
		{
			var results = new FindFoldersResults();
			var root = message.Element(Messages + "RootFolder");
			if (root == null)
			{
				return results;
			}

			results.TotalCount = (int?)root.Attribute("TotalItemsInView") ?? 0;
			results.MoreAvailable = !((bool?)root.Attribute("IncludesLastItemInRange") ?? true);
			var folders = root.Element(Types + "Folders");
			if (folders != null)
			{
				foreach (var element in folders.Elements())
				{
					var id = element.Element(Types + "FolderId");
					results.Folders.Add(new Folder(service, id == null ? null : (string)id.Attribute("Id"))
					{
						DisplayName = (string)element.Element(Types + "DisplayName"),
						ChildFolderCount = (int?)element.Element(Types + "ChildFolderCount") ?? 0,
						TotalCount = (int?)element.Element(Types + "TotalCount") ?? 0
					});
				}
			}

			return results;
		}

		public static XElement FindFolder(FolderView view, XElement parentFolderId)
		{
			return new XElement(Messages + "FindFolder",
				new XAttribute("Traversal", view.Traversal.ToString()),
				new XElement(Messages + "FolderShape", new XElement(Types + "BaseShape", "Default")),
				new XElement(Messages + "IndexedPageFolderView",
					new XAttribute("MaxEntriesReturned", view.PageSize),
					new XAttribute("Offset", view.Offset),
					new XAttribute("BasePoint", "Beginning")),
				new XElement(Messages + "ParentFolderIds", parentFolderId));
		}
	}
}
