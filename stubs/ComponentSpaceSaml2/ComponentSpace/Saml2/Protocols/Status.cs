// Stands in for ComponentSpace SAML v2.0 (commercial) (no NuGet package here): ComponentSpace.Saml2.Protocols.Status.
using System.Xml;

namespace ComponentSpace.Saml2.Protocols
{
	public class Status
	{
		public Status(string code, string message)
		{
			Code = code;
			Message = message;
		}

		public string Code { get; set; }

		public string Message { get; set; }

		public XmlElement ToXml(XmlDocument document)
		{
			var status = document.CreateElement(SamlConstants.ProtocolPrefix, "Status", SamlConstants.ProtocolNamespace);
			var code = document.CreateElement(SamlConstants.ProtocolPrefix, "StatusCode", SamlConstants.ProtocolNamespace);
			code.SetAttribute("Value", Code ?? string.Empty);
			status.AppendChild(code);
			if (!string.IsNullOrEmpty(Message))
			{
				var message = document.CreateElement(SamlConstants.ProtocolPrefix, "StatusMessage", SamlConstants.ProtocolNamespace);
				message.InnerText = Message;
				status.AppendChild(message);
			}

			return status;
		}
	}
}
