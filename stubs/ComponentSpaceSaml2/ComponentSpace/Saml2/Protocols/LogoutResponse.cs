// Stands in for ComponentSpace SAML v2.0 (commercial) (no NuGet package here): ComponentSpace.Saml2.Protocols.LogoutResponse.
using System.Xml;

namespace ComponentSpace.Saml2.Protocols
{
	public class LogoutResponse : SamlMessage
	{
		public string InResponseTo { get; set; }

		public Status Status { get; set; }

		public bool IsSuccess()
		{
			return Status != null && Status.Code == "urn:oasis:names:tc:SAML:2.0:status:Success";
		}

		protected override string ElementName
		{
			get { return "LogoutResponse"; }
		}

		protected override void WriteAttributes(XmlElement root)
		{
			if (!string.IsNullOrEmpty(InResponseTo))
			{
				root.SetAttribute("InResponseTo", InResponseTo);
			}
		}

		protected override void WriteContent(XmlDocument document, XmlElement root)
		{
			if (Status != null)
			{
				root.AppendChild(Status.ToXml(document));
			}
		}
	}
}
